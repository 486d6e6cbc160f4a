/*
 * Shows one level tile in a level picker, either as its thumbnail or as a locked placeholder.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace SuperTowerDefense
{
    public partial class LevelSelectItem : UserControl
    {
        public LevelSelectItem()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Unlocked levels show their thumbnail and locked ones show a blank with a question mark.
        /// </summary>
        public void Set(int levelNo, bool isAvailable)
        {
            if (isAvailable)
            {
                image.Visibility = Visibility.Visible;
                blank.Visibility = Visibility.Collapsed;
                question.Visibility = Visibility.Collapsed;

                // The thumbnail path is built from the level number, so level 3 loads
                // ../images/thumb3.jpg.
                image.Source = new BitmapImage(new Uri("../images/thumb"+levelNo+".jpg", UriKind.Relative));
            }
            else
            {
                // This branch only shows the placeholder and does not change the image's
                // Visibility.
                blank.Visibility = Visibility.Visible;
                question.Visibility = Visibility.Visible;
            }
        }
    }
}
