/*
 * Builds the fifth level's backdrop: a background picture fetched from the site, with smoke puffs
 * rising from four vents drawn above it. The constructor hides the control, marks the game as
 * loading and starts the download. Download progress is copied into Common.ImageDownloadProgress,
 * and the control becomes visible, with IsLoading cleared, only once the image has opened. Setup
 * adds several puff images per vent to the flakes canvas and a matching WeatherElement to
 * Elements. Update must then be called each frame to advance every element.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using SuperTowerDefense.Components;

namespace SuperTowerDefense
{
    public partial class Lv5 : UserControl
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

        List<WeatherElement> Elements = new List<WeatherElement>();

        public Lv5()
        {
            InitializeComponent();
            // Kept invisible until mainImage_ImageOpened, so the level does not show over a blank
            // background.
            this.Opacity = 0;

            // Init
            Setup();

            Common.IsLoading = true;
            Common.ImageDownloadProgress = 0;

            BitmapImage b = new BitmapImage();
            b.DownloadProgress += new EventHandler<DownloadProgressEventArgs>(b_DownloadProgress);
            // WebsiteURL always ends in exactly one slash (see Common's static constructor), so
            // the relative path is appended directly.
            b.UriSource = new Uri(Common.WebsiteURL + "ClientBin/STD2/bkgs/5.jpg", UriKind.Absolute);
            mainImage.ImageOpened += new EventHandler<RoutedEventArgs>(mainImage_ImageOpened);
            mainImage.Source = b;

        }

        private void b_DownloadProgress(object sender, DownloadProgressEventArgs e)
        {
            // Progress is the download percentage, so the shared value runs from 0 to 100.
            Common.ImageDownloadProgress = e.Progress;
        }

        void mainImage_ImageOpened(object sender, RoutedEventArgs e)
        {
            this.Opacity = 1;
            Common.IsLoading = false;
        }

        private void Setup()
        {
            // Ventalations
            SetupVent(90, 120);
            SetupVent(260, 94);
            SetupVent(20, 298);
            SetupVent(614, 298);
        }

        private void SetupVent(double x, double y)
        {
            #region ### HEAT AND SMOKE TRAIL ###
            WeatherElement element;
            Image image;
            double opacityOffset = 0.009;
            ScaleTransform scaleTrans;

            // Next(4) returns 0 to 3, so each vent gets 5 to 8 puffs.
            int random = 5 + Common.Random.Next(4);

            double dir;
            for (int i = 0; i < random; i++)
            {
                dir = 2;
                // Puff i starts at scale (i + r) * 0.4, with r in [0, 1), so later puffs are
                // larger; for example, i = 3 gives 1.2 to 1.6. Scaling is about the point 16,16.
                scaleTrans = new ScaleTransform()
                            {
                                ScaleX = (i +(Common.Random.NextDouble())) * 0.4,
                                CenterX = 16,
                                CenterY = 16,
                            };
                scaleTrans.ScaleY = scaleTrans.ScaleX;


                image = new Image()
                {
                    Source = new BitmapImage(new Uri("../images/dirt_3.png", UriKind.Relative)),
                    Stretch = Stretch.None,
                    Opacity = i * opacityOffset,
                    RenderTransform = scaleTrans,
                };
                // Next(i * 2) is 0 when i is 0, so the first puff sits exactly on the vent. For i
                // = 3 it returns 0 to 5, giving an offset between 3 and -2.
                Canvas.SetLeft(image, x + (i - (Common.Random.Next(i * 2))));
                Canvas.SetTop(image, y + (i - (Common.Random.Next(i * 2))));
                image.CacheMode = new BitmapCache();
                flakes.Children.Add(image);

                // Each puff fades from opacity 1 to 0 while growing from scale 0.1 to 2, both by
                // 0.009 per step, with Repeat set. Position is not animated because UseMovement is
                // false.
                element = new WeatherElement()
                {
                    Image = image,
                    Direction = new Point(-1 - dir, 1 + dir),
                    Repeat = true,

                    UseOpacity = true,
                    UseScale = true,

                    OpacityStart = 1,
                    OpacityEnd = 0,
                    OpacityStep = -opacityOffset,

                    ScaleStart = 0.1,
                    ScaleEnd = 2,
                    ScaleStep = opacityOffset,

                    UseMovement = false,
                };
                Elements.Add(element);
            }
            #endregion  ### HEAT AND SMOKE TRAIL ###
        }

        public void Update()
        {
            foreach (WeatherElement element in Elements)
            {
                element.Update();
            }
        }
    }
}
