/*
 * A unit that adds 2 to its rotation on every tick before the normal unit update, so it keeps
 * spinning.
 */
using SuperTowerDefense.Components;

namespace SuperTowerDefense.Components
{
    public class Radar : GameUnit
    {
        public Radar(string image, int count, int frameDelay)
            : base(image, count, frameDelay)
        {
        }

        public override void Update()
        {
            Rotation += 2;
            base.Update();
        }
    }
}
