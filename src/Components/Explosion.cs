using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using System.Windows.Media.Effects;

namespace SuperTowerDefense.Components
{
    public class Explosion : GameVisual
    {
        public ExplosionType Type { get; set; }
        
        public Explosion(string image, int count, int frameDelay)
            : base(image, count, frameDelay)
        {
            _main.CacheMode = null;
        }

        /// <summary>
        /// The animation is reset to play forward, so a pooled explosion runs again from the start.
        /// </summary>
        public override void Recycle()
        {
            base.Recycle();
            Reset();
            PlayState = PlayState.Forward;
        }

        public override void Update()
        {
            base.Update();
            // The explosion deletes itself once its one-shot animation has stopped on the last
            // frame, so the animation plays only once, forward.
            if (PlayState == PlayState.Stopped)
            {
                Delete();
            }
        }
    }
}
