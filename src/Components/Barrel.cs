/*
 * A Destructable that passes its image, frame count and frame delay to the base, then sets
 * MoveSteps to 1 and Strength to 0.5.
 */
namespace SuperTowerDefense.Components
{
    public class Barrel : Destructable
    {
        public Barrel(string image, int count, int frameDelay)
            : base(image, count, frameDelay)
        {
            this.MoveSteps = 1;
            this.Strength = 0.5;
        }
    }
}
