/*
 * A computer-controlled player that moves its wave deployment schedule forward on every tick and
 * then runs the normal player update.
 */
namespace SuperTowerDefense.Components
{
    public class CpuPlayer : Player
    {
        public CpuPlayer(string image, int count, int frameDelay)
            : base(image, count, frameDelay)
        {

        }

        public override void Update()
        {
            UpdateUnitDeployments(); // deploy new vehicles
            base.Update();
        }
    }
}
