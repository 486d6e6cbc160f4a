/*
 * Drives a homing bullet that re-aims at its target's centre on every update and moves without
 * collision checks. It deletes itself once it has lived more than 200 updates.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;

namespace SuperTowerDefense.Components
{
    public class Plasma : Bullet
    {
        public Plasma(string image, int count, int frameDelay)
            : base(image, count, frameDelay)
        {
            this.Opacity = 1;
        }

        public override void Update()
        {
            // True only on ticks where Common.UpdateNibble equals the low five bits of Index; for
            // example, Index 37 matches nibble 5.
            UpdateThisTurn = (Index & 31) == Common.UpdateNibble;
            Common.BulletsUpdated++;

            MoveNoChecks();

            _ticksAlive++;

            if (_ticksAlive > 200)
            {
                Delete();
            }
        }

        public override void MoveNoChecks()
        {
            // Target must be set, since its Center is read on every move.
            Rotation = Common.CalculateAngle(Center, Target.Center);
            Direction = Common.GetDirectionBetweenPoints(Center, Target.Center);

            Move();
        }
    }
}
