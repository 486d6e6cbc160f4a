// Stand-in for the Silverlight runtime (System.Windows): the types and members the game calls and its
// XAML names. Elements keep real state (values, parents, children, events) and render nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.Loader;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Resources;
using System.Windows.Threading;

namespace System.Windows
{
    public class DependencyObject
    {
        /// <summary>The element's x:Name, as the XAML gave it.</summary>
        internal string XName { get; set; }

        public Dispatcher Dispatcher
        {
            get { return Dispatcher.Current; }
        }

        public object GetValue(DependencyProperty dp)
        {
            return dp.Read(this);
        }
    }

    public class DependencyProperty
    {
        internal readonly Func<DependencyObject, object> Read;

        internal DependencyProperty(Func<DependencyObject, object> read)
        {
            Read = read;
        }
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }
        public double Opacity { get; set; } = 1;
        public Transform RenderTransform { get; set; }
        public Point RenderTransformOrigin { get; set; }
        public Geometry Clip { get; set; }
        public CacheMode CacheMode { get; set; }
        public bool IsHitTestVisible { get; set; } = true;
        public Effect Effect { get; set; }
        public bool UseLayoutRounding { get; set; }

        public event MouseEventHandler MouseEnter;
        public event MouseEventHandler MouseLeave;
        public event MouseEventHandler MouseMove;
        public event MouseButtonEventHandler MouseLeftButtonDown;
        public event KeyEventHandler KeyDown;
        public event KeyEventHandler KeyUp;

        internal UIElement Parent { get; set; }
        internal double CanvasLeft, CanvasTop;
        internal int ZIndex, GridRow, GridColumn, GridColumnSpan = 1;

        internal virtual IEnumerable<UIElement> VisualChildren
        {
            get { yield break; }
        }

        /// <summary>Top-left corner in the plug-in's area: Canvas.Left/Top inside a Canvas, else the margin.</summary>
        internal Point Offset
        {
            // The real runtime derives positions from layout. That layout also weighs alignment,
            // the sizes of parents and content, and RenderTransform. This stub adds up only
            // Canvas.Left/Top inside a Canvas and Margin elsewhere. So a centred or transformed
            // element reports a different point than Silverlight would.
            get
            {
                double x = 0, y = 0;
                for (UIElement e = this; e.Parent != null; e = e.Parent)
                {
                    if (e.Parent is Canvas)
                    {
                        x += e.CanvasLeft;
                        y += e.CanvasTop;
                    }
                    else if (e is FrameworkElement f)
                    {
                        x += f.Margin.Left;
                        y += f.Margin.Top;
                    }
                }
                return new Point(x, y);
            }
        }

        /// <summary>Raises a mouse event here: enter and leave stay on this element, move and down bubble to the ancestors.</summary>
        internal void RaiseMouse(string kind, Point position)
        {
            MouseButtonEventArgs e = new MouseButtonEventArgs { Source = this, Position = position };
            for (UIElement el = this; el != null && !e.Handled; el = el.Parent)
            {
                switch (kind)
                {
                    case "enter": el.MouseEnter?.Invoke(el, e); return;
                    case "leave": el.MouseLeave?.Invoke(el, e); return;
                    case "move": el.MouseMove?.Invoke(el, e); break;
                    default: el.MouseLeftButtonDown?.Invoke(el, e); break;
                }
            }
        }

