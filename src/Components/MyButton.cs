/*
 * A Button that Tab navigation skips, and that swallows Space while it holds focus so Space does
 * not press it; every other key goes through normal Button handling.
 */
using System.Windows.Controls;
using System.Windows.Input;
namespace SuperTowerDefense.Components
{
    public class MyButton : Button
    {
        public MyButton()
        {
            this.IsTabStop = false;
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (FocusManager.GetFocusedElement() == this)
            {
                if (e.Key != Key.Space)
                {
                    base.OnKeyDown(e);
                    return;
                }
                // Marking the event handled keeps the base Button from acting on the Space key.
                e.Handled = true;
                return;
            }
            base.OnKeyDown(e);
        }
    }
}
