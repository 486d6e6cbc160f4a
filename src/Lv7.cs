/*
 * Shows one level's backdrop, kept invisible until its background image finishes downloading. It
 * reports download progress and loading state through Common's shared fields, exposes the
 * background, objects and overlay canvases, and does no per-frame work in Update.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using SuperTowerDefense.Components;
using System.Windows.Media.Imaging;

namespace SuperTowerDefense
{
	public partial class Lv7 : UserControl
	{
		public Lv7()
		{
			InitializeComponent();
            this.Opacity = 0;

            Common.IsLoading = true;
            Common.ImageDownloadProgress = 0;

            // The progress handler is attached before UriSource is set, and ImageOpened before the
            // image is assigned, so no early events are missed.
            BitmapImage b = new BitmapImage();
            b.DownloadProgress += new EventHandler<DownloadProgressEventArgs>(b_DownloadProgress);
            b.UriSource = new Uri(Common.WebsiteURL + "ClientBin/STD2/bkgs/7.jpg", UriKind.Absolute);
            mainImage.ImageOpened += new EventHandler<RoutedEventArgs>(mainImage_ImageOpened);
            mainImage.Source = b;
		}

        void b_DownloadProgress(object sender, DownloadProgressEventArgs e)
        {
            Common.ImageDownloadProgress = e.Progress;
        }
        /// <summary>
        /// Runs once the image is decoded: the control becomes visible and the shared loading flag
        /// clears.
        /// </summary>
        void mainImage_ImageOpened(object sender, RoutedEventArgs e)
        {
            this.Opacity = 1;
            Common.IsLoading = false;
        }

        public Canvas BackgroundRoot { get { return this.background; } }
        public Canvas Objects { get { return this.objects; } }
        public Canvas Overlay { get { return this.overlay; } }

        /// <summary>
        /// Intentionally empty, so callers can update every level the same way.
        /// </summary>
        public void Update()
        {
        }
	}
}
