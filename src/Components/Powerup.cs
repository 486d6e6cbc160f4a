/*
 * Makes a pickup that spins and pulses in size on every update, on top of the base update.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SuperTowerDefense.Components
{
    public class Powerup : Destructable
    {
        public PowerupType Type { get; set; }

        public Powerup(string image, int count, int frameDelay)
            : base(image, count, frameDelay)
        {
            MoveSteps = 1;
        }

        public override void Update()
        {
            base.Update();

            // Turns 2.5 degrees per update and moves the scale 0.01 per update between 0.8 and
            // 1.1; the scale shrinks first, because _scalingUp starts false.
            Rotation += 2.5;

            if (_scalingUp)
            {
                ScaleTransform.ScaleX += 0.01;
                if (ScaleTransform.ScaleX > 1.1)
                {
                    ScaleTransform.ScaleX = 1.1;
                    _scalingUp = false;
                }
            }
            else
            {
                ScaleTransform.ScaleX -= 0.01;
                if (ScaleTransform.ScaleX < 0.8)
                {
                    ScaleTransform.ScaleX = 0.8;
                    _scalingUp = true;
                }
            }

            // ScaleY copies ScaleX so the pulse stays uniform.
            ScaleTransform.ScaleY = ScaleTransform.ScaleX;
        }

        private bool _scalingUp;
    }
}
