/*
 * A mutable three-component vector of doubles with copy construction, text formatting, addition,
 * subtraction, and cross and dot products. The operators and products build new instances and
 * leave their operands unchanged.
 */
namespace SuperTowerDefense.Components
{
    using System.Windows;

    public class Point3
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public Point3()
        {
            X = 0;
            Y = 0;
            Z = 0;
        }

        /// <summary>
        /// Copies the three components, so later changes to either point do not affect the other.
        /// </summary>
        public Point3(Point3 point)
        {
            this.X = point.X;
            this.Y = point.Y;
            this.Z = point.Z;
        }

        public Point3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// Formats as "X,Y,Z", using each double's default ToString.
        /// </summary>
        public override string ToString()
        {
            return (X.ToString() + "," + Y.ToString() + "," + Z.ToString());
        }

        public static Point3 operator +(Point3 v1, Point3 v2)
        {
            return new Point3(v1.X + v2.X, v1.Y + v2.Y, v1.Z + v2.Z);
        }

        public static Point3 operator -(Point3 v1, Point3 v2)
        {
            return new Point3(v1.X - v2.X, v1.Y - v2.Y, v1.Z - v2.Z);
        }

        /// <summary>
        /// The result is perpendicular to both inputs. For example, (1,0,0) crossed with (0,1,0)
        /// gives (0,0,1), and swapping the inputs flips the sign.
        /// </summary>
        public static Point3 CrossProduct(Point3 v1, Point3 v2)
        {
            return new Point3((v1.Y * v2.Z) - (v1.Z * v2.Y),
                                    (v1.Z * v2.X) - (v1.X * v2.Z),
                                    (v1.X * v2.Y) - (v1.Y * v2.X));
        }

        /// <summary>
        /// Returns zero for perpendicular vectors. For example, (1,2,3) with (4,5,6) gives 4 + 10 +
        /// 18 = 32.
        /// </summary>
        public static double DotProduct(Point3 v1, Point3 v2)
        {
            return ((v1.X * v2.X) + (v1.Y * v2.Y) + (v1.Z * v2.Z));
        }
    }
}
