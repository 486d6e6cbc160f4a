/*
 * Shows the first level's background picture, downloaded from the site address held in Common, and
 * scrolls four river elements sideways. The constructor sets Common.IsLoading and resets
 * Common.ImageDownloadProgress. The image's download progress is copied into
 * Common.ImageDownloadProgress. The control stays invisible until the image opens, and then
 * IsLoading is cleared. Update must be called once per game tick to move the rivers.
 */
namespace SuperTowerDefense
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Ink;
    using System.Windows.Media.Animation;
    using SuperTowerDefense.Components;

    public partial class Lv1 : UserControl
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

        public Lv1()
        {
            Common.IsLoading = true;

            InitializeComponent();

            // Kept fully transparent so nothing shows before the background arrives;
            // mainImage_ImageOpened makes it visible.
            this.Opacity = 0;

            Common.ImageDownloadProgress = 0;

            
            var loadedImage = new System.Windows.Media.Imaging.BitmapImage();
            loadedImage.DownloadProgress +=
                new EventHandler<System.Windows.Media.Imaging.DownloadProgressEventArgs>(
                    delegate(object sender, System.Windows.Media.Imaging.DownloadProgressEventArgs e)
                    {
                        Common.ImageDownloadProgress = e.Progress;
                    }
                );

            // The progress handler is attached before UriSource is set, so progress from the start
            // of the download is reported.
            loadedImage.UriSource = new Uri(Common.WebsiteURL + "ClientBin/STD2/bkgs/1.jpg");

            mainImage.ImageOpened +=
                    new EventHandler<RoutedEventArgs>(mainImage_ImageOpened);

            // ImageOpened is hooked before Source is assigned, so the open event cannot be missed.
            mainImage.Source = loadedImage;
        }

        void mainImage_ImageOpened(object sender, RoutedEventArgs e)
        {
            // Reveals the level and tells the rest of the game that loading has finished.
            this.Opacity = 1;
            Common.IsLoading = false;
        }



        public void Update()
        {
            double r1x = ElementRiver1.X;
            double r2x = ElementRiver2.X;
            double r3x = ElementRiver3.X;
            double r4x = ElementRiver4.X;

            // Rivers 1 and 2 drift left at 0.2 per call and rivers 3 and 4 at 0.4, giving two
            // layers that move at different speeds.
            r1x += -0.2;
            r2x += -0.2;
            r3x += -0.4;
            r4x += -0.4;

            // Once an element reaches -670 it jumps to 670. Starting from 670, that takes about
            // 3350 calls at 0.4 per call, or about 6700 calls at 0.2.
            if (r1x <= -670) r1x = 670;
            if (r2x <= -670) r2x = 670;
            if (r3x <= -670) r3x = 670;
            if (r4x <= -670) r4x = 670;

            ElementRiver1.X = r1x;
            ElementRiver2.X = r2x;
            ElementRiver3.X = r3x;
            ElementRiver4.X = r4x;
        }
    }
}
