/*
 * Draws a small bar as a Grid holding a Canvas with a filled Rectangle, under a semi-transparent
 * grey 1-pixel border. Setting Value re-clips the canvas so that only the Value / MaxValue share
 * of the width shows. SetSize resizes the inner parts 2 pixels smaller than the outer bar to leave
 * room for the border.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
namespace SuperTowerDefense.Components
{
    public class HealthBar : Grid
    {
        Canvas _health;
        Border _overlay;
        Rectangle _fill;
        double _value;
        public double Value
        {
            get { return _value; }
            set
            {
                // Negative values are clamped to 0, but there is no upper clamp at MaxValue.
                _value = value;
                if (_value < 0)
                {
                    _value = 0;
                }
                Update();
            }
        }
        /// <summary>
        /// Used as the divisor in Update; the constructor sets it to 1 before assigning Value, so
        /// the first Update divides by 1.
        /// </summary>
        public double MaxValue { get; set; }
        Rect _rect = default(Rect);
        public HealthBar()
        {
            _health = new Canvas
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 22,
                Height = 4,
                Margin = new Thickness(1)
            };
            _fill = new Rectangle
                {
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Width = 22,
                    Height = 4
                };
            _health.Children.Add(_fill);
            _overlay = new Border
            {
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromArgb(128, 192, 192, 192))
            };
            this.Children.Add(_health);
            this.Children.Add(_overlay);
            this.Width = 24;
            this.Height = 6;
            this.MaxValue = 1;
            this.Value = 0;
        }
        /// <summary>
        /// Clears and drops the inner parts; SetSize and SetBarBrush use _fill, so they must not be
        /// called after this.
        /// </summary>
        public void Dispose()
        {
            _health.Children.Clear();
            _overlay = null;
            _fill = null;
        }
        public void SetSize(Size size)
        {
            this.Width = size.Width;
            this.Height = size.Height;
            // Inner parts are 2 pixels smaller so the 1-pixel border shows on each side.
            _fill.Width = this.Width - 2;
            _fill.Height = this.Height - 2;
            _health.Width = this.Width - 2;
            _health.Height = this.Height - 2;
            Update();
        }
        public void SetBarBrush(Brush brush)
        {
            _fill.Fill = brush;
        }
        public void Update()
        {
            // The clip width uses the full bar Width, and the height stays 4 whatever SetSize
            // chose. For example, Width 24, Value 0.5 and MaxValue 1 give a 12-pixel-wide visible
            // fill.
            _rect = new Rect(0, 0, this.Width * _value / MaxValue, 4);
            _health.Clip = new RectangleGeometry { Rect = _rect };
        }
    }
}
