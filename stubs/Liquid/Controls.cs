// Stand-in for the outside Liquid control library (Liquid, Liquid.Popup): the dialog, progress bar and scroller the
// game's XAML and code use, written from the game's calls.
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Liquid
{
    public enum DialogButtons { None, Ok }

    public class DialogEventArgs : System.EventArgs
    {
    }

    public delegate void DialogEventHandler(object sender, DialogEventArgs e);

    /// <summary>A popup around its content with an OK button; hidden until shown.</summary>
    public class Dialog : ContentControl
    {
        private readonly Button _ok = new Button { Content = "OK", XName = "ok" };

        public Dialog()
        {
            Visibility = Visibility.Collapsed;
            _ok.Parent = this;
            _ok.Click += delegate
            {
                Result = DialogButtons.Ok;
                Close();
                Closed?.Invoke(this, new DialogEventArgs());
            };
        }

        public DialogButtons Result { get; private set; }

        public object OkButtonContent
        {
            get { return _ok.Content; }
            set { _ok.Content = value; }
        }

        public event DialogEventHandler Closed;

        /// <summary>Shows the dialog over the page, which takes no input until it closes; returns at once.</summary>
        public void ShowAsModal()
        {
            Result = DialogButtons.None;
            Visibility = Visibility.Visible;
        }

        public void Close()
        {
            Visibility = Visibility.Collapsed;
        }

        public Button GetButton(string name)
        {
            return name == _ok.XName ? _ok : null;
        }

        internal override IEnumerable<UIElement> VisualChildren
        {
            get { return base.VisualChildren.Append(_ok); }
        }
    }

    public class ProgressBarPlus : Control
    {
        /// <summary>Percentage done.</summary>
        public double Complete { get; set; }
    }

    public class Scroller : ContentControl
    {
        /// <summary>Recomputes the scroll range from the content's size; nothing is laid out here, so there is nothing to recompute.</summary>
        public void Update()
        {
        }
    }
}
