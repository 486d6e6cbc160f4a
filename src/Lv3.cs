/*
 * Shows one level's backdrop, hidden at opacity 0 until its background image has downloaded from
 * Common.WebsiteURL. While it loads, it reports progress through the shared Common.IsLoading and
 * Common.ImageDownloadProgress values. It exposes the background, objects and overlay canvases for
 * other code to draw into; Setup and Update do no work here.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using SuperTowerDefense.Components;
using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace SuperTowerDefense
{
	public partial class Lv3 : UserControl
	{
        List<WeatherElement> Elements = new List<WeatherElement>();
		public Lv3()
		{
			InitializeComponent();
            this.Opacity = 0;
            Setup();

            Common.IsLoading = true;
            Common.ImageDownloadProgress = 0;

            BitmapImage b = new BitmapImage();
            // Handlers are attached before UriSource and Source are set, so progress and the open
            // event are caught from the start of the download.
            b.DownloadProgress += new EventHandler<DownloadProgressEventArgs>(b_DownloadProgress);
            b.UriSource = new Uri(Common.WebsiteURL + "ClientBin/STD2/bkgs/3.jpg", UriKind.Absolute);
            mainImage.ImageOpened += new EventHandler<RoutedEventArgs>(mainImage_ImageOpened);
            mainImage.Source = b;
		}

        void b_DownloadProgress(object sender, DownloadProgressEventArgs e)
        {
            Common.ImageDownloadProgress = e.Progress;
        }
        /// <summary>
        /// Reveals the level and clears the shared loading flag once the image is opened.
        /// </summary>
        void mainImage_ImageOpened(object sender, RoutedEventArgs e)
        {
            this.Opacity = 1;
            Common.IsLoading = false;
        }

        /// <summary>
        /// Gives outside code access to the named canvases from the markup.
        /// </summary>
        public Canvas BackgroundRoot { get { return this.background; } }
        public Canvas Objects { get { return this.objects; } }
        public Canvas Overlay { get { return this.overlay; } }

        private void Setup()
        {
        }

        public void Update()
        {
        }
	}
}
