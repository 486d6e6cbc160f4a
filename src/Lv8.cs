/*
 * Shows a level backdrop with falling flakes. The constructor first builds 40 flake images with
 * WeatherElement movers, then starts the background download that keeps the control invisible and
 * Common.IsLoading set until the image opens. Each call to Update moves every flake one step;
 * flakes that leave the 670 by 416 area wrap to the other side.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using SuperTowerDefense.Components;
using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace SuperTowerDefense
{
	public partial class Lv8 : UserControl
	{
        List<WeatherElement> Elements = new List<WeatherElement>();
		public Lv8()
		{
			InitializeComponent();
            this.Opacity = 0;
            // Flakes are built before the download starts, so they are in place when the control
            // becomes visible.
            Setup();

            Common.IsLoading = true;
            Common.ImageDownloadProgress = 0;

            BitmapImage b = new BitmapImage();
            b.DownloadProgress += new EventHandler<DownloadProgressEventArgs>(b_DownloadProgress);
            b.UriSource = new Uri(Common.WebsiteURL + "ClientBin/STD2/bkgs/8.jpg", UriKind.Absolute);
            mainImage.ImageOpened += new EventHandler<RoutedEventArgs>(mainImage_ImageOpened);
            mainImage.Source = b;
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

        public Canvas BackgroundRoot { get { return this.background; } }
        public Canvas Objects { get { return this.objects; } }
        public Canvas Overlay { get { return this.overlay; } }

        private void Setup()
        {
            for (int i = 0; i < 40; i++)
            {
                int n = 1;
                // r lies in [6, 7); values below 6.5 select flakes2.png and the rest flakes1.png,
                // so about half use each image.
                double r = Common.Random.NextDouble() + 6;
                if (r < 6.5) { n = 2; }
                Image img = new Image()
                {
                    Source = new BitmapImage(new Uri("../images/backgrounds/flakes" + n + ".png", UriKind.Relative)),
                    Stretch = Stretch.None
                };
                // Random.Next(670) returns 0 to 669, matching the horizontal range WeatherElement
                // wraps within; the vertical range of 0 to 415 likewise matches its 416 limit.
                Canvas.SetLeft(img, (double)Common.Random.Next(670));
                Canvas.SetTop(img, (double)Common.Random.Next(416));
                // BitmapCache has the image rendered to a cached bitmap rather than redrawn from
                // scratch each frame as it moves.
                img.CacheMode = new BitmapCache();
                flakes.Children.Add(img);
                // The direction has equal and opposite components, so each flake drifts down and
                // to the left at 45 degrees; r of 6.3 gives (-7.3, 7.3) pixels per Update. Scaling
                // is left off, so the image needs no ScaleTransform.
                WeatherElement we = new WeatherElement 
                { 
                    Image = img, 
                    Direction = new Point(-1 - r, 1 + r),
                    Repeat = true,
                    UseMovement = true
                };
                Elements.Add(we);
            }
        }

        /// <summary>
        /// Must be called once per frame by the owner; nothing else moves the flakes.
        /// </summary>
        public void Update()
        {
            foreach (WeatherElement we in Elements)
            {
                we.Update();
            }
        }
	}
}
