/*
 * A bullet that plays its frame animation once, forward, at double scale, and deletes itself when
 * the animation stops. It starts transparent and becomes visible only after its first Update. It
 * is not destroyed on impact, and its hit area is scaled by 0.7. Recycle restores the same
 * settings, so a pooled instance behaves like a new one, except that it is shown at once.
 */
namespace SuperTowerDefense.Components
{
    using System;
    using System.Windows;
    using System.Windows.Media;

    public class Bomb : Bullet
    {
        /// <summary>
        /// Number of Updates to wait before the bomb is shown. Starting at 1 means the first Update
        /// reveals it. Recycle does not reset this value; it sets the opacity directly instead.
        /// </summary>
        private int _hiddenTimer = 1;
        /// <summary>
        /// Opacity used when the bomb becomes visible. It is protected so subclasses can choose a
        /// different level.
        /// </summary>
        protected double _defaultOpacity = 1.0;

        public Bomb(string image, int count, int frameDelay) : base(image, count, frameDelay)
        {
            this.LoopState = LoopState.PlayOnce;
            this.PlayState = PlayState.Forward;
            this.Opacity = 0.0;
            ScaleTransform.ScaleX = 2;
            ScaleTransform.ScaleY = 2;

            DestroyOnImpact = false;
            HitTestScaleMod = 0.7;

            // Clears the cached bitmap mode on the main visual.
            _main.CacheMode = null;
        }

        public override void Recycle()
        {
            base.Recycle();
            this.LoopState = LoopState.PlayOnce;
            this.PlayState = PlayState.Forward;
            this.Opacity = _defaultOpacity;
            ScaleTransform.ScaleX = 2;
            ScaleTransform.ScaleY = 2;

            DestroyOnImpact = false;
            HitTestScaleMod = 0.7;
        }

        public override void Update()
        {
            UpdateHiddenState();

            // True for one bullet in 32 on each tick. The low five bits of Index must equal
            // Common.UpdateNibble; for example, Index 37 gives 5.
            UpdateThisTurn = ((Index & 31) == Common.UpdateNibble);
            Common.BulletsUpdated += 1;

            UpdateFrame();
            Move();

            // With PlayOnce, the animation reaches Stopped after its last frame, which is when the
            // bomb removes itself.
            if (this.PlayState == PlayState.Stopped)
            {
                Delete();
            }
        }

        protected void UpdateHiddenState()
        {
            if (_hiddenTimer > 0)
            {
                _hiddenTimer -= 1;

                if (_hiddenTimer <= 0)
                {
                    this.Opacity = _defaultOpacity;
                }
            }
        }

        /// <summary>
        /// Empty override, so calling MoveNoChecks on a bomb does nothing.
        /// </summary>
        public override void MoveNoChecks()
        {
        }
    }
}
