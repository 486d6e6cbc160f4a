/*
 * Builds and applies 4x4 transforms on WPF Matrix3D values: rotation, scale and perspective
 * projection matrices, a matrix product, and vector transforms. Matrices follow the row-vector
 * convention, where a point multiplies from the left and translation sits in
 * OffsetX/OffsetY/OffsetZ, so in ApplyMatrixToMatrix(a, b) the transform a acts before b. The
 * pieces fit together as rotations and scales combined by ApplyMatrixToMatrix, followed by a
 * CreateProjection matrix, after which TransformTo2D maps points to pixel coordinates. Methods
 * take all their inputs as parameters; the only shared state is the set of angle constants the
 * static constructor fills in.
 */
using System;
using System.Windows;
using System.Windows.Media.Media3D;

namespace SuperTowerDefense.Components
{
    public static class MatrixUtility
    {
        /// <summary>
        /// Angle constants set once by the static constructor; the setters are public, so a change
        /// by any caller alters RadToDeg, which reads PI180.
        /// </summary>
        public static double PI { get; set; }
        public static double HalfPI { get; set; }
        /// <summary>
        /// Holds 180 divided by PI, about 57.2958 degrees per radian.
        /// </summary>
        public static double PI180 { get; set; }

        static MatrixUtility()
        {
            PI = Math.PI;
            HalfPI = (Math.PI / 2.0);
            PI180 = (180.0 / Math.PI);
        }

        /// <summary>
        /// Create an identity matrix. 
        /// </summary>
        /// <returns>The identity matrix.</returns>
        public static Matrix3D CreateIdentity()
        {
            // All sixteen entries are assigned explicitly, so the result does not rely on what a
            // freshly constructed Matrix3D already holds.
            Matrix3D whichMatrix = new Matrix3D();

            whichMatrix.M11 = 1;
            whichMatrix.M12 = 0;
            whichMatrix.M13 = 0;
            whichMatrix.M14 = 0;

            whichMatrix.M21 = 0;
            whichMatrix.M22 = 1;
            whichMatrix.M23 = 0;
            whichMatrix.M24 = 0;

            whichMatrix.M31 = 0;
            whichMatrix.M32 = 0;
            whichMatrix.M33 = 1;
            whichMatrix.M34 = 0;

            whichMatrix.OffsetX = 0;
            whichMatrix.OffsetY = 0;
            whichMatrix.OffsetZ = 0;
            whichMatrix.M44 = 1;

            return whichMatrix;
        }

        /// <summary>
        /// Creates a rotation matrix around the X-axis based on radians.
        /// </summary>
        /// <param name="radians">Angle measured in radians (should be less than 2*pi)</param>
        /// <returns>Rotation matrix around the X axis.</returns>
        public static Matrix3D CreateRotationX(double radians)
        {
            Matrix3D whichMatrix = new Matrix3D();

            // With a row vector [x y z 1] on the left, y' = y·cos − z·sin and z' = y·sin + z·cos
            // while x is unchanged; for π/2, (0,1,0) becomes (0,0,1). Sin and Cos accept any
            // angle, so values past 2π wrap around.
            double sintheta = Math.Sin(radians);
            double costheta = Math.Cos(radians);

            whichMatrix.M11 = 1;
            whichMatrix.M12 = 0;
            whichMatrix.M13 = 0;
            whichMatrix.M14 = 0;

            whichMatrix.M21 = 0;
            whichMatrix.M22 = costheta;
            whichMatrix.M23 = sintheta;
            whichMatrix.M24 = 0;

            whichMatrix.M31 = 0;
            whichMatrix.M32 = -sintheta;
            whichMatrix.M33 = costheta;
            whichMatrix.M34 = 0;

            whichMatrix.OffsetX = 0;
            whichMatrix.OffsetY = 0;
            whichMatrix.OffsetZ = 0;
            whichMatrix.M44 = 1;

            return whichMatrix;
        }

