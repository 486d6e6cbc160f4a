/*
 * Hosts a level's background, object and overlay canvases and keeps the control transparent until
 * the background image has opened. While that image downloads, Common.IsLoading and
 * Common.ImageDownloadProgress expose the loading state to the rest of the program. ImageOpened
 * then shows the control and clears the loading flag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SuperTowerDefense.Components;

namespace SuperTowerDefense
{
	public partial class Lv2 : UserControl
	{
		public Canvas BackgroundRoot { get { return background; } }
		public Canvas Objects { get { return objects; } }
		public Canvas Overlay { get { return overlay; } }
		
		private List<WeatherElement> Elements = new List<WeatherElement>();
		
		public Lv2()
		{
			InitializeComponent();
			
			// Stays transparent until mainImage_ImageOpened sets full opacity.
			this.Opacity = 0.0;
			Setup();
			
			Common.IsLoading = true;
			Common.ImageDownloadProgress = 0;
			
			BitmapImage img1 = new BitmapImage();
			// The progress handler is attached before UriSource is set, so progress from the start
			// of the download reaches it.
			img1.DownloadProgress += new EventHandler<DownloadProgressEventArgs>(b_DownloadProgress);
            img1.UriSource = new Uri(Common.WebsiteURL + "ClientBin/STD2/bkgs/2.jpg", UriKind.Absolute);
            mainImage.ImageOpened += new EventHandler<RoutedEventArgs>(mainImage_ImageOpened);
            mainImage.Source = img1;
		}
		
		private void b_DownloadProgress(object sender, DownloadProgressEventArgs e)
		{
			// Copies download progress into Common, where other code can read it.
			Common.ImageDownloadProgress = e.Progress;
		}
		
		private void mainImage_ImageOpened(object sender, RoutedEventArgs e)
		{
			this.Opacity = 1.0;
			Common.IsLoading = false;
		}
		
		private void Setup()
		{
			
		}
		
		private void SetupVent(double x, double y)
		{
			// Creates 5 to 8 images, since Next(4) adds 0 to 3.
			int count = 5 + Common.Random.Next(4);
			double opacityMod = 0.009;
			// Image i gets opacity i*0.009 and a scale of (i plus a random fraction)*0.2, so later
			// images are larger and more opaque; image 0 is fully transparent.
			for (int i = 0; i < count; i++)
			{
				double r = 2;
				Image snow = new Image()
				{
					Source = new BitmapImage(new Uri("../images/dirt_2.png", UriKind.Relative)),
					Stretch = Stretch.None,
					Opacity = i * opacityMod,
					RenderTransform = new ScaleTransform()
					{
						ScaleX = (i + Common.Random.NextDouble()) * 0.2,
						CenterX = 16,
						CenterY = 16
					}
				};
				(snow.RenderTransform as ScaleTransform).ScaleY = (snow.RenderTransform as ScaleTransform).ScaleX;
				// Next(i*2) returns 0 to 2i-1, so each axis offset runs from 1-i to i; at i 0,
				// Next(0) returns 0 and the offset is 0.
				Canvas.SetLeft(snow, x + (i - Common.Random.Next(i * 2)));
				Canvas.SetTop(snow, y + (i - Common.Random.Next(i * 2)));
				snow.CacheMode = new BitmapCache();
				flakes.Children.Add(snow);
				
				// Each image is registered as repeating, with opacity from 1.0 to 0.0 in steps of
				// -0.009 and scale from 0.1 to 2 in steps of 0.009. Movement is off, even though
				// Direction is set.
				WeatherElement we = new WeatherElement()
				{
					Image = snow,
					Direction = new Point(-1 - r, 1 + r),
					Repeat = true,
					UseOpacity = true,
					UseScale = true,
					OpacityStart = 1.0,
					OpacityEnd = 0.0,
					OpacityStep = -opacityMod,
					ScaleStart = 0.1,
					ScaleEnd = 2,
					ScaleStep = opacityMod,
					UseMovement = false
				};
				Elements.Add(we);
			}
		}
		
		public void Update()
		{
		}
	}
}
