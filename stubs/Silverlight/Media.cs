// Stand-in for the Silverlight runtime (System.Windows.Media, .Imaging, .Animation, .Effects, .Media3D and
// System.Windows.Shapes): brushes, transforms, bitmaps, storyboards and shapes keep their values; nothing is drawn.
// Bitmaps really download (through the plug-in host) and take their pixel size from the file.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;

namespace System.Windows.Media
{
    public class Brush : DependencyObject
    {
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush()
        {
        }

        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }
    }

    public struct Color
    {
        public byte A { get; private set; }
        public byte R { get; private set; }
        public byte G { get; private set; }
        public byte B { get; private set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }

        public static bool operator ==(Color a, Color b)
        {
            return a.A == b.A && a.R == b.R && a.G == b.G && a.B == b.B;
        }

        public static bool operator !=(Color a, Color b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is Color c && c == this;
        }

        public override int GetHashCode()
        {
            return (A << 24) | (R << 16) | (G << 8) | B;
        }

        public override string ToString()
        {
            return "#" + A.ToString("X2") + R.ToString("X2") + G.ToString("X2") + B.ToString("X2");
        }
    }

    public static class Colors
    {
        public static Color Black { get; } = Color.FromArgb(255, 0, 0, 0);
        public static Color White { get; } = Color.FromArgb(255, 255, 255, 255);
        public static Color Green { get; } = Color.FromArgb(255, 0, 128, 0);
        public static Color Red { get; } = Color.FromArgb(255, 255, 0, 0);
        public static Color Transparent { get; } = Color.FromArgb(0, 255, 255, 255);
    }

    public class FontFamily
    {
        public FontFamily(string familyName)
        {
            Source = familyName;
        }

        internal string Source { get; }
    }

    public class GeneralTransform : DependencyObject
    {
    }

    public class Transform : GeneralTransform
    {
    }

    public class ScaleTransform : Transform
    {
        public double ScaleX { get; set; } = 1;
        public double ScaleY { get; set; } = 1;
        public double CenterX { get; set; }
        public double CenterY { get; set; }
    }

    public class RotateTransform : Transform
    {
        public double Angle { get; set; }
    }

    public class TranslateTransform : Transform
    {
        /// <summary>
        /// Only X is kept; Silverlight's TranslateTransform also has Y.
        /// </summary>
        public double X { get; set; }
    }

    public class TransformGroup : Transform
    {
        public TransformCollection Children { get; } = new TransformCollection();
    }

    public class TransformCollection : PresentationFrameworkCollection<Transform>
    {
    }

    public enum Stretch { None, Fill, Uniform }

    public class CacheMode : DependencyObject
    {
    }

    public class BitmapCache : CacheMode
    {
    }

    public class Geometry : DependencyObject
    {
    }

    public class RectangleGeometry : Geometry
    {
        public Rect Rect { get; set; }
    }

    public class ImageSource : DependencyObject
    {
    }

    public class PointCollection : PresentationFrameworkCollection<Point>
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapSource : ImageSource
    {
        public int PixelWidth { get; internal set; }
        public int PixelHeight { get; internal set; }
    }

    public class BitmapImage : BitmapSource
    {
        private Uri _uriSource;
        private bool? _opened;
        private readonly List<Image> _waiting = new List<Image>();

        public BitmapImage()
        {
        }

        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
        }

        /// <summary>Setting it starts the download; DownloadProgress and the images' ImageOpened follow on the UI thread.</summary>
        public Uri UriSource
        {
            get { return _uriSource; }
            set
            {
                Uri uri = _uriSource = value;
                _opened = null;
                Downloads.Fetch(value, data =>
                {
                    if (uri == _uriSource) Loaded(Downloads.PixelSize(data));
                });
            }
        }

        public event EventHandler<DownloadProgressEventArgs> DownloadProgress;

        /// <summary>An image shows this bitmap: it hears ImageOpened (or ImageFailed) once the bitmap is decoded.</summary>
        internal void Notify(Image image)
        {
            if (_opened == null) _waiting.Add(image);
            else Dispatcher.Current.BeginInvoke(() => image.RaiseOpened(this, _opened.Value));
        }

        private void Loaded(Size? size)
        {
            _opened = size != null;
            if (size != null)
            {
                PixelWidth = (int)size.Value.Width;
                PixelHeight = (int)size.Value.Height;
                // Progress is reported once, at 100, after the whole file has arrived, while
                // Silverlight can raise DownloadProgress several times as data arrives.
                DownloadProgress?.Invoke(this, new DownloadProgressEventArgs { Progress = 100 });
            }
            foreach (Image image in _waiting.ToList()) image.RaiseOpened(this, _opened.Value);
            _waiting.Clear();
        }
    }

    public class WriteableBitmap : BitmapSource
    {
        /// <summary>
        /// Always an empty array here, while Silverlight's holds one entry per pixel, PixelWidth
        /// times PixelHeight.
        /// </summary>
        public int[] Pixels { get; } = new int[0];
    }

    public class DownloadProgressEventArgs : EventArgs
    {
        public int Progress { get; internal set; }
    }
}

