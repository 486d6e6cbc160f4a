/*
 * Holds shared static state for the game: settings flags, tick and update counters, a single
 * Random, and the base web address worked out from where the application was loaded. It also
 * provides grid and geometry helpers for angles, distances, direction vectors, rotation and
 * segment-versus-rectangle tests. Sound effects are played through a per-file pool of
 * MediaElements, and level unlocks are read and written through StorageHandler. The static
 * constructor reads Application.Current.Host, so the class can be first used only once the
 * application exists. SoundsCanvas must be assigned before the first sound that has no spare
 * player, because new players are added to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Diagnostics;

namespace SuperTowerDefense.Components
{
    public static class Common
    {
        /// <summary>
        /// Lv5 sets this while its background image downloads and clears it when the image opens.
        /// </summary>
        public static bool IsLoading { get; set; }

        #region ################# SOUDNS ##################
        // SOUNDS
        public static Canvas SoundsCanvas { get; set; }

        public static bool IsSfxEnabled { get; set; }

        public static string LocalImageBase { get; set; }

        /// <summary>
        /// Seeded from the current millisecond, so only 1000 distinct sequences are possible.
        /// </summary>
        public static Random Random { get; set; }
        #endregion

        public static int TicksToNextPost { get; set; }

        public static string WebsiteURL { get; set; }
        /// <summary>
        /// Tries three sources in order: the page's own address when it mentions localhost, then a
        /// non-empty "mip" application resource, then a fixed host.
        /// </summary>
        public static string MusicWebsiteURL
        {
            get
            {
                if (WebsiteURL.ToLower().Contains("localhost"))
                    return WebsiteURL;

                if (Application.Current.Resources.Contains("mip")
                    && Application.Current.Resources["mip"].ToString().Length > 0)
                {
                    return Application.Current.Resources["mip"].ToString();
                }

                return "http://www.game-host.example/";
            }
        }

        private static int _nextUnitID = 0;
        public static int NextUnitIndex
        {
            // Post-increments, so the first read returns 0 and the next returns 1; every read uses
            // up a value.
            get { return _nextUnitID++; }
        }

        public static string Username { get; set; }
        public static bool IsMusicEnabled { get; set; }

        // MISC
        public static bool IsFirstPlay { get; set; }
        public static string InstanceID { get; set; }
        public static int Ticks { get; set; }
        public static int UpdateNibble { get; set; }
        public static int SmallUpdateNibble { get; set; }
        public static int ImageDownloadProgress { get; set; }

        public static int StaticUnitsUpdated { get; set; }
        public static int MovingUnitsUpdated { get; set; }
        public static int BulletsUpdated { get; set; }

        static Common()
        {
            LocalImageBase = "/SuperTowerDefense;component/images/";
            Random = new Random(DateTime.Now.Millisecond);
            TicksToNextPost = 5;

            IsFirstPlay = true;

            IsLoading = false;

            Username = string.Empty;

            Ticks = 0;
            UpdateNibble = 0;
            SmallUpdateNibble = 0;
            IsSfxEnabled = true;
            IsMusicEnabled = true;

            // Keeps every slash-separated part of the host address before the first segment named
            // ClientBin, ignoring case. For parts "a", "b", "ClientBin", "x.xap" this yields
            // "a/b/". If no ClientBin part exists, the whole address is kept.
            string[] urlPart = Application.Current.Host.Source.AbsoluteUri.Split('/');
            string url = string.Empty;

            for (int i = 0; i < urlPart.Length; i++)
            {
                if (urlPart[i].ToLower() == "clientbin")
                    break;

                url += urlPart[i] + "/";
            }

            // Trimming and then adding one slash guarantees exactly one trailing slash, so callers
            // can append paths directly.
            WebsiteURL = url.TrimEnd('/') + "/";
        }


        #region ############ GENERIC UTILITIES ################

        /// <summary>
        /// Calculates the delta between origin's current azimuth and
        /// a target angle, taking into account wrapping mathematics.
        /// </summary>
        public static double CalculateDifferenceBetweenAngles(double firstAngle, double secondAngle)
        {
            // The result is folded into [-180, 180]. For firstAngle 350 and secondAngle 10, the
            // raw -340 becomes 20, the short way round.
            double difference = secondAngle - firstAngle;
            while (difference < -180) difference += 360;
            while (difference > 180) difference -= 360;
            return difference;
        }

        public static void Debug(object o)
        {
        }

        public static void Trace(object o)
        {
        }

        /// <summary>
        /// Octile-style grid cost with straight steps weighted 10 and diagonal 14, kept in integers
        /// for path scoring: the shorter axis is charged 14 and the rest of the longer axis 10, so
        /// (3,1) scores 34.
        /// </summary>
        public static int GetDistanceValue(int x1, int y1, int x2, int y2)
        {
            int xDistance = x2 - x1;
            int yDistance = y2 - y1;

            if (xDistance < 0)
                xDistance = -xDistance;

            if (yDistance < 0)
                yDistance = -yDistance;

            if (xDistance >= yDistance)
                return ((xDistance - yDistance) * 10) + (yDistance * 14);
            else
                return ((yDistance - xDistance) * 10) + (xDistance * 14);
        }

        /// <summary>
        /// Checks if a segment (a,b) intersect a rectangle (m,n)
        /// </summary>
        public static bool SegmentIntersectRectangle(Point a, Point b, GameVisual visual)
        {
            // The visual's x and y are the rectangle's minimum corner, and Width and Height extend
            // it to the maximum corner.
            return SegmentIntersectRectangle(visual.x, visual.y, visual.x + visual.Width, visual.y + visual.Height, a.X, a.Y, b.X, b.Y);
        }

        /// <summary>
        /// Checks if a segment (a,b) intersect a rectangle 
        /// </summary>
        public static bool SegmentIntersectRectangle(double a_rectangleMinX,
                                  double a_rectangleMinY,
                                  double a_rectangleMaxX,
                                  double a_rectangleMaxY,
                                  double a_p1x,
                                  double a_p1y,
                                  double a_p2x,
                                  double a_p2y)
        {
            // Find min and max X for the segment
            double minX = a_p1x;
            double maxX = a_p2x;

            // The segment's x-range is clipped to the rectangle's first; an empty overlap means no
            // hit.
            if (a_p1x > a_p2x)
            {
                minX = a_p2x;
                maxX = a_p1x;
            }

            // Find the intersection of the segment's and rectangle's x-projections

            if (maxX > a_rectangleMaxX)
            {
                maxX = a_rectangleMaxX;
            }

            if (minX < a_rectangleMinX)
            {
                minX = a_rectangleMinX;
            }

            if (minX > maxX) // If their projections do not intersect return false
            {
                return false;
            }

            // Find corresponding min and max Y for min and max X we found before

            double minY = a_p1y;
            double maxY = a_p2y;

            // The y-values are taken on the segment's line at the clipped x-bounds, so only the
            // part of the segment over the rectangle's width is tested. For example, the segment
            // from (0,0) to (10,10) against x 4..6 gives y 4..6.
            double dx = a_p2x - a_p1x;

            // A nearly vertical segment has no usable slope, so its endpoint y-values serve as the
            // y-range.
            if (Math.Abs(dx) > 0.0000001)
            {
                double a = (a_p2y - a_p1y) / dx;
                double b = a_p1y - a * a_p1x;
                minY = a * minX + b;
                maxY = a * maxX + b;
            }

            // A falling line yields minY above maxY, so the two are swapped before clipping.
            if (minY > maxY)
            {
                double tmp = maxY;
                maxY = minY;
                minY = tmp;
            }

            // Find the intersection of the segment's and rectangle's y-projections

            if (maxY > a_rectangleMaxY)
            {
                maxY = a_rectangleMaxY;
            }

            if (minY < a_rectangleMinY)
            {
                minY = a_rectangleMinY;
            }

            if (minY > maxY) // If Y-projections do not intersect return false
            {
                return false;
            }

            // Edges that merely touch count as intersecting, since only a strict min > max
            // rejects.
            return true;
        }


        #endregion ############ GENERIC UTILITIES ################

        public static void Post()
        {
            TicksToNextPost = 0;
        }

        #region ############ MATH UTILITIES ###############

        // Takes the given angle and makes sure that it is between 0 and 360 degrees.
        public static double NormalizeAngle(double angle)
        {
            double toReturn = angle;
            // Only one full turn is added or removed, so inputs in (-360, 720) map into [0, 360).
            // For example, -30 gives 330 and 370 gives 10.
            if (toReturn < 0)
            {
                toReturn = 360 + toReturn;
            }
            else if (toReturn >= 360)
            {
                toReturn -= 360;
            }

            // NaN fails both comparisons above and reaches this check, where it becomes 0.
            if (double.IsNaN(toReturn))
                return 0;

            return toReturn;
        }

        public static double CalculateAngle(Point p1, Point p2)
        {
            double[] t = new double[2];
            double angleRad = 0;

            // t[0] is the change in y and t[1] the change in x, both from p1 to p2.
            t[0] = (p2.Y - p1.Y);
            t[1] = (p2.X - p1.X);

            // correct t for fixing the NaN of B ( atan(0/x) = NaN ).
            if (t[0] == 0)
                t[0] = 0.00000001;

            // With a zero x change the ratio becomes very large instead of infinite, so Atan
            // returns nearly a quarter turn.
            if (t[1] == 0)
                t[1] = 0.00000001;

            // Atan alone covers only half a turn, so PI is added when the target lies to the left
            // (negative x change) to reach the other half.
            angleRad = Math.Atan(t[0] / t[1]) + MatrixUtility.HalfPI;

            if (t[1] < 0)
            {
                angleRad += MatrixUtility.PI;
            }

            return MatrixUtility.RadToDeg(angleRad);
        }

        public static Point GetDirectionBetweenPoints(Point p1, Point p2)
        {
            double xDirection = p2.X - p1.X;
            double yDirection = p2.Y - p1.Y;

            // Normalize Direction
            double length = Math.Sqrt(Math.Pow(xDirection, 2) + Math.Pow(yDirection, 2));

            xDirection /= length;
            yDirection /= length;
            return new Point(xDirection, yDirection);
        }

        public static double GetDistanceBetweenPoints(Point p1, Point p2)
        {
            double xDirection = p2.X - p1.X;
            double yDirection = p2.Y - p1.Y;

            double length = Math.Sqrt(Math.Pow(xDirection, 2) + Math.Pow(yDirection, 2));

            return length;
        }


        public static double GetDistanceBetweenPoints(double x1, double y1, double x2, double y2)
        {
            double xDirection = x2 - x1;
            double yDirection = y2 - y1;

            double length = Math.Sqrt(Math.Pow(xDirection, 2) + Math.Pow(yDirection, 2));

            return length;
        }

        #endregion ############ MATH UTILITIES ###############



        #region ############# STATIC MATH UTILITIES ###############

        /// <summary>
        /// Rotates a point around 0,0 a given theta amount
        /// </summary>
        public static Point RotatePoint(Point p, double theta)
        {
            // Rotates by theta radians using the standard rotation matrix; in a y-up frame (1,0)
            // with theta π/2 gives about (0,1).
            double nx = Math.Cos(theta) * p.X - Math.Sin(theta) * p.Y;
            double ny = Math.Sin(theta) * p.X + Math.Cos(theta) * p.Y;

            return new Point(nx, ny);
        }

        /// <summary>
        /// Returns the rotated point around the origin with offset root
        /// </summary>
        public static Point RotatePoint(Point p, Point origin, double theta, Point root)
        {
            // Rotates about origin and then shifts the result by root, so root is an extra
            // translation rather than a second pivot.
            double nx = (Math.Cos(theta) * (p.X - origin.X)) - (Math.Sin(theta) * (p.Y - origin.Y)) + origin.X;
            double ny = (Math.Sin(theta) * (p.X - origin.X)) + (Math.Cos(theta) * (p.Y - origin.Y)) + origin.Y;

            return new Point(root.X + nx, root.Y + ny);
        }

        #endregion ############# STATIC MATH UTILITIES ###############

        #region ############## STATIC UTILITIES ###############

        #region ################## SOUNDS ###################

        public static void PlayMusic(MediaElement music)
        {
            // With music disabled the element is stopped instead, so calling this also halts any
            // current playback.
            if (IsMusicEnabled)
            {
                // Move the start of the media back to the beginning.
                music.Position = new TimeSpan(0);

                // Play the media.
                music.Play();
            }
            else
                StopMusic(music);
        }

        public static void StopMusic(MediaElement music)
        {
            music.Stop();
        }

        public static void PlayUnitSelectSound()
        {
            PlaySound("click1.mp3");
        }

        public static void PlayClickSound()
        {
            PlaySound("click3.mp3");
        }

        /// <summary>
        /// Idle players keyed by sound file name. A player joins its list when its media ends and
        /// is taken back for the next request of the same file, so overlapping plays of one sound
        /// each get their own player.
        /// </summary>
        private static Dictionary<string, List<MediaElement>> _soundSpares = new Dictionary<string, List<MediaElement>>();
        public static MediaElement PlaySound(string source)
        {
            // A null name returns null without touching the pool; disabled effects also return
            // null.
            if (source == null)
                return null;

            if (IsSfxEnabled)
            {
                if (!_soundSpares.ContainsKey(source))
                    _soundSpares.Add(source, new List<MediaElement>());

                MediaElement mediaElement;

                if (_soundSpares[source].Count > 0)
                {
                    // Takes the oldest spare, rewinds it and plays it again rather than creating a
                    // new player.
                    mediaElement = _soundSpares[source][0];
                    _soundSpares[source].RemoveAt(0);
                    mediaElement.Position = new TimeSpan(0);
                    mediaElement.Play();
                }
                else
                {
                    // AutoPlay starts the sound once it loads, and Tag carries the file name so
                    // sound_MediaEnded can return the player to the right list.
                    mediaElement = new MediaElement()
                    {
                        AutoPlay = true,
                        Source = new Uri("sounds/" + source, UriKind.Relative),
                        Tag = source,
                    };

                    mediaElement.MediaEnded += new RoutedEventHandler(sound_MediaEnded);
                    // SoundsCanvas has to be set before this point, or this call fails on null.
                    SoundsCanvas.Children.Add(mediaElement);
                }

                return mediaElement;
            }
            return null;
        }

        public static void sound_MediaEnded(object sender, RoutedEventArgs e)
        {
            MediaElement mediaElement = (MediaElement)sender;
            // The Tag set at creation is the pool key. Its list already exists because PlaySound
            // created it before making the player.
            string soundKey = mediaElement.Tag.ToString();
            _soundSpares[soundKey].Add(mediaElement);
        }
        #endregion ################## SOUNDS ###################

        #endregion ############## STATIC UTILITIES ###############


        #region ############# STORYLINE HELPERS ##################

        public static bool IsLevelAvailable(int level)
        {
            // First 5 are available
            if (level <= 5)
                return true;

            // Any stored value counts as unlocked, since only null is checked.
            if(StorageHandler.Get("Map" + level.ToString() + "Available") != null)
                return true;

            return false;
        }

        public static void MakeLevelAvailable(int level)
        {
            // Skips the write when the level is already open, which also covers levels 1 to 5,
            // which never need storing.
            if (!IsLevelAvailable(level))
            {
                StorageHandler.Set("Map" + level.ToString() + "Available", true);
            }
        }

        public static string GetLevelName(int levelNo)
        {
            string lvlName = "Locked";

            // Levels 1 to 5 always show their names and 6 to 10 only once unlocked; any other
            // number stays "Locked".
            switch (levelNo)
            {
                case 1:
                    lvlName = "Three Bridges";
                    break;
                case 2:
                    lvlName = "Rocky";
                    break;
                case 3:
                    lvlName = "Dunes";
                    break;
                case 4:
                    lvlName = "Stone Cloud";
                    break;
                case 5:
                    lvlName = "Lunar Exploration";
                    break;
                case 6:
                    if (Common.IsLevelAvailable(levelNo))
                        lvlName = "Cornered";
                    break;
                case 7:
                    if (Common.IsLevelAvailable(levelNo))
                        lvlName = "Wasteland";
                    break;
                case 8:
                    if (Common.IsLevelAvailable(levelNo))
                        lvlName = "Crystal Maze";
                    break;
                case 9:
                    if (Common.IsLevelAvailable(levelNo))
                        lvlName = "The Pass";
                    break;
                case 10:
                    if (Common.IsLevelAvailable(levelNo))
                        lvlName = "Mt Doom";
                    break;
            }

            return lvlName;
        }

        #endregion ############# STORYLINE HELPERS ##################
    }
}
