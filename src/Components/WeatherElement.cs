/*
 * Animates one Image on a Canvas, one step per Update call. When UseMovement is set, the image
 * moves by Direction. Past a 670 by 416 area with a 32-pixel margin, it either wraps to the
 * opposite edge or is collapsed. When UseScale is set, it grows or shrinks its ScaleTransform and
 * restarts the cycle at the far end, with opacity worked out from the current scale.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace SuperTowerDefense.Components
{
    public class WeatherElement
    {
        public Image Image { get; set; }
        /// <summary>
        /// Pixels moved per Update call on each axis; a zero component never wraps or hides on that
        /// axis.
        /// </summary>
        public Point Direction { get; set; }
        public double ScaleStart { get; set; }
        public double ScaleEnd { get; set; }
        public double ScaleStep { get; set; }
        public double OpacityStart { get; set; }
        public double OpacityEnd { get; set; }
        public double OpacityStep { get; set; }
        public bool UseScale { get; set; }
        public bool UseOpacity { get; set; }
        public bool Repeat { get; set; }
        public bool UseMovement { get; set; }
        public void Update()
        {
            double left, top;
            if (this.UseMovement)
            {
                // Position is read from Canvas attached properties, so the image must be placed
                // with Canvas.SetLeft and Canvas.SetTop.
                left = Canvas.GetLeft(this.Image);
                top = Canvas.GetTop(this.Image);
                left += Direction.X;
                if (Repeat)
                {
                    // Wrap example: with Direction.X of -3 and left reaching -33, the image
                    // reappears at 670; moving right past 670 puts it at -32.
                    if (Direction.X < 0 && left < -32)
                    {
                        left = 670;
                    }
                    else if (Direction.X > 0 && left > 670)
                    {
                        left = -32;
                    }
                }
                else
                {
                    // Collapsing hides the image, but its position keeps advancing on later calls;
                    // the downward limit here is 516 rather than 416.
                    if (Direction.X < 0 && left < -32 || Direction.X > 0 && left > 670)
                    {
                        Image.Visibility = Visibility.Collapsed;
                    }
                }
                top += Direction.Y;
                if (Repeat)
                {
                    if (Direction.Y < 0 && top < -32)
                    {
                        top = 416;
                    }
                    else if (Direction.Y > 0 && top > 416)
                    {
                        top = -32;
                    }
                }
                else
                {
                    if (Direction.Y < 0 && top < -32 || Direction.Y > 0 && top > 416 + 100)
                    {
                        Image.Visibility = Visibility.Collapsed;
                    }
                }
                Canvas.SetLeft(Image, left);
                Canvas.SetTop(Image, top);
            }
            if (UseScale)
            {
                // The image's RenderTransform must already be a ScaleTransform, or this cast
                // throws.
                ScaleTransform st = (ScaleTransform)Image.RenderTransform;
                st.ScaleX += ScaleStep;
                // Shrinking snaps back to ScaleEnd once ScaleStart is reached, and growing
                // restarts at ScaleStart plus a random 0 to 0.2 once ScaleEnd is reached. A
                // ScaleStep of 0 never restarts.
                if (ScaleStep < 0)
                {
                    if (st.ScaleX <= ScaleStart)
                    {
                        st.ScaleX = ScaleEnd;
                    }
                }
                else if (ScaleStep > 0)
                {
                    if (st.ScaleX >= ScaleEnd)
                    {
                        st.ScaleX = ScaleStart + Common.Random.NextDouble() * 0.2;
                    }
                }
                st.ScaleY = st.ScaleX;
                // Opacity falls as scale grows: scale 1 gives 0.5, scale 0.4 gives 0.8, and scale
                // 2 gives 0.
                Image.Opacity = (2 - st.ScaleX) * .5;
            }
        }
    }
}
