/*
 * Pairs an ink stroke with the tick it was created on, so its age can be measured.
 */
using System.Windows.Ink;

namespace SuperTowerDefense.Components
{
    public class TankTrack
    {
        public int TickCreated { get; set; }
        public Stroke Stroke { get; set; }

        public TankTrack(int tick, Stroke stroke)
        {
            TickCreated = tick;
            Stroke = stroke;
        }
    }
}
