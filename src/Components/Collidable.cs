using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Collections.Generic;

namespace SuperTowerDefense.Components
{
    /// <summary>
    /// 
    /// Collidable is a GameVisual that is orientated on a rotating axis and has Points for collision detection.
    /// 
    /// </summary>
    public class Collidable : GameVisual
    {
        /// <summary>
        /// Four points, top left, top right, bottom left, bottom right
        /// </summary>
        public List<Point> Points { get; set; }

        public Collidable(string image, int count, int frameDelay)
            : base(image, count, frameDelay)
        {
            Points = new List<Point>();
        }

        public override void Dispose()
        {
            base.Dispose();
            Points.Clear();
        }

        /// <summary>
        /// Corner offsets are taken from the centre, in the order given in the Points comment.
        /// </summary>
        private void UpdatePoints()
        {
            double w = Width * 0.5;
            double h = Height * 0.5;

            Points.Clear();
            Points.Add(new Point(-w, -h));
            Points.Add(new Point(w, -h));
            Points.Add(new Point(-w, h));
            Points.Add(new Point(w, h));
        }
    }
}