        /// <summary>Routes a key from this (focused) element up to the root; controls see it in OnKeyDown first.</summary>
        internal void RaiseKey(bool down, Key key)
        {
            KeyEventArgs e = new KeyEventArgs { Key = key };
            for (UIElement el = this; el != null && !e.Handled; el = el.Parent)
            {
                if (down && el is Control c) c.RouteKeyDown(e);
                if (e.Handled) break;
                (down ? el.KeyDown : el.KeyUp)?.Invoke(el, e);
            }
        }
    }

    public class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty WidthProperty = new DependencyProperty(o => ((FrameworkElement)o).Width);
        public static readonly DependencyProperty HeightProperty = new DependencyProperty(o => ((FrameworkElement)o).Height);
        /// <summary>
        /// The real ActualWidth and ActualHeight come from layout. This stub gives the declared
        /// Width or Height, or 0 when it is unset (NaN). An element sized only by its parent, its
        /// alignment or its content therefore reads 0 here.
        /// </summary>
        public static readonly DependencyProperty ActualWidthProperty = new DependencyProperty(o => Actual(((FrameworkElement)o).Width));
        public static readonly DependencyProperty ActualHeightProperty = new DependencyProperty(o => Actual(((FrameworkElement)o).Height));

        private ResourceDictionary _resources;

        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        public double MaxWidth { get; set; } = double.PositiveInfinity;
        public double MaxHeight { get; set; } = double.PositiveInfinity;
        public Thickness Margin { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Stretch;
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Stretch;
        public object Tag { get; set; }

        public ResourceDictionary Resources
        {
            get { return _resources ?? (_resources = new ResourceDictionary()); }
        }

        /// <summary>The names its XAML registered, when this element is the root of a XAML file.</summary>
        internal Dictionary<string, object> NameScope { get; set; }

        /// <summary>Finds a name in the XAML namescope this element belongs to.</summary>
        public object FindName(string name)
        {
            for (UIElement e = this; e != null; e = e.Parent)
            {
                if (e is FrameworkElement f && f.NameScope != null && f.NameScope.TryGetValue(name, out object found)) return found;
            }
            return null;
        }

        private static double Actual(double size)
        {
            return double.IsNaN(size) ? 0 : size;
        }
    }

    public class Application
    {
        private static readonly SilverlightHost _host = new SilverlightHost();
        private readonly ResourceDictionary _resources = new ResourceDictionary();
        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }

        public ResourceDictionary Resources
        {
            get { return _resources; }
        }

        public UIElement RootVisual { get; set; }

        public SilverlightHost Host
        {
            get { return _host; }
        }

        public event StartupEventHandler Startup;
        public event EventHandler Exit;
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        /// <summary>Builds the component's tree from its embedded XAML, e.g. "/SuperTowerDefense;component/MainPage.xaml".</summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            string path = resourceLocator.OriginalString;
            using (Stream s = component.GetType().Assembly.GetManifestResourceStream(path.Substring(path.IndexOf(";component/") + 11)))
            {
                new XamlLoader(component).Load(s);
            }
        }

        public static StreamResourceInfo GetResourceStream(StreamResourceInfo zipPackageStreamResourceInfo, Uri uriResource)
        {
            ZipArchive zip = new ZipArchive(zipPackageStreamResourceInfo.Stream);
            MemoryStream part = new MemoryStream();
            // Silverlight gives null for a resource it can't find. Here a missing entry makes
            // GetEntry return null, so Open throws.
            zip.GetEntry(uriResource.OriginalString).Open().CopyTo(part);
            part.Position = 0;
            return new StreamResourceInfo(part, null);
        }

        internal void RaiseStartup(IDictionary<string, string> initParams)
        {
            Startup?.Invoke(this, new StartupEventArgs { InitParams = initParams });
        }

        internal void RaiseExit()
        {
            Exit?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Reports an exception that escaped a handler; true when the application handled it.</summary>
        internal bool RaiseUnhandledException(Exception ex)
        {
            ApplicationUnhandledExceptionEventArgs e = new ApplicationUnhandledExceptionEventArgs { ExceptionObject = ex };
            UnhandledException?.Invoke(this, e);
            return e.Handled;
        }
    }

    public class Deployment : DependencyObject
    {
        public static Deployment Current { get; } = new Deployment();
    }

    public class AssemblyPart : DependencyObject
    {
        public Assembly Load(Stream assemblyStream)
        {
            return AssemblyLoadContext.GetLoadContext(typeof(AssemblyPart).Assembly).LoadFromStream(assemblyStream);
        }
    }

    public class ResourceDictionary : DependencyObject
    {
        private readonly Dictionary<object, object> _items = new Dictionary<object, object>();

        public object this[object key]
        {
            get { return _items.TryGetValue(key, out object value) ? value : null; }
        }

        public bool Contains(object key)
        {
            return _items.ContainsKey(key);
        }

        public void Add(object key, object value)
        {
            _items.Add(key, value);
        }
    }

    public class PropertyPath : DependencyObject
    {
        public PropertyPath(string path)
        {
            Path = path;
        }

        internal string Path { get; }

        /// <summary>The property name: "(UIElement.Opacity)" and "Opacity" both give "Opacity".</summary>
        internal string PropertyName
        {
            get { return Path.Trim('(', ')').Substring(Path.Trim('(', ')').LastIndexOf('.') + 1); }
        }
    }

    public enum Visibility { Visible, Collapsed }

    public enum HorizontalAlignment { Left, Center, Right, Stretch }

    public enum VerticalAlignment { Top, Center, Bottom, Stretch }

    public enum TextAlignment { Center, Left, Right }

    public enum TextWrapping { Wrap, NoWrap }

    public struct Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Size
    {
        public Size(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; }
        public double Height { get; }
    }

    public struct Rect
    {
        public Rect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public Rect(Point location, Size size) : this(location.X, location.Y, size.Width, size.Height)
        {
        }

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Width { get; private set; }
        public double Height { get; private set; }
        public double Left { get { return X; } }
        public double Top { get { return Y; } }
        public double Right { get { return X + Width; } }
        public double Bottom { get { return Y + Height; } }
        public bool IsEmpty { get { return Width < 0; } }

        public void Intersect(Rect rect)
        {
            double left = Math.Max(Left, rect.Left), top = Math.Max(Top, rect.Top);
            double right = Math.Min(Right, rect.Right), bottom = Math.Min(Bottom, rect.Bottom);
            if (IsEmpty || rect.IsEmpty || right < left || bottom < top)
            {
                this = new Rect { X = double.PositiveInfinity, Y = double.PositiveInfinity, Width = double.NegativeInfinity, Height = double.NegativeInfinity };
                return;
            }
            this = new Rect(left, top, right - left, bottom - top);
        }
    }

    public struct Thickness
    {
        public Thickness(double uniformLength) : this(uniformLength, uniformLength, uniformLength, uniformLength)
        {
        }

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; }
        public double Top { get; }
        public double Right { get; }
        public double Bottom { get; }
    }

    public struct GridLength
    {
        public GridLength(double pixels)
        {
            Value = pixels;
            IsAuto = IsStar = false;
        }

        public static GridLength Auto
        {
            get { return new GridLength { IsAuto = true, Value = 1 }; }
        }

        internal double Value { get; set; }
        internal bool IsAuto { get; set; }
        internal bool IsStar { get; set; }
    }

    public struct Duration
    {
        internal TimeSpan? TimeSpan { get; private set; }

        public static implicit operator Duration(TimeSpan timeSpan)
        {
            return new Duration { TimeSpan = timeSpan };
        }
    }

    public struct FontWeight
    {
        internal int Weight { get; set; }
    }

    public static class FontWeights
    {
        public static FontWeight Bold { get; } = new FontWeight { Weight = 700 };
        public static FontWeight Normal { get; } = new FontWeight { Weight = 400 };
    }

    public class RoutedEventArgs : EventArgs
    {
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class ExceptionRoutedEventArgs : RoutedEventArgs
    {
    }

    public class StartupEventArgs : EventArgs
    {
        public IDictionary<string, string> InitParams { get; internal set; }
    }

    public delegate void StartupEventHandler(object sender, StartupEventArgs e);

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public Exception ExceptionObject { get; internal set; }
        public bool Handled { get; set; }
    }
}
