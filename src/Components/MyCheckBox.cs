using System.Windows.Controls;
using System.Windows.Input;

namespace SuperTowerDefense.Components
{
    /// <summary>
    /// Override the OnKeyDown method for the 
    /// CheckBox so that the SPACE
    /// key does not toggle the checkbox state.
    /// </summary>
    public class MyCheckBox : CheckBox
    {
        /// <summary>
        /// Space is consumed here, so it never reaches the base handler and never toggles the box.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
            else
            {
                base.OnKeyDown(e);
            }

        }
    }

}
