/*
 * A bomb drawn at three times normal scale with a hit-test scale modifier of 1.1. Recycle applies
 * both again after the base reset, so a reused nuke keeps its size and reach.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media;
using SuperTowerDefense.Components;

namespace SuperTowerDefense.Components
{
    public class Nuke : Bomb
    {
        public Nuke(string image, int count, int frameDelay)
            : base(image, count, frameDelay)
        {
            ScaleTransform.ScaleX = 3.0;
            ScaleTransform.ScaleY = 3.0;
            HitTestScaleMod = 1.1;
        }

        public override void Recycle()
        {
            base.Recycle();
            ScaleTransform.ScaleX = 3.0;
            ScaleTransform.ScaleY = 3.0;
            HitTestScaleMod = 1.1;            
        }
    }
}
