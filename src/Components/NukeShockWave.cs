/*
 * Draws an EMP effect 3.5 times larger, at 0.4 default opacity, with a hit-test scale factor of
 * 1.1. Recycle sets these again after base.Recycle, so a reused wave starts with the same values
 * as a new one.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SuperTowerDefense.Components
{
    public class NukeShockWave :EMP
    {
        public NukeShockWave(string image, int count, int frameDelay)
            : base(image, count, frameDelay)
        {
            this.ScaleTransform.ScaleX = 3.5;
            this.ScaleTransform.ScaleY = 3.5;
            this._defaultOpacity = 0.4;
            
            HitTestScaleMod = 1.1;
        }

        public override void Recycle()
        {
            base.Recycle();
            this.ScaleTransform.ScaleX = 3.5;
            this.ScaleTransform.ScaleY = 3.5;
            this.Opacity = _defaultOpacity;
            this.HitTestScaleMod = 1.1;
        }
    }
}