namespace System.Windows.Media.Animation
{
    public class Timeline : DependencyObject
    {
        public Duration Duration { get; set; }
        public TimeSpan? BeginTime { get; set; } = TimeSpan.Zero;

        public event EventHandler Completed;

        internal DependencyObject Target { get; set; }
        internal PropertyPath TargetProperty { get; set; }

        internal double BeginMs
        {
            get { return BeginTime?.TotalMilliseconds ?? 0; }
        }

        internal void RaiseCompleted()
        {
            Completed?.Invoke(this, EventArgs.Empty);
        }
    }

    public class TimelineCollection : PresentationFrameworkCollection<Timeline>
    {
    }

    /// <summary>Runs on the plug-in's frame clock: animations write their property each frame and keep the final value.</summary>
    public class Storyboard : Timeline
    {
        private double _start;
        private bool _running;

        public TimelineCollection Children { get; } = new TimelineCollection();

        private double Length
        {
            get
            {
                return Duration.TimeSpan?.TotalMilliseconds
                    ?? Children.Select(c => c.BeginMs + (c.Duration.TimeSpan?.TotalMilliseconds ?? 1000)).DefaultIfEmpty(0).Max();
            }
        }

        public void Begin()
        {
            _start = Dispatcher.Current.Now;
            foreach (DoubleAnimation animation in Children.OfType<DoubleAnimation>()) animation.Start();
            if (!_running) Dispatcher.Current.Frame += Tick;
            _running = true;
        }

        public static void SetTarget(Timeline timeline, DependencyObject target)
        {
            timeline.Target = target;
        }

        public static void SetTargetProperty(Timeline element, PropertyPath path)
        {
            element.TargetProperty = path;
        }

        private void Tick()
        {
            double elapsed = Dispatcher.Current.Now - _start - BeginMs;
            if (elapsed < 0) return;
            foreach (DoubleAnimation animation in Children.OfType<DoubleAnimation>()) animation.Apply(elapsed);
            if (elapsed < Length) return;
            Dispatcher.Current.Frame -= Tick;
            _running = false;
            Dispatcher.Current.BeginInvoke(RaiseCompleted);
        }
    }

    /// <summary>
    /// Without To, the value stays at its start value here, while Silverlight animates from From
    /// back to the property's base value; By and easing are not kept.
    /// </summary>
    public class DoubleAnimation : Timeline
    {
        private double _from;

        public double? From { get; set; }
        public double? To { get; set; }

        internal void Start()
        {
            _from = From ?? Value;
        }

        internal void Apply(double storyboardElapsed)
        {
            double elapsed = storyboardElapsed - BeginMs;
            if (elapsed < 0) return;
            double t = Math.Min(1, elapsed / (Duration.TimeSpan?.TotalMilliseconds ?? 1000));
            Value = _from + ((To ?? _from) - _from) * t;
        }

        private double Value
        {
            // Reads and writes the target's public property of that name by reflection, one level
            // deep, where Silverlight resolves the dependency property through the whole property
            // path.
            get { return (double)Target.GetType().GetProperty(TargetProperty.PropertyName).GetValue(Target); }
            set { Target.GetType().GetProperty(TargetProperty.PropertyName).SetValue(Target, value); }
        }
    }
}

namespace System.Windows.Media.Effects
{
    public class Effect : DependencyObject
    {
    }

    public class BlurEffect : Effect
    {
        /// <summary>
        /// Starts at 0 here, while Silverlight's BlurEffect has a radius of 5 unless set.
        /// </summary>
        public double Radius { get; set; }
    }
}

namespace System.Windows.Media.Media3D
{
    public struct Matrix3D
    {
        public double M11 { get; set; }
        public double M12 { get; set; }
        public double M13 { get; set; }
        public double M14 { get; set; }
        public double M21 { get; set; }
        public double M22 { get; set; }
        public double M23 { get; set; }
        public double M24 { get; set; }
        public double M31 { get; set; }
        public double M32 { get; set; }
        public double M33 { get; set; }
        public double M34 { get; set; }
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        public double OffsetZ { get; set; }
        public double M44 { get; set; }
    }
}

namespace System.Windows.Shapes
{
    using System.Windows.Media;

    public class Shape : FrameworkElement
    {
        public Brush Fill { get; set; }
        public Brush Stroke { get; set; }
        public double StrokeThickness { get; set; } = 1;
    }

    public class Rectangle : Shape
    {
    }

    public class Ellipse : Shape
    {
    }

    public class Polygon : Shape
    {
        public PointCollection Points { get; set; }
    }
}
