/*
 * Makes a looping projectile that always faces its target and aims from its own centre.
 */
using System;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Controls;

namespace SuperTowerDefense.Components
{
    public class Rocket : Bullet
    {
        public Rocket(string image, int count, int frameDelay)
            : base(image, count, frameDelay)
        {
            LoopState = LoopState.Loop;
            Opacity = 1.0;
        }

        public override void Update()
        {
            UpdateThisTurn = ((Index & 31) == Common.UpdateNibble);

            Common.BulletsUpdated++;
            MoveNoChecks();
            _ticksAlive++;

            if (_ticksAlive > 200)
            {
                Delete();
            }
        }

        /// <summary>
        /// Aims from Center rather than (x, y) and rotates on every call; Target must be set.
        /// </summary>
        public override void MoveNoChecks()
        {
            Rotation = Common.CalculateAngle(Center, Target.Center);
            Direction = Common.GetDirectionBetweenPoints(Center, Target.Center);
            Move();
        }
    }
}
