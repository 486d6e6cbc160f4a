// Stand-in for the browser and the Silverlight plug-in: it starts the game as the plug-in does (package address,
// App, Startup with the page's init parameters), runs its one UI thread and frame clock, delivers the player's
// mouse and keyboard as input lines and prints what the screen shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Liquid;
using SuperTowerDefense;
using SuperTowerDefense.Components;

namespace Host
{
    public class PluginHost
    {
        private readonly TextWriter _output;

        /// <summary>A plug-in on a page of the site at <paramref name="site"/>, keeping isolated storage in <paramref name="storageFolder"/>.</summary>
        public PluginHost(string site, IDictionary<string, string> initParams, string storageFolder, TextWriter output)
        {
            _output = output;
            SilverlightHost.PackageSource = new Uri(new Uri(site), "ClientBin/SuperTowerDefense.xap");
            SilverlightHost.PackageFolder = Path.GetDirectoryName(typeof(App).Assembly.Location);
            Directory.SetCurrentDirectory(SilverlightHost.PackageFolder);
            IsolatedStorageSettings.Folder = storageFolder;
            HtmlWindow.Output = output;
            Dispatcher.Current.Invoke(() => Application = new App());
            Dispatcher.Current.Invoke(() => Application.RaiseStartup(initParams));
            Dispatcher.Current.Pump();
        }

        public Application Application { get; private set; }

        private int FramesPerSecond
        {
            get { return Application.Host.Settings.MaxFrameRate; }
        }

        /// <summary>Carries out one input line; false once the player quits.</summary>
        public bool Execute(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            switch (words[0])
            {
                case "quit":
                    Dispatcher.Current.Invoke(Application.RaiseExit);
                    return false;
                case "show":
                    Show(Application.RootVisual, 1);
                    return true;
                case "wait" when words.Length == 2:
                    int frames = Math.Max(1, (int)Math.Round(Number(words[1]) * FramesPerSecond / 1000));
                    for (int i = 0; i < frames; i++) Dispatcher.Current.RunFrame(FramesPerSecond);
                    return true;
                case "click" when words.Length == 2:
                    if (!(Find(words[1]) is ButtonBase button) || !button.IsEnabled || !Reachable(button)) break;
                    FocusManager.Focused = button;
                    // Raises Click at once, with no mouse press or release before it, while a
                    // Silverlight button clicks only when the left mouse button is released over
                    // it.
                    Dispatcher.Current.Invoke(button.RaiseClick);
                    Dispatcher.Current.Pump();
                    return true;
                case "down":
                case "move":
                case "enter":
                case "leave":
                    UIElement element = words.Length > 1 ? Find(words[1]) : null;
                    if (element == null || !Reachable(element) || Ancestors(element).Any(e => !e.IsHitTestVisible)) break;
                    Point position = words.Length == 4 ? new Point(Number(words[2]), Number(words[3])) : new Point();
                    Dispatcher.Current.Invoke(() => element.RaiseMouse(words[0], position));
                    Dispatcher.Current.Pump();
                    return true;
                case "key" when words.Length == 3 && Enum.TryParse(words[2], out Key key):
                    UIElement focused = FocusManager.Focused as UIElement ?? Application.RootVisual;
                    Dispatcher.Current.Invoke(() => focused.RaiseKey(words[1] == "down", key));
                    Dispatcher.Current.Pump();
                    return true;
            }
            _output.WriteLine("cannot: " + line);
            return true;
        }

        private static double Number(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        private static IEnumerable<UIElement> Ancestors(UIElement element)
        {
            for (UIElement e = element; e != null; e = e.Parent) yield return e;
        }

        private static IEnumerable<UIElement> Descendants(UIElement element)
        {
            return element.VisualChildren.SelectMany(c => new[] { c }.Concat(Descendants(c)));
        }

        /// <summary>"NAME" is the first element of that x:Name in tree order; "NAME/3" its fourth child; "DIALOG/ok" a name inside it.</summary>
        private UIElement Find(string path)
        {
            UIElement found = Application.RootVisual;
            foreach (string part in path.Split('/'))
            {
                found = int.TryParse(part, out int index)
                    ? found?.VisualChildren.ElementAtOrDefault(index)
                    : Descendants(found).FirstOrDefault(e => e.XName == part);
            }
            return found;
        }

        /// <summary>Shown on the page and not behind an open modal dialog.</summary>
        private bool Reachable(UIElement element)
        {
            List<UIElement> chain = Ancestors(element).ToList();
            if (chain.Last() != Application.RootVisual || chain.Any(e => e.Visibility != Visibility.Visible)) return false;
            List<Dialog> open = Descendants(Application.RootVisual).OfType<Dialog>().Where(d => Ancestors(d).All(e => e.Visibility == Visibility.Visible)).ToList();
            return open.Count == 0 || open.Any(chain.Contains);
        }

        /// <summary>Prints in tree order what a player reads: texts, buttons, open dialogs, named elements and the level's units.</summary>
        private void Show(UIElement element, double opacity)
        {
            opacity *= element.Opacity;
            if (element.Visibility != Visibility.Visible || opacity <= 0.001) return;
            string name = element.XName, faded = opacity < 0.999 ? " (opacity " + Format(opacity) + ")" : "";
            if (element.Effect is BlurEffect) _output.WriteLine((name ?? element.GetType().Name) + " blurred");
            switch (element)
            {
                case GameUnit unit:
                    _output.WriteLine("unit " + (unit is Player ? unit.GetType().Name : unit.Type.ToString()) + At(unit) + " hp " + Format(unit.HP) + faded);
                    return;
                case ButtonBase button:
                    string text = button.Content as string ?? string.Join(" ", Descendants(button).OfType<TextBlock>().Where(t => t.Visibility == Visibility.Visible).Select(t => t.Text));
                    _output.WriteLine("button " + name + ": " + text + (button.IsEnabled ? "" : " (disabled)") + faded);
                    return;
                case TextBlock block:
                    if (block.Text.Length > 0) _output.WriteLine((name ?? "text") + ": " + block.Text + faded);
                    return;
                case Dialog dialog:
                    _output.WriteLine("dialog " + name);
                    break;
                case ProgressBarPlus bar:
                    _output.WriteLine(name + ": " + Format(bar.Complete) + "%");
                    break;
                case MediaElement media when name != null:
                    _output.WriteLine(name + ": " + (media.IsPlaying ? "playing" : "stopped"));
                    break;
                case Shape shape when name != null || shape.Fill != null:
                    _output.WriteLine((name ?? shape.GetType().Name + At(shape)) + (shape.Fill is SolidColorBrush fill ? " fill " + fill.Color : "") + faded);
                    break;
                default:
                    if (name != null) _output.WriteLine(name + faded);
                    break;
            }
            foreach (UIElement child in element.VisualChildren.ToList()) Show(child, opacity);
        }

        private static string At(UIElement element)
        {
            return " at " + Format(element.Offset.X) + "," + Format(element.Offset.Y);
        }

        private static string Format(double value)
        {
            return Math.Round(value, 2).ToString(CultureInfo.InvariantCulture);
        }
    }
}
