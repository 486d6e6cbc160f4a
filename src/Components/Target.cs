using System;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace SuperTowerDefense.Components
{
    public class Target : Grid
    {
        public Target()
            : base()
        {
            Width = 40;
            Height = 40;
        }

        public void Dispose()
        {
            Children.Clear();
        }

        public void SetImage(string url)
        {
            BitmapImage image = new BitmapImage(new Uri(url, UriKind.Relative));

            Image img = new Image()
            {
                Source = image,
                Stretch = Stretch.None
            };

            Children.Clear();
            Children.Add(img);
        }
    }
}
