/*
 * Builds a level view whose two steam vents are stacks of images animated by weather elements, and
 * fades the view in once its background image has loaded. The constructor hides the control,
 * creates the vents, raises the shared loading flag and starts an absolute-URI download of the
 * background. Progress is copied into Common.ImageDownloadProgress, and the ImageOpened handler
 * shows the control and clears the flag. Update advances every steam element by one step.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Resources;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using SuperTowerDefense.Components;

namespace SuperTowerDefense
{
    public partial class Lv10 : UserControl
    {
        public Canvas BackgroundRoot { get { return background; } }
        public Canvas Objects { get { return objects; } }
        public Canvas Overlay { get { return overlay; } }

        /// <summary>
        /// One entry per steam image, created by SetupVent; Update walks this list each time it is
        /// called.
        /// </summary>
        List<WeatherElement> Elements = new List<WeatherElement>();

        public Lv10()
        {
            InitializeComponent();

            // The control stays invisible until mainImage_ImageOpened sets Opacity back to 1.
            this.Opacity = 0;

            Setup();

            // Common.IsLoading stays true and the progress value climbs from 0 until the
            // background image opens.
            Common.IsLoading = true;
            Common.ImageDownloadProgress = 0;

            BitmapImage bi = new BitmapImage();
            bi.DownloadProgress += new EventHandler<DownloadProgressEventArgs>(b_DownloadProgress);
            bi.UriSource = new Uri(Common.WebsiteURL + "ClientBin/STD2/bkgs/10.jpg", UriKind.Absolute);
            // The ImageOpened handler is attached before Source is assigned, so the handler is in
            // place when the image opens.
            mainImage.ImageOpened += new EventHandler<RoutedEventArgs>(mainImage_ImageOpened);
            mainImage.Source = bi;
        }

        void b_DownloadProgress(object sender, DownloadProgressEventArgs e)
        {
            Common.ImageDownloadProgress = e.Progress;
        }

        void mainImage_ImageOpened(object sender, RoutedEventArgs e)
        {
            this.Opacity = 1;
            Common.IsLoading = false;
        }

        private void Setup()
        {
            // Two vents at fixed canvas coordinates, each with its own random number of steam
            // images.
            SetupVent(550, 250);
            SetupVent(270, 330);
        }

        private void SetupVent(double x, double y)
        {
            // Steam

            Image flake;
            WeatherElement element;
            ScaleTransform scaleTransform;

            // Shared step for both the starting opacity (i * s) and the per-update opacity and
            // scale steps of every element.
            double s = 0.009;

            // Random.Next(4) returns 0 to 3, so each vent gets 5 to 8 images.
            int size = 5 + Common.Random.Next(4);
            for (int i = 0; i < size; i++)
            {
                double speed = 2;

                // Later images start larger: for i = 0 the scale is 0 to 0.2, for i = 7 it is 1.4
                // to 1.6, and the scale is centred at (16,16).
                scaleTransform = new ScaleTransform
                {
                    ScaleX = (((double)i + Common.Random.NextDouble()) * 0.2),
                    CenterX = 16,
                    CenterY = 16
                };

                scaleTransform.ScaleY = scaleTransform.ScaleX;

                flake = new Image { Source = new BitmapImage(new Uri("../images/dirt_2.png", UriKind.Relative)), Stretch = Stretch.None, Opacity = i * s, RenderTransform = scaleTransform };
                flake.CacheMode = new BitmapCache();

                // Jitter is i minus a random value below 2i, so i = 3 lands between +3 and -2
                // pixels; for i = 0, Next(0) returns 0 and the first image sits exactly on (x, y).
                Canvas.SetLeft(flake, x + (i - Common.Random.Next(i * 2)));
                Canvas.SetTop(flake, y + (i - Common.Random.Next(i * 2)));

                flakes.Children.Add(flake);

                element = new WeatherElement();
                element.Image = flake;
                // A Direction is set, but UseMovement is false below, so the element is animated
                // through opacity and scale only.
                element.Direction = new Point(-1 - speed, 1 + speed);
                element.Repeat = true;
                element.UseOpacity = true;
                element.UseScale = true;
                element.OpacityStart = 1.0;
                element.OpacityEnd = 0.0;
                // Opacity steps down by s while scale steps up by s, between the start and end
                // values set here, and Repeat restarts the cycle.
                element.OpacityStep = -s;
                element.ScaleStart = 0.1;
                element.ScaleEnd = 2.0;
                element.ScaleStep = s;
                element.UseMovement = false;

                Elements.Add(element);
            }
        }

        public void Update()
        {
            foreach (WeatherElement e in Elements)
            {
                e.Update();
            }
        }
    }
}
