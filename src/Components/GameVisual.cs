/*
 * Draws a sprite as a Canvas: an inner canvas holds one Image per animation frame, and an optional
 * shadow Image sits under it as the first child of the outer canvas. Frames lists child indices,
 * one entry per tick, and UpdateFrame walks that list, switching which image is visible. Position,
 * z-order and rotation are cached in fields and written to Canvas attached properties and shared
 * RotateTransforms only when they change. Width and Height come from frame images as they finish
 * loading, so Center and every hit test depend on at least one image having opened. Move asks
 * CanElementMove handlers before it changes position, and Delete raises RemoveElement for the
 * owner.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.Generic;

namespace SuperTowerDefense.Components
{
	public class GameVisual : Canvas
	{
		/// <summary>
		/// Inner canvas that holds the frame images and carries the rotate-then-scale group, so
		/// scaling applies to the frames and never to the shadow.
		/// </summary>
		protected Canvas _main = new Canvas();
		/// <summary>
		/// Created by SetShadowEnabledState and null while the shadow is off.
		/// </summary>
		private Image _shadow;
		
		private double _x;
		private double _y;
		private int _z;
		
		private double _rotation;
		/// <summary>
		/// World-space collision points; the point-range HitTest reads this list, and only
		/// UpdateTransformedPoints refreshes it.
		/// </summary>
		private List<Point> _transformedPoints = new List<Point>();
		
		public string ID { get; set; }
		
		public List<Point> TransformedPoints { get { return _transformedPoints; } }
		
		public ScaleTransform ScaleTransform { get; set; }
		public RotateTransform RotationTransform { get; set; }
		
		public ScaleTransform ShadowScaleTransform { get; set; }
		public RotateTransform ShadowRotationTransform { get; set; }
		
		public PlayState PlayState { get; set; }
		public LoopState LoopState { get; set; }
		public List<int> Frames { get; set; }
		public int CurrentFrame { get; set; }
		
		public string ShadowImage { get; set; }
		
		public int Index { get; set; }
		
		public double ShadowOffset { get; set; }
		public double ShadowOpacity { get; set; }
		
		public Visibility MainCanvasVisibility
		{
			get
			{
				return _main.Visibility;
			}
			set
			{
				_main.Visibility = value;
			}
		}
		
		public Point Center
		{
			get
			{
				// Width and Height keep the framework default until a frame image opens, so Center
				// has no meaningful value before then.
				return new Point(x + Width * 0.5, y + Height * 0.5);
			}
		}
		
		public virtual double x
		{
			get
			{
				return _x;
			}
			set
			{
				// A NaN position is dropped and the last good value is kept, so Canvas.Left never
				// receives NaN.
				if (Double.IsNaN(value))
				{
					return;
				}
				// The attached property is written only when the value actually changes.
				if (_x != value)
				{
					_x = value;
					Canvas.SetLeft(this, value);
				}
			}
		}
		
		public virtual double y
		{
			get
			{
				return _y;
			}
			set
			{
				if (Double.IsNaN(value))
				{
					return;
				}
				if (_y != value)
				{
					_y = value;
					Canvas.SetTop(this, value);
				}
			}
		}
		
		public int z
		{
			get
			{
				return _z;
			}
			set
			{
				if (_z != value)
				{
					_z = value;
					// Z-order among the other children of the parent canvas; UpdateZ also writes
					// ZIndex but leaves _z untouched.
					Canvas.SetZIndex(this, value);
				}
			}
		}
		
		public virtual double Rotation
		{
			get
			{
				return _rotation;
			}
			set
			{
				// The change check and the stored angle both use the value returned by
				// Common.NormalizeAngle, not the raw argument.
				double value2 = Common.NormalizeAngle(value);
				if (_rotation != value2)
				{
					_rotation = value2;
					// Sprite and shadow always turn together; both transforms exist from the
					// constructor until Dispose sets them to null.
					RotationTransform.Angle = _rotation;
					ShadowRotationTransform.Angle = _rotation;
				}
			}
		}
		
		public Point Direction { get; set; }
		public Point Speed { get; set; }
		public double SpeedMod { get; set; }
		public double TurningSpeed { get; set; }
		public Point[] CollisionPoints { get; set; }
		
		public int Wait { get; set; }
		
		public string OriginalImageString { get; set; }
		
		public bool UpdateThisTurn { get; set; }
		public bool SmallUpdateThisTurn { get; set; }
		
		protected int MoveSteps { get; set; }
		
		public double HitTestScaleMod { get; set; }
		
		// Constructor
		
		public GameVisual(string image, int count, int frameDelay)
		{
			// The inner canvas goes in first, so a shadow inserted later at index 0 draws beneath
			// it.
			_main = new Canvas();
			this.Children.Add(_main);
			
			OriginalImageString = image;
			
			CollisionPoints = null;
			MoveSteps = 1;
			
			Frames = new List<int>();
			CurrentFrame = 0;
			PlayState = PlayState.Forward;
			LoopState = LoopState.PlayOnce;
			
			ScaleTransform = new ScaleTransform();
			ShadowRotationTransform = new RotateTransform();
			RotationTransform = new RotateTransform();
			
			ShadowImage = string.Empty;
			
			Wait = 0;
			Index = 0;
			
			ShadowOffset = 0;
			
			SpeedMod = 1;
			
			HitTestScaleMod = 1;
			
			// Runs after Frames and the state defaults exist; it loads image_1.png through
			// image_count.png into the inner canvas.
			ResetVisual(image, count, frameDelay);
			
			// Rotation comes before scale in the group, and the group sits on the inner canvas
			// only; the shadow turns through ShadowRotationTransform and is never scaled.
			TransformGroup g = new TransformGroup();
			g.Children.Add(RotationTransform);
			g.Children.Add(ScaleTransform);
			
			_main.RenderTransform = g;
			// BitmapCache lets rotation and scaling work on a cached bitmap of the frames.
			_main.CacheMode = new BitmapCache();
			
			// A virtual call: a subclass override of Reset runs here, before the subclass
			// constructor body.
			Reset();
		}
		
		// Methods
		
		public virtual void Recycle()
		{
			// Resets to frame index 0 and shows only the first child, matching what ResetVisual
			// leaves; Frames, PlayState, LoopState and Wait are kept.
			CurrentFrame = 0;
			
			ScaleTransform.ScaleX = 1;
			ScaleTransform.ScaleY = 1;
			Rotation = 0;
			
			Visibility = Visibility.Visible;
			
			// Child 0 is the first frame; all other children are collapsed so only one image
			// shows.
			for (int i = 0; i < _main.Children.Count; i++)
			{
				if (i == 0)
				{
					_main.Children[i].Visibility = Visibility.Visible;
				}
				else
				{
					_main.Children[i].Visibility = Visibility.Collapsed;
				}
			}
		}
		
		public void GetHitTestCenters(out Point point1, out Point point2)
		{
			// Returns the midpoints of the two short edges: a 40x10 sprite at (0,0) gives (0,5)
			// and (40,5). A square takes the vertical branch.
			if (Width > Height)
			{
				point1 = new Point(x, y + Height * 0.5);
				point2 = new Point(x + Width, point1.Y);
			}
			else
			{
				point1 = new Point(x + Width * 0.5, y);
				point2 = new Point(point1.X, y + Height);
			}
		}
		
		public bool IsShadowEnabled()
		{
			return (_shadow != null && this.Children.Contains(_shadow));
		}
		
		public void SetShadowEnabledState(bool state, double offset, double opacity)
		{
			// With no ShadowImage the call does nothing, even when asked to disable.
			if (ShadowImage.Length == 0)
			{
				return;
			}
			
			if (state)
			{
				// An existing shadow keeps its first offset and opacity; new arguments take effect
				// only when the image is created.
				if (_shadow == null)
				{
					_shadow = new Image()
					{
						Source = new BitmapImage(new Uri(ShadowImage, UriKind.Relative)),
						Stretch = Stretch.None,
						Opacity = opacity,
						RenderTransformOrigin = new Point(0.5, 0.5)
					};
					
					// The shadow is placed 2 px right of the sprite and offset px below it.
					Canvas.SetLeft(_shadow, 2);
					Canvas.SetTop(_shadow, offset);
					
					_shadow.RenderTransform = ShadowRotationTransform;
					_shadow.CacheMode = new BitmapCache();
					
					// Index 0 of the outer canvas draws the shadow under _main.
					this.Children.Insert(0, _shadow);
				}
			}
			else
			{
				if (_shadow != null)
				{
					this.Children.Remove(_shadow);
					_shadow = null;
				}
			}
		}
		
		public void ResetVisual(string image, int count, int frameDelay)
		{
			// Clearing the children makes the old frame indices meaningless, so Frames and the
			// play state are rebuilt here.
			_main.Children.Clear();
			
			Frames = new List<int>();
			CurrentFrame = 0;
			PlayState = PlayState.Forward;
			LoopState = LoopState.PlayOnce;
			Wait = 0;
			
			// An empty name leaves no images and an empty Frames list, which UpdateFrame treats as
			// nothing to animate.
			if (image.Length == 0)
			{
				return;
			}
			
			// The suffix is 1-based: image "tower" with count 3 loads tower_1.png, tower_2.png and
			// tower_3.png as children 0, 1 and 2.
			for (int i = 1; i <= count; i++)
			{
				Image img1 = AddImage(image + "_" + i.ToString() + ".png", false);
				if (i == 1)
				{
					img1.Visibility = Visibility.Visible;
				}
			}
			
			Add1TimeAnimation(count, frameDelay);
		}
		
		public void Add1TimeAnimation(int count, int frameDelay)
		{
			// Each child index is repeated frameDelay times, so the frame stays up that many
			// ticks: count 2 with frameDelay 3 gives 0,0,0,1,1,1. The method appends to Frames,
			// and frameDelay 0 adds nothing.
			for (int i = 0; i < count; i++)
			{
				for (int j = 0; j < frameDelay; j++)
				{
					Frames.Add(i);
				}
			}
		}
		
		public virtual void Reset()
		{
			// Leaves the sprite at rest, because Move treats a zero Direction as not moving.
			Direction = new Point(0, 0);
			Speed = new Point(0, 0);
			TurningSpeed = 1;
			UpdateThisTurn = true;
		}
		
		public virtual void Update()
		{
			Move();
			UpdateFrame();
		}
		
		public virtual void UpdateFrame()
		{
			// An empty Frames list means there is no animation, and the method returns before
			// indexing the children.
			if (Frames.Count == 0)
			{
				return;
			}
			
			// The child that is visible now is found before stepping, so it can be hidden if the
			// step lands on a different child.
			UIElement currentFrameElement = _main.Children[Frames[CurrentFrame]];
			
			// While Wait is above zero, each tick only counts it down and the frame stays where it
			// is.
			if (Wait == 0)
			{
				switch (PlayState)
				{
					case PlayState.Forward:
						// At the last entry, Forward wraps to 0 under Loop and otherwise stops.
						// Neither switch case matches Stopped, so the last frame stays visible.
						if (CurrentFrame < Frames.Count - 1)
						{
							CurrentFrame++;
						}
						else
						{
							if (LoopState == LoopState.Loop)
							{
								CurrentFrame = 0;
							}
							else
							{
								PlayState = PlayState.Stopped;
							}
						}
						break;
					
					// Mirrors Forward: at entry 0 it wraps to the last entry under Loop and
					// otherwise stops.
					case PlayState.Backward:
						if (CurrentFrame > 0)
						{
							CurrentFrame--;
						}
						else
						{
							if (LoopState == LoopState.Loop)
							{
								CurrentFrame = Frames.Count - 1;
							}
							else
							{
								PlayState = PlayState.Stopped;
							}
						}
						break;
				}
			}
			else
			{
				Wait--;
				if (Wait < 0)
				{
					Wait = 0;
				}
			}
			
			UIElement nextFrameElement = _main.Children[Frames[CurrentFrame]];
			// Neighbouring entries often name the same child when frameDelay is above 1, and then
			// no visibility changes.
			if (currentFrameElement != nextFrameElement)
			{
				currentFrameElement.Visibility = Visibility.Collapsed;
				nextFrameElement.Visibility = Visibility.Visible;
			}
		}
		
		public virtual void Move()
		{
			// The proposed step is Direction times Speed times SpeedMod on each axis: Direction
			// (1,0), Speed (2,2) and SpeedMod 0.5 propose x+1. Handlers may edit NewPosition or
			// set Cancel, and with no handler attached the sprite does not move.
			if (Direction.X != 0 || Direction.Y != 0)
			{
				GameVisualEventArgs evts = new GameVisualEventArgs();
				if (CanElementMove != null)
				{
					evts.NewPosition = new Point(x + Direction.X * (Speed.X * SpeedMod), y + Direction.Y * (Speed.Y * SpeedMod));
					CanElementMove(this, evts);
					if (!evts.Cancel)
					{
						x = evts.NewPosition.X;
						y = evts.NewPosition.Y;
					}
				}
			}
		}
		
		public virtual void Move(int steps)
		{
			// Moves steps unit steps in one go, leaving out SpeedMod and without raising
			// CanElementMove.
			if (Direction.X != 0 || Direction.Y != 0)
			{
				x += Direction.X * (double)steps * Speed.X;
				y += Direction.Y * (double)steps * Speed.Y;
			}
		}
		
		public virtual void MoveReverse()
		{
			// Steps back by one unit step; it ignores SpeedMod, so it exactly undoes Move() only
			// when SpeedMod is 1.
			if (Direction.X != 0 || Direction.Y != 0)
			{
				x += -Direction.X * Speed.X;
				y += -Direction.Y * Speed.Y;
			}
		}
		
		public bool RoughHitTest(GameVisual element)
		{
			// Checks whether this sprite's center lies in a box three times element's size
			// centered on element: element at (10,10) sized 20x20 gives [-10,50) on both axes.
			double cx = x + Width * 0.5, cy = y + Height * 0.5;
			return (element != null && cx >= element.x - element.Width && cx < element.x + element.Width * 2 && cy >= element.y - element.Height && cy < element.y + element.Height * 2);
		}
		
		public bool HitTest(GameVisual element)
		{
			Rect a, b;
			// A scaled-up element gets a box scaled by ScaleX*HitTestScaleMod on both axes. Take
			// 20x20 at (100,100) with ScaleX 2 and modifier 1: the box starts at (75,75) and is
			// 45x45.
			if (element.ScaleTransform.ScaleX > 1)
			{
				double scaleMod = element.ScaleTransform.ScaleX * element.HitTestScaleMod;
				double xDiff = (element.Width * scaleMod) * 0.5;
				double yDiff = (element.Height * scaleMod) * 0.5;
				
				a = new Rect(x, y, Width, Height);
				b = new Rect(element.x - xDiff - 5, element.y - yDiff - 5, element.Width * scaleMod + 5, element.Height * scaleMod + 5);
			}
			else
			{
				// Otherwise the element's box starts 5 px up and left and is 5 px larger, using
				// each axis's own scale.
				a = new Rect(x, y, Width, Height);
				b = new Rect(element.x - 5, element.y - 5, element.Width * element.ScaleTransform.ScaleX  + 5, element.Height * element.ScaleTransform.ScaleY + 5);
			}
			
			// Checks whether any corner of b lies inside a, with the right and bottom edges
			// excluded.
			if ((b.Left >= a.Left && b.Left < a.Right && b.Top >= a.Top && b.Top < a.Bottom) ||
			    (b.Right >= a.Left && b.Right < a.Right && b.Top >= a.Top && b.Top < a.Bottom) ||
			    (b.Left >= a.Left && b.Left < a.Right && b.Bottom >= a.Top && b.Bottom < a.Bottom) ||
			    (b.Right >= a.Left && b.Right < a.Right && b.Bottom >= a.Top && b.Bottom < a.Bottom))
			{
				return true;
			}
				
			// Checks whether any corner of a lies inside b, which covers b fully containing a.
			if ((a.Left >= b.Left && a.Left < b.Right && a.Top >= b.Top && a.Top < b.Bottom) ||
			    (a.Right >= b.Left && a.Right < b.Right && a.Top >= b.Top && a.Top < b.Bottom) ||
			    (a.Left >= b.Left && a.Left < b.Right && a.Bottom >= b.Top && a.Bottom < b.Bottom) ||
			    (a.Right >= b.Left && a.Right < b.Right && a.Bottom >= b.Top && a.Bottom < b.Bottom))
			{
				return true;
			}
			
			// Two boxes that cross, each spanning the other on one axis, have no corner inside
			// the other.
			if ((b.Left >= a.Left && b.Left < a.Right && a.Top >= b.Top && a.Top < b.Bottom) ||
			    (a.Left >= b.Left && a.Left < b.Right && b.Top >= a.Top && b.Top < a.Bottom))
			{
				return true;
			}
			
			return false;
		}
		
		public bool HitTest(Point p)
		{
			// Half-open bounds: a point on the right or bottom edge does not count as a hit.
			return (p.X >= x && p.X < x + Width && p.Y >= y && p.Y < y + Height);
		}
		
		public int HitTest(UIElement element, int startPointIndex, int length)
		{
			// An element with no Canvas.Left or Top gives NaN coordinates, and then no point can
			// fall inside it.
			Point pos = new Point(Canvas.GetLeft(element), Canvas.GetTop(element));
			Size size;
			// A GameVisual uses its declared Width and Height, which its image sets; other
			// elements use their layout size.
			if (element is GameVisual)
			{
				size = new Size((double)element.GetValue(GameVisual.WidthProperty), (double)element.GetValue(GameVisual.HeightProperty));
			}
			else
			{
				size = new Size((double)element.GetValue(GameVisual.ActualWidthProperty), (double)element.GetValue(GameVisual.ActualHeightProperty));
			}
			return HitTest(pos, size, startPointIndex, length);
		}
		
		public int HitTest(Point pos, Size size, int startPointIndex, int length)
		{
			// The loop reads _transformedPoints, which only UpdateTransformedPoints refreshes, so
			// call that after the last move. The list this call returns is not stored, and j
			// indexes the full list.
			GetTransformedCollisionPoints(startPointIndex, length);
			
			// The result is the range-relative position of the last point that hit, -1 when none
			// hit, or 999 when more than one hit.
			int index = -1;
			
			int i = 0;
			int pointHitCount = 0;
			Point p;
			for (int j = startPointIndex; j < startPointIndex + length; j++)
			{
				p = _transformedPoints[j];
				if ((p.X >= pos.X && p.X < pos.X + size.Width) && (p.Y >= pos.Y && p.Y < pos.Y + size.Height))
				{
					index = i;
					pointHitCount++;
				}
				i++;
			}
			
			if (pointHitCount > 1) // if both arms hit, gotta fight
			{
				index = 999;
			}
			
			return index;
		}
		
		public void UpdateTransformedPoints()
		{
			// Needs CollisionPoints to be set; it is null after construction and after Dispose.
			_transformedPoints = GetTransformedCollisionPoints(0, CollisionPoints.Length);
		}
		
		public List<Point> GetTransformedCollisionPoints()
		{
			return GetTransformedCollisionPoints(0, CollisionPoints.Length);
		}
		
		public List<Point> GetTransformedCollisionPoints(int startPointIndex, int length)
		{
			Point p;
			Point center = new Point(Width * 0.5, Height * 0.5);
			List<Point> transformedPoints = new List<Point>();
			for (int i = startPointIndex; i < startPointIndex + length; i++)
			{
				// Each local point goes to Common.RotatePoint with the local center, the rotation
				// in radians and the sprite's position; HitTest treats the results as canvas
				// coordinates.
				p = Common.RotatePoint(CollisionPoints[i], center, MatrixUtility.DegToRad(Rotation), new Point(x, y));
				transformedPoints.Add(p);
			}
			return transformedPoints;
		}
		
		public Point GetDirection(Point offset)
		{
			// Turns a local offset by the current rotation to give a direction in canvas space.
			return Common.RotatePoint(offset, MatrixUtility.DegToRad(Rotation));
		}
		
		public Image AddImage(string image, bool prepend)
		{
		    // RelativeOrAbsolute accepts either a relative image name or a full URI.
		    BitmapImage bitmap = new BitmapImage(new Uri(image, UriKind.RelativeOrAbsolute));
			
			// New images start collapsed; the caller decides which one shows.
			Image img1 = new Image()
			{
				Source = bitmap,
				Stretch = Stretch.None,
				Visibility = Visibility.Collapsed
			};
			img1.ImageFailed += new EventHandler<ExceptionRoutedEventArgs>(img1_ImageFailed);
			// Each image sizes the sprite when it opens and then unhooks both handlers.
			img1.ImageOpened += new EventHandler<RoutedEventArgs>(bitmap_ImageOpened);
			// Prepending shifts every existing child index up by one, so Frames entries then point
			// one image later.
			if (prepend == false)
			{
				_main.Children.Add(img1);
			}
			else
			{
				_main.Children.Insert(0, img1);
			}
			return img1;
		}
		
		// Events
		private void img1_ImageFailed(object sender, ExceptionRoutedEventArgs e)
		{
			
		}
		
		/// <summary>
		/// Raised by Move() with the proposed position, before x and y change.
		/// </summary>
		public event GameVisualEventHandler CanElementMove;
		
		public void Delete()
		{
			// Only raises RemoveElement; detaching and disposing are left to the handler.
			if (RemoveElement != null)
			{
				RemoveElement(this, new GameVisualEventArgs());
			}
		}
		
		public event GameVisualEventHandler RemoveElement;
		
		/// <summary>
		/// Hook for subclasses, called after Width, Height and the scale center are updated from a
		/// loaded image.
		/// </summary>
		protected virtual void OnSizeChanged() {}
		
		public virtual void UpdateZ()
		{
			// Depth-sorts by position so sprites lower on screen draw on top: (10,5) gives 95 and
			// (0,6) gives 102. The fractional part is truncated.
			Canvas.SetZIndex(this, (int)(y * 17 + x));
		}
		
		public virtual void Dispose()
		{
			// Handlers are removed while the images are still reachable through the children,
			// before the children are cleared.
			_main.CacheMode = null;
			if (_shadow != null)
			{
				_shadow.CacheMode = null;
			}
			
			foreach (UIElement element in _main.Children)
			{
				if (element is Image)
				{
					Image img = (Image)element;
					img.ImageFailed -= new EventHandler<ExceptionRoutedEventArgs>(img1_ImageFailed);
					img.ImageOpened -= new EventHandler<RoutedEventArgs>(bitmap_ImageOpened);
				}
			}
			_transformedPoints.Clear();
			_main.Children.Clear();
			
			Frames.Clear();
			CollisionPoints = null;
			
			this.Children.Clear();
			
			(_main.RenderTransform as TransformGroup).Children.Clear();
			
			_main.RenderTransform = null;
			// The instance cannot be reused after this: Rotation, UpdateFrame and Recycle would
			// all dereference null.
			_main = null;
			_shadow = null;
			ScaleTransform = null;
			RotationTransform = null;
			ShadowScaleTransform = null;
			ShadowRotationTransform = null;
		}
		
		public virtual void PrepareForRecycling()
		{
			// Only hides the sprite; Recycle shows it again and resets frame, scale and rotation.
			Visibility = Visibility.Collapsed;
		}
		
		private void bitmap_ImageOpened(object sender, RoutedEventArgs e)
		{
			// An image can finish loading after Dispose, and a null inner canvas marks the sprite
			// as disposed.
			if (_main == null)
			{
				return;
			}
			
			Image img1 = (Image)sender;
			BitmapImage bitmap = (BitmapImage)img1.Source;
			
			// Every frame image calls this, so the sprite ends up the size of the last image to
			// open; frames of equal size give the same result.
			Width = bitmap.PixelWidth;
			Height = bitmap.PixelHeight;
			_main.Width = bitmap.PixelWidth;
			_main.Height = bitmap.PixelHeight;
			
			if (_shadow != null)
			{
				_shadow.Width = bitmap.PixelWidth;
				_shadow.Height = bitmap.PixelHeight;
				_shadow.RenderTransformOrigin = new Point(0.5, 0.5);
			}
			
			// The rotation turns about the middle of the inner canvas, and the scale centers on
			// half the new size.
			_main.RenderTransformOrigin = new Point(0.5, 0.5);
			ScaleTransform.CenterX = Width * 0.5;
			ScaleTransform.CenterY = Height * 0.5;
			
			OnSizeChanged();
			
			// One-shot: once it has sized the sprite, the image no longer reports failure or
			// opening.
			img1.ImageFailed -= new EventHandler<ExceptionRoutedEventArgs>(img1_ImageFailed);
			img1.ImageOpened -= new EventHandler<RoutedEventArgs>(bitmap_ImageOpened);
		}
	}
}
