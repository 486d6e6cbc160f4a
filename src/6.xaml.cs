/*
 * Shows the sixth level's background picture, downloaded from the site address held in Common, and
 * hides the control until the picture has opened. Download progress is written to
 * Common.ImageDownloadProgress. Common.IsLoading stays true from construction until
 * mainImage_ImageOpened clears it.
 */
namespace SuperTowerDefense
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Ink;
    using System.Windows.Media.Animation;
    using SuperTowerDefense.Components;

    public partial class Lv6 : UserControl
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

        public Lv6()
        {
            InitializeComponent();

            // The control stays transparent until the image opens, so a half-loaded level is never
            // shown.
            this.Opacity = 0;

            Common.IsLoading = true;
            Common.ImageDownloadProgress = 0;

            
            // The DownloadProgress handler is attached before UriSource is assigned, so progress
            // is reported from the first byte.
            var loadedImage = new System.Windows.Media.Imaging.BitmapImage();
            loadedImage.DownloadProgress +=
                new EventHandler<System.Windows.Media.Imaging.DownloadProgressEventArgs>(
                    delegate(object sender, System.Windows.Media.Imaging.DownloadProgressEventArgs e)
                    {
                        Common.ImageDownloadProgress = e.Progress;
                    }
                );

            loadedImage.UriSource = new Uri(Common.WebsiteURL + "ClientBin/STD2/bkgs/6.jpg");

            // ImageOpened is hooked before Source is set so the event cannot be missed.
            mainImage.ImageOpened +=
                    new EventHandler<RoutedEventArgs>(mainImage_ImageOpened);

            mainImage.Source = loadedImage;
        }

        void mainImage_ImageOpened(object sender, RoutedEventArgs e)
        {
            // Makes the level visible and ends the loading state.
            this.Opacity = 1;
            Common.IsLoading = false;
        }

        /// <summary>
        /// Left empty because this level has no scrolling elements, but it is kept so callers can
        /// tick every level the same way.
        /// </summary>
        public void Update()
        {
          
        }
    }
}
