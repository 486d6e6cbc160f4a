/*
 * A flame projectile that fixes its heading once, toward its target, and then flies straight. It
 * grows from 0.1 scale to full size and then fades out. It is not destroyed on impact, and it
 * deletes itself when it has faded or after 200 ticks.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using SuperTowerDefense.Components;

namespace SuperTowerDefense.Components
{
    public class Flame : Bullet
    {
        /// <summary>
        /// Set after the first move has fixed the heading, so later moves skip aiming.
        /// </summary>
        private bool _moveOnly = false;
        private double _fadeOut = 1.0;
        /// <summary>
        /// The target centre used for the one-time aim.
        /// </summary>
        private Point? _lastTarget = null;
        /// <summary>
        /// Counts down from 1, so the first Update after construction raises opacity from 0 to 0.5;
        /// Recycle sets 0.5 directly instead.
        /// </summary>
        private int _hiddenTimer = 1;

        public Flame(string image, int count, int frameDelay)
            : base(image, count, frameDelay)
        {
            ScaleTransform.ScaleX = 0.1;
            ScaleTransform.ScaleY = 0.1;
            DestroyOnImpact = false;
            Opacity = 0.0;
        }


        public override void Recycle()
        {
            base.Recycle();
            Opacity = 0.5;
            ScaleTransform.ScaleX = 0.1;
            ScaleTransform.ScaleY = 0.1;
            DestroyOnImpact = false;
            _fadeOut = 1.0;
            _moveOnly = false;
            _lastTarget = null;
        }

        public override void Update()
        {
            if (_hiddenTimer > 0)
            {
                _hiddenTimer--;
                if (_hiddenTimer <= 0)
                {
                    Opacity = 0.5;
                }
            }
           
            // True for one Index in every 32: the low five bits must equal Common.UpdateNibble,
            // for example Index 37 gives 37 & 31 = 5.
            UpdateThisTurn = (Index & 31) == Common.UpdateNibble;
            Common.BulletsUpdated++;
            MoveNoChecks();

            _ticksAlive++;
            if (_ticksAlive > 200)
            {
                Delete();
            }

            // _fadeOut stays exactly 1.0 while the flame grows. Scale rises by 0.05 per tick from
            // 0.1, so full size takes about 18 ticks. Setting _fadeOut to 0.5 then switches to the
            // fade branch.
            if (_fadeOut == 1.0)
            {
                ScaleTransform.CenterX = 0.5;
                ScaleTransform.CenterY = 0.5;
                ScaleTransform.ScaleX += 0.05;
                if (ScaleTransform.ScaleX >= 1.0)
                {
                    ScaleTransform.ScaleX = 1.0;
                    _fadeOut = 0.5;
                }
                ScaleTransform.ScaleY = ScaleTransform.ScaleX;
            }
            else
            {
                // Starting from 0.5 and losing 0.03 per tick, opacity reaches 0 after 17 ticks,
                // and the flame is deleted.
                _fadeOut -= 0.03;
                if (_fadeOut <= 0.0)
                {
                    _fadeOut = 0.0;
                    Delete();
                }
                Opacity = _fadeOut;
            }
        }

        public override void MoveNoChecks()
        {
            if (!_moveOnly)
            {
                if (Target != null)
                {
                    _lastTarget = Target.Center;
                }
                // Rotation and direction are computed only this once, so the flame does not track
                // a target that moves.
                Rotation = Common.CalculateAngle(Center, _lastTarget.Value);
                Direction = Common.GetDirectionBetweenPoints(Center, _lastTarget.Value);
                _moveOnly = true;
            }
            Move();
        }
    }
}