        /// <summary>
        /// Creates a rotation matrix around the Y-axis based on radians.
        /// </summary>
        /// <param name="radians">Angle measured in radians (should be less than 2*pi)</param>
        /// <returns>Rotation matrix around the Y axis.</returns>
        public static Matrix3D CreateRotationY(double radians)
        {
            Matrix3D whichMatrix = new Matrix3D();

            // Here x' = x·cos + z·sin and z' = −x·sin + z·cos with y unchanged; for π/2, (1,0,0)
            // becomes (0,0,−1), so the sine signs sit mirrored compared with the X and Z
            // rotations.
            double sintheta = Math.Sin(radians);
            double costheta = Math.Cos(radians);

            whichMatrix.M11 = costheta;
            whichMatrix.M12 = 0;
            whichMatrix.M13 = -sintheta;
            whichMatrix.M14 = 0;

            whichMatrix.M21 = 0;
            whichMatrix.M22 = 1;
            whichMatrix.M23 = 0;
            whichMatrix.M24 = 0;

            whichMatrix.M31 = sintheta;
            whichMatrix.M32 = 0;
            whichMatrix.M33 = costheta;
            whichMatrix.M34 = 0;

            whichMatrix.OffsetX = 0;
            whichMatrix.OffsetY = 0;
            whichMatrix.OffsetZ = 0;
            whichMatrix.M44 = 1;

            return whichMatrix;
        }

        /// <summary>
        /// Creates a rotation matrix around the Z-axis based on radians.
        /// </summary>
        /// <param name="radians">Angle measured in radians (should be less than 2*pi)</param>
        /// <returns>Rotation matrix around the Z axis.</returns>
        public static Matrix3D CreateRotationZ(double radians)
        {
            Matrix3D whichMatrix = new Matrix3D();

            // Here x' = x·cos − y·sin and y' = x·sin + y·cos with z unchanged; for π/2, (1,0,0)
            // becomes (0,1,0).
            double sintheta = Math.Sin(radians);
            double costheta = Math.Cos(radians);

            whichMatrix.M11 = costheta;
            whichMatrix.M12 = sintheta;
            whichMatrix.M13 = 0;
            whichMatrix.M14 = 0;

            whichMatrix.M21 = -sintheta;
            whichMatrix.M22 = costheta;
            whichMatrix.M23 = 0;
            whichMatrix.M24 = 0;

            whichMatrix.M31 = 0;
            whichMatrix.M32 = 0;
            whichMatrix.M33 = 1;
            whichMatrix.M34 = 0;

            whichMatrix.OffsetX = 0;
            whichMatrix.OffsetY = 0;
            whichMatrix.OffsetZ = 0;
            whichMatrix.M44 = 1;

            return whichMatrix;
        }

        /// <summary>
        /// Creates a scaling matrix in each dimension.
        /// </summary>
        /// <param name="x">Scalar x.</param>
        /// <param name="y">Scalar y.</param>
        /// <param name="z">Scalar z.</param>
        /// <returns>A scaling matrix.</returns>
        public static Matrix3D CreateScale(float x, float y, float z)
        {
            // The float arguments widen to double on assignment; passing 1, 1, 1 yields the
            // identity, and a zero on any axis flattens points onto a plane.
            Matrix3D sm = new Matrix3D();

            sm.M11 = x;
            sm.M12 = 0;
            sm.M13 = 0;
            sm.M14 = 0;

            sm.M21 = 0;
            sm.M22 = y;
            sm.M23 = 0;
            sm.M24 = 0;

            sm.M31 = 0;
            sm.M32 = 0;
            sm.M33 = z;
            sm.M34 = 0;

            sm.OffsetX = 0;
            sm.OffsetY = 0;
            sm.OffsetZ = 0;
            sm.M44 = 1;

            return sm;
        }


