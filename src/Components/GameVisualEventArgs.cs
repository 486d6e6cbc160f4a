/*
 * Carries one visual event's data: target position, direction and offset, plus settable flags
 * (Cancel, UseNewPosition, ForcedCheck) and a Source and Index.
 */
using System;
using System.Windows;

namespace SuperTowerDefense.Components
{
    public class GameVisualEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
        // only POINT matters, not SIZE or ANGLE
        public Point Direction { get; set; }

        public Point NewPosition { get; set; }
        public Point Offset { get; set; }

        public bool UseNewPosition { get; set; }

        public bool ForcedCheck { get; set; }

        public object Source { get; set; }
        public int Index { get; set; }

        public GameVisualEventArgs()
        {
            Cancel = false;
            NewPosition = new Point();
            ForcedCheck = false;
        }

        /// <summary>
        /// Chains to the parameterless constructor first so the flags are reset, then stores the
        /// target as NewPosition.
        /// </summary>
        public GameVisualEventArgs(Point target)
            : this()
        {
            NewPosition = target;
        }
    }
}
