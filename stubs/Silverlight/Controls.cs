// Stand-in for the Silverlight runtime (System.Windows.Controls): panels, controls and their collections.
// They keep the tree and the values the game sets; there is no layout pass and nothing is drawn.
using System.Collections;
using System.Collections.Generic;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace System.Windows.Controls
{
    public class PresentationFrameworkCollection<T> : DependencyObject, IEnumerable<T>
    {
        private readonly List<T> _items = new List<T>();

        public int Count
        {
            get { return _items.Count; }
        }

        /// <summary>
        /// The indexer here only reads, unlike Silverlight's collection, which also lets an item be
        /// replaced by index.
        /// </summary>
        public T this[int index]
        {
            get { return _items[index]; }
        }

        public void Add(T value)
        {
            Insert(_items.Count, value);
        }

        public void Insert(int index, T value)
        {
            Attach(value);
            _items.Insert(index, value);
        }

        public bool Remove(T value)
        {
            if (!_items.Remove(value)) return false;
            Detach(value);
            return true;
        }

        public void RemoveAt(int index)
        {
            Remove(_items[index]);
        }

        public void Clear()
        {
            while (_items.Count > 0) RemoveAt(_items.Count - 1);
        }

        public bool Contains(T value)
        {
            return _items.Contains(value);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal virtual void Attach(T value)
        {
        }

        internal virtual void Detach(T value)
        {
        }
    }

    public class UIElementCollection : PresentationFrameworkCollection<UIElement>
    {
        private readonly UIElement _owner;

        internal UIElementCollection(UIElement owner)
        {
            _owner = owner;
        }

        internal override void Attach(UIElement value)
        {
            if (value.Parent != null) throw new InvalidOperationException("Element is already the child of another element.");
            value.Parent = _owner;
        }

        internal override void Detach(UIElement value)
        {
            value.Parent = null;
        }
    }

    public class ColumnDefinitionCollection : PresentationFrameworkCollection<ColumnDefinition>
    {
    }

    public class RowDefinitionCollection : PresentationFrameworkCollection<RowDefinition>
    {
    }

    public class Panel : FrameworkElement
    {
        public Panel()
        {
            Children = new UIElementCollection(this);
        }

        public UIElementCollection Children { get; }
        public Brush Background { get; set; }

        internal override IEnumerable<UIElement> VisualChildren
        {
            get { return Children; }
        }
    }

    public class Canvas : Panel
    {
        public static void SetLeft(UIElement element, double length)
        {
            element.CanvasLeft = length;
        }

        public static double GetLeft(UIElement element)
        {
            return element.CanvasLeft;
        }

        public static void SetTop(UIElement element, double length)
        {
            element.CanvasTop = length;
        }

        public static double GetTop(UIElement element)
        {
            return element.CanvasTop;
        }

        public static void SetZIndex(UIElement element, int value)
        {
            element.ZIndex = value;
        }
    }

    public class Grid : Panel
    {
        public ColumnDefinitionCollection ColumnDefinitions { get; } = new ColumnDefinitionCollection();
        public RowDefinitionCollection RowDefinitions { get; } = new RowDefinitionCollection();

        public static void SetColumn(FrameworkElement element, int value)
        {
            element.GridColumn = value;
        }

        public static void SetRow(FrameworkElement element, int value)
        {
            element.GridRow = value;
        }

        public static void SetColumnSpan(FrameworkElement element, int value)
        {
            element.GridColumnSpan = value;
        }
    }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; } = Orientation.Vertical;
    }

    public class InkPresenter : Canvas
    {
    }

    public class Control : FrameworkElement
    {
        /// <summary>
        /// A plain value here: disabling a control leaves the controls inside it enabled and raises
        /// no IsEnabledChanged, whereas in Silverlight the controls inside are disabled too.
        /// </summary>
        public bool IsEnabled { get; set; } = true;
        public bool IsTabStop { get; set; } = true;

        protected virtual void OnKeyDown(KeyEventArgs e)
        {
        }

        internal void RouteKeyDown(KeyEventArgs e)
        {
            OnKeyDown(e);
        }
    }

    public class ContentControl : Control
    {
        private object _content;

        public object Content
        {
            get { return _content; }
            set
            {
                if (_content is UIElement old) old.Parent = null;
                _content = value;
                if (value is UIElement element) element.Parent = this;
            }
        }

        internal override IEnumerable<UIElement> VisualChildren
        {
            get
            {
                if (_content is UIElement element) yield return element;
            }
        }
    }

    public class UserControl : Control
    {
        private UIElement _content;

        public UIElement Content
        {
            get { return _content; }
            set
            {
                if (_content != null) _content.Parent = null;
                _content = value;
                if (value != null) value.Parent = this;
            }
        }

        internal override IEnumerable<UIElement> VisualChildren
        {
            get
            {
                if (_content != null) yield return _content;
            }
        }
    }

    public class Button : ButtonBase
    {
    }

    public class CheckBox : ToggleButton
    {
    }

    public class Image : FrameworkElement
    {
        private ImageSource _source;

        public ImageSource Source
        {
            get { return _source; }
            set
            {
                _source = value;
                (value as Media.Imaging.BitmapImage)?.Notify(this);
            }
        }

        public Stretch Stretch { get; set; } = Stretch.Uniform;

        public event EventHandler<RoutedEventArgs> ImageOpened;
        public event EventHandler<ExceptionRoutedEventArgs> ImageFailed;

        internal void RaiseOpened(Media.Imaging.BitmapImage source, bool opened)
        {
            if (_source != source) return;
            if (opened) ImageOpened?.Invoke(this, new RoutedEventArgs());
            else ImageFailed?.Invoke(this, new ExceptionRoutedEventArgs());
        }
    }

    /// <summary>Plays no sound: a sound has no length, so MediaEnded follows Play() on the next frame.</summary>
    public class MediaElement : FrameworkElement
    {
        private Uri _source;
        private int _play;

        public bool AutoPlay { get; set; } = true;
        public double Volume { get; set; } = 0.5;
        public TimeSpan Position { get; set; }
        internal bool IsPlaying { get; private set; }

        /// <summary>
        /// MediaOpened follows any source here, even one that cannot be found, while Silverlight
        /// raises MediaFailed for a source it cannot open.
        /// </summary>
        public Uri Source
        {
            get { return _source; }
            set
            {
                _source = value;
                Dispatcher.Current.BeginInvoke(() =>
                {
                    MediaOpened?.Invoke(this, new RoutedEventArgs());
                    if (AutoPlay) Play();
                });
            }
        }

        public event RoutedEventHandler MediaEnded;
        public event RoutedEventHandler MediaOpened;

        public void Play()
        {
            int play = ++_play;
            IsPlaying = true;
            Dispatcher.Current.AtNextFrame(() =>
            {
                if (play != _play) return;
                IsPlaying = false;
                MediaEnded?.Invoke(this, new RoutedEventArgs());
            });
        }

        public void Stop()
        {
            _play++;
            IsPlaying = false;
            Position = TimeSpan.Zero;
        }
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = "";
        /// <summary>
        /// Null unless set here, unlike Silverlight, where a TextBlock's text is black by default.
        /// </summary>
        public Brush Foreground { get; set; }
        public FontFamily FontFamily { get; set; }
        public double FontSize { get; set; } = 11;
        public FontWeight FontWeight { get; set; } = FontWeights.Normal;
        public TextAlignment TextAlignment { get; set; } = TextAlignment.Left;
        public TextWrapping TextWrapping { get; set; } = TextWrapping.NoWrap;
    }

    public class Border : FrameworkElement
    {
        public Brush Background { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
    }

    public class ColumnDefinition : DependencyObject
    {
        public GridLength Width { get; set; } = new GridLength(1) { IsStar = true };
    }

    public class RowDefinition : DependencyObject
    {
        public GridLength Height { get; set; } = new GridLength(1) { IsStar = true };
    }

    public enum Orientation { Vertical, Horizontal }

    public static class ToolTipService
    {
        /// <summary>
        /// Stores nothing, so no tooltip is kept or shown, while Silverlight attaches the value and
        /// shows it when the mouse hovers over the element.
        /// </summary>
        public static void SetToolTip(DependencyObject element, object value)
        {
        }
    }
}

namespace System.Windows.Controls.Primitives
{
    /// <summary>
    /// Click comes only from RaiseClick here: the mouse and the Space and Enter keys do not click
    /// this button, as they do a Silverlight button.
    /// </summary>
    public class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;

        internal void RaiseClick()
        {
            Click?.Invoke(this, new RoutedEventArgs());
        }
    }

    /// <summary>
    /// Has no IsChecked state, so a click toggles nothing here, unlike Silverlight's ToggleButton.
    /// </summary>
    public class ToggleButton : ButtonBase
    {
    }
}