        /// <summary>
        /// Multiplies two matrices
        /// </summary>
        /// <param name="aa">A matrix.</param>
        /// <param name="bb">B matrix.</param>
        /// <returns>AB matrix.</returns>
        public static Matrix3D ApplyMatrixToMatrix(Matrix3D aa, Matrix3D bb)
        {
            // Each entry cc[i][j] sums row i of aa times column j of bb, where the fourth row and
            // column are OffsetX, OffsetY, OffsetZ, M44; with row vectors, v·(aa·bb) applies aa
            // first, so argument order matters. Writing into the separate cc keeps every sum
            // reading the original inputs.
            Matrix3D cc = new Matrix3D();

            cc.M11 = aa.M11 * bb.M11;
            cc.M11 += aa.M12 * bb.M21;
            cc.M11 += aa.M13 * bb.M31;
            cc.M11 += aa.M14 * bb.OffsetX;

            cc.M12 = aa.M11 * bb.M12;
            cc.M12 += aa.M12 * bb.M22;
            cc.M12 += aa.M13 * bb.M32;
            cc.M12 += aa.M14 * bb.OffsetY;

            cc.M13 = aa.M11 * bb.M13;
            cc.M13 += aa.M12 * bb.M23;
            cc.M13 += aa.M13 * bb.M33;
            cc.M13 += aa.M14 * bb.OffsetZ;

            cc.M14 = aa.M11 * bb.M14;
            cc.M14 += aa.M12 * bb.M24;
            cc.M14 += aa.M13 * bb.M34;
            cc.M14 += aa.M14 * bb.M44;

            cc.M21 = aa.M21 * bb.M11;
            cc.M21 += aa.M22 * bb.M21;
            cc.M21 += aa.M23 * bb.M31;
            cc.M21 += aa.M24 * bb.OffsetX;

            cc.M22 = aa.M21 * bb.M12;
            cc.M22 += aa.M22 * bb.M22;
            cc.M22 += aa.M23 * bb.M32;
            cc.M22 += aa.M24 * bb.OffsetY;

            cc.M23 = aa.M21 * bb.M13;
            cc.M23 += aa.M22 * bb.M23;
            cc.M23 += aa.M23 * bb.M33;
            cc.M23 += aa.M24 * bb.OffsetZ;

            cc.M24 = aa.M21 * bb.M14;
            cc.M24 += aa.M22 * bb.M24;
            cc.M24 += aa.M23 * bb.M34;
            cc.M24 += aa.M24 * bb.M44;

            cc.M31 = aa.M31 * bb.M11;
            cc.M31 += aa.M32 * bb.M21;
            cc.M31 += aa.M33 * bb.M31;
            cc.M31 += aa.M34 * bb.OffsetX;

            cc.M32 = aa.M31 * bb.M12;
            cc.M32 += aa.M32 * bb.M22;
            cc.M32 += aa.M33 * bb.M32;
            cc.M32 += aa.M34 * bb.OffsetY;

            cc.M33 = aa.M31 * bb.M13;
            cc.M33 += aa.M32 * bb.M23;
            cc.M33 += aa.M33 * bb.M33;
            cc.M33 += aa.M34 * bb.OffsetZ;

            cc.M34 = aa.M31 * bb.M14;
            cc.M34 += aa.M32 * bb.M24;
            cc.M34 += aa.M33 * bb.M34;
            cc.M34 += aa.M34 * bb.M44;

            // The fourth row is aa's translation row times bb, so aa's offset is carried through
            // bb's rotation and bb's own offset is added through aa.M44.
            cc.OffsetX = aa.OffsetX * bb.M11;
            cc.OffsetX += aa.OffsetY * bb.M21;
            cc.OffsetX += aa.OffsetZ * bb.M31;
            cc.OffsetX += aa.M44 * bb.OffsetX;

            cc.OffsetY = aa.OffsetX * bb.M12;
            cc.OffsetY += aa.OffsetY * bb.M22;
            cc.OffsetY += aa.OffsetZ * bb.M32;
            cc.OffsetY += aa.M44 * bb.OffsetY;

            cc.OffsetZ = aa.OffsetX * bb.M13;
            cc.OffsetZ += aa.OffsetY * bb.M23;
            cc.OffsetZ += aa.OffsetZ * bb.M33;
            cc.OffsetZ += aa.M44 * bb.OffsetZ;

            cc.M44 = aa.OffsetX * bb.M14;
            cc.M44 += aa.OffsetY * bb.M24;
            cc.M44 += aa.OffsetZ * bb.M34;
            cc.M44 += aa.M44 * bb.M44;

            return cc;
        }

