/*
 * A Player for the human side, whose Reset, Update and Died pass straight to the base;
 * ResetForNewLevel restores health.
 */
using System.Windows.Controls;
namespace SuperTowerDefense.Components
{
    public class HumanPlayer : Player
    {
        public HumanPlayer(string image, int count, int frameDelay)
            : base(image, count, frameDelay)
        {
        }
        public override void Reset()
        {
            base.Reset();
        }
        public void ResetForNewLevel()
        {
            // HP becomes 1 when there is no _health object; otherwise both HP and the bar go to
            // the bar's MaxValue.
            HP = 1;
            if (_health != null)
            {
                HP = _health.MaxValue;
                _health.Value = _health.MaxValue;
            }
        }
        public override void Update()
        {
            base.Update();
        }
        public override void Died(object source)
        {
            base.Died(source);
        }
    }
}
