/*
 * Passes image and frame arguments straight to the base visual and sets MoveSteps to 4.
 */
using System.Windows;
using System.Windows.Controls;

namespace SuperTowerDefense.Components
{
    public class Dirt : GameVisual
    {
        public Dirt(string image, int count, int frameDelay)
            : base(image, count, frameDelay)
        {
            MoveSteps = 4;
        }
    }
}
