/*
 * Shows the background picture for this level and hides the level until the picture has opened,
 * with the game flagged as loading meanwhile. Download progress is copied into shared state while
 * it arrives. The three canvases are exposed so other code can add background items, game objects
 * and overlays to this level.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace SuperTowerDefense
{
    public partial class Lv9 : UserControl
    {
        public Canvas BackgroundRoot
        {
            get { return background; }
        }

        public Canvas Objects
        {
            get { return objects; }
        }

        public Canvas Overlay
        {
            get { return overlay; }
        }

        public Lv9()
        {
            InitializeComponent();
            // Kept transparent until the ImageOpened handler sets full opacity, so the level is
            // never drawn without its background.
            Opacity = 0.0;
            Components.Common.IsLoading = true;
            Components.Common.ImageDownloadProgress = 0;
            
            BitmapImage image = new BitmapImage();
            image.DownloadProgress += new EventHandler<DownloadProgressEventArgs>(b_DownloadProgress);
            image.UriSource = new Uri(Components.Common.WebsiteURL + "ClientBin/STD2/bkgs/9.jpg", UriKind.Absolute);
            mainImage.ImageOpened += new EventHandler<RoutedEventArgs>(mainImage_ImageOpened);
            mainImage.Source = image;
        }

        private void b_DownloadProgress(object sender, DownloadProgressEventArgs e)
        {
            // Overwrites the shared progress value on each report; it was reset to 0 in the
            // constructor.
            Components.Common.ImageDownloadProgress = e.Progress;
        }

        private void mainImage_ImageOpened(object sender, RoutedEventArgs e)
        {
            Opacity = 1.0;
            Components.Common.IsLoading = false;
        }

        /// <summary>
        /// Empty per-tick hook; this level has no state that changes over time.
        /// </summary>
        public void Update()
        {

        }
    }
}