        /// <summary>
        /// Transforms world space coordinates into projection space
        /// </summary>
        /// <param name="v">Vector in world space.</param>
        /// <param name="m">World space-to-projection space conversion matrix.</param>
        /// <param name="screen">Dimensions of the screen / rendering context.</param>
        /// <returns>Vector in projection space.</returns>
        public static Point3 TransformTo2D(Point3 v, Matrix3D m, Size screen)
        {
            Point3 result = new Point3();

            // Transforms the point as a row vector but computes only x, y and w; the returned Z
            // holds w instead of a transformed z, which with a CreateProjection matrix equals the
            // incoming depth.
            double vt0 = (m.M11 * v.X) + (m.M21 * v.Y) + (m.M31 * v.Z) + m.OffsetX;
            double vt1 = (m.M12 * v.X) + (m.M22 * v.Y) + (m.M32 * v.Z) + m.OffsetY;

            double vt3 = (m.M14 * v.X) + (m.M24 * v.Y) + (m.M34 * v.Z) + m.M44;


            double x = 0.0f;
            double y = 0.0f;

            // Perspective divide; when w is exactly zero, x and y stay 0, which places the point
            // at the screen centre.
            if (vt3 != 0.0f)
            {
                x = vt0 / vt3;
                y = vt1 / vt3;
            }

            // Maps normalized coordinates −1..1 to pixels, flipping Y so +1 is the top edge; on an
            // 800×600 screen, x = 0.5 gives (1 + 0.5)·400 = 600 and y = 0.5 gives (1 − 0.5)·300 =
            // 150.
            result.X = (1.0f + x) * (screen.Width * 0.5f);
            result.Y = (1.0f - y) * (screen.Height * 0.5f);
            result.Z = vt3;
            
            return result;
        }

        /// <summary>
        /// Creates a projecton matrix.
        /// </summary>
        /// <param name="fov">Field of view in radians.</param>
        /// <param name="aspect">View plane aspect, width over height.</param>
        /// <param name="nearPlane">Near plane of view frustom.</param>
        /// <param name="farPlane">Far plane of view frustom.</param>
        /// <returns>The specified projection matrix.</returns>
        public static Matrix3D CreateProjection(double fov, double aspect, double nearPlane, double farPlane)
        {
            // Both scales use cot(fov/2): M11 (x) gets it divided by aspect and M22 (y) gets it
            // unchanged; for fov = π/2 and aspect = 4/3, cot is 1, so M11 = 0.75 and M22 = 1. A
            // fov of zero makes the sine zero and the scale infinite.
            double sy = (Math.Cos(fov / 2.0) / Math.Sin(fov / 2.0)) / aspect;
            double sx = 1.0 * (Math.Cos(fov / 2.0) / Math.Sin(fov / 2.0));
            // Q maps depth so that, after dividing by w, z = nearPlane gives 0 and z = farPlane
            // gives 1; with near 1 and far 101, Q = 1.01 and z = 101 gives (1.01·101 − 1.01)/101 =
            // 1. Equal planes divide by zero.
            double Q = farPlane / (farPlane - nearPlane);

            Matrix3D m = CreateIdentity();

            m.M11 = sy;
            m.M22 = sx;
            m.M33 = Q;

            // M34 = 1 and M44 = 0 make w equal the incoming z, which the later divide by w uses
            // for perspective.
            m.M34 = 1.0;
            m.OffsetZ = -Q * nearPlane;
            m.M44 = 0.0;

            return m;
        }

        /// <summary>
        /// Applies a matrix transform to a vector.
        /// </summary>
        /// <param name="v">Vector to transform.</param>
        /// <param name="m">Transformation matrix.</param>
        /// <returns>Transformed vector.</returns>
        public static Point3 ApplyMatrixToVector(Point3 v, Matrix3D m)
        {
            // The copy keeps the original components, because v.X is overwritten before v.Y and
            // v.Z are computed from the old X.
            Point3 vo = new Point3(v.X, v.Y, v.Z);

            v.X = (vo.X * m.M11) + (vo.Y * m.M21) + (vo.Z * m.M31) + m.OffsetX;
            v.Y = (vo.X * m.M12) + (vo.Y * m.M22) + (vo.Z * m.M32) + m.OffsetY;
            v.Z = (vo.X * m.M13) + (vo.Y * m.M23) + (vo.Z * m.M33) + m.OffsetZ;
            double w = (vo.X * m.M14) + (vo.Y * m.M24) + (vo.Z * m.M34) + m.M44;

            // Divides only when w is non-zero; with an affine matrix w is 1, so the divide leaves
            // the result unchanged.
            if (w != 0.0f)
            {
                v.X /= w;
                v.Y /= w;
                v.Z /= w;
            }

            return v;
        }

        public static double DegToRad(double deg)
        {
            // Multiplies by a fixed literal instead of using PI; 180 degrees gives about 3.14159.
            return deg * 0.0174532923847436900;
        }

        public static double RadToDeg(double rad)
        {
            // Uses PI180, so π/2 gives 90.
            return PI180 * rad;
        }
    }
}
