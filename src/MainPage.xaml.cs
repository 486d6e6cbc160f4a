/*
 * Runs a tower-defence game page with two modes: a front screen with a falling-rock logo
 * animation, a map carousel and a highscore table, and an in-game board where the player places,
 * upgrades, repairs and sells units on a 32-pixel grid. A 25 ms Storyboard that OnTick restarts
 * serves as the game loop. Each tick either advances the loaded Level, the wave strip and help
 * tips, or animates the front screen, and it always steps the music fades. UpdateItemPlaceIcons
 * refreshes the placement fields _toPlace, _toBuild, _canPlace and _unitUnderCursor on every mouse
 * move, and the click handler consumes them.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using Liquid;
using SuperTowerDefense.Components;
using Liquid.Components;
using System.Windows.Media.Effects;

namespace SuperTowerDefense
{
    public partial class MainPage : UserControl
    {
        /// <summary>
        /// The running level, or null on the front screen. OnTick, the mouse handlers and most
        /// buttons branch on it. OnGameStart assigns it and Cleanup is the only place that sets it
        /// back to null.
        /// </summary>
        private Level _level;
        /// <summary>
        /// Blur that _level_GameOver puts on the level view while the game-over panel is shown.
        /// </summary>
        private BlurEffect _levelBlur;

        /// <summary>
        /// Filled by EndGetHighscores from each service reply and drawn by DrawHighscoreTable. It
        /// is cleared before every parse, so it holds only the entries of the last reply.
        /// </summary>
        private List<Highscore> _highscores = new List<Highscore>();

        /// <summary>
        /// Level 1 to 10 that OnGameStart builds. It is set to _selectedMap + 1 just before a game
        /// starts.
        /// </summary>
        private int _currentLevelNumber = 0;
        private HumanPlayer _currentPlayer;
        private bool _shownNotLoggedInDialog = false;

        /// <summary>
        /// Tick counters for the fades in UpdateMusic. Each tick moves the volume by 0.01, so a
        /// count of 100 can move it by a full 1.0.
        /// </summary>
        private int _fadeoutTimer;
        private int _gameMusicFadeinTimer;
        private int _frontMusicFadeoutTimer;
        private MusicState _gameMusicState;
        private MusicState _frontMusicState = MusicState.Playing;
        /// <summary>
        /// Volume read from ElementGameMusic before any fade runs. Fade-ins stop at it, and the
        /// front music is reset to it when play returns to the front screen.
        /// </summary>
        private double _defaultVolume;

        private Highscores highscoresTable;

        /// <summary>
        /// Build-panel tile that is currently armed for placement, or null when nothing is being
        /// placed.
        /// </summary>
        private SelectorItem _selected;
        /// <summary>
        /// Ghost unit that follows the cursor while placing. It lives in GameRoot only; a click
        /// builds a separate unit through CreateUnit and adds that one to the level.
        /// </summary>
        private GameUnit _toPlace;
        /// <summary>
        /// 32-pixel square snapped to the grid cell under the cursor, coloured green or red by
        /// SetPlaceMarkerColor.
        /// </summary>
        private Rectangle _toPlaceMarker;
        private BuildItem _toBuild;
        /// <summary>
        /// Result of the last placement check in UpdateItemPlaceIcons. The click handler places
        /// only while it is true, and GameRoot_MouseLeave clears it.
        /// </summary>
        private bool _canPlace;

        /// <summary>
        /// Placed unit whose details panel is open. _unitUnderCursor is the static unit last found
        /// under the mouse, which the next click selects.
        /// </summary>
        private GameUnit _selectedUnit;
        private GameUnit _unitUnderCursor;

        /// <summary>
        /// Falling rocks of the front screen. OnTick moves them only while no level exists.
        /// </summary>
        private List<WeatherElement> _rockElements = new List<WeatherElement>();
        /// <summary>
        /// Set to 200 after a play is reported and decremented each tick, so RecordGamePlay sends
        /// at most one report per 200 ticks.
        /// </summary>
        private int _ticksSinceLastRecordGameStart;

        /// <summary>
        /// Game-loop timer: an empty Storyboard whose Completed event runs OnTick, which begins it
        /// again.
        /// </summary>
        private Storyboard _timer;

        /// <summary>
        /// Per-tick opacity change of the help bubble: +0.05 while fading in, -0.05 while fading
        /// out, 0 while it holds.
        /// </summary>
        private double _bubbleFadeDirection;
        /// <summary>
        /// Index of the shown help tip. Only 0 to 2 are tips; any larger value hides the bubble.
        /// </summary>
        private int _bubbleIndex;
        private int _ticksTillBubbleFadeout;
        private bool _helpShown = false;

        /// <summary>
        /// Carousel position, 0 to 9, standing for levels 1 to 10.
        /// </summary>
        private int _selectedMap = 0;
        /// <summary>
        /// Carousel offset in pixels. _mapMoveDirection is -1, 0 or 1 per tick, and _mapMoveStopX
        /// is the offset where the current slide ends.
        /// </summary>
        private double _mapMoveX;
        private double _mapMoveDirection;
        private double _mapMoveStopX;

        public MainPage()
        {
            InitializeComponent();

            // The table is requested as soon as the page exists; the reply arrives later through
            // EndGetHighscores.
            LoadHighscores();

            // create the ui element that represents where the player will be placing a unit
            _toPlaceMarker = new Rectangle() { StrokeThickness = 1.0, Visibility = Visibility.Collapsed, Width = 32, Height = 32, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, CacheMode = new BitmapCache() };

            // A 25 ms duration aims the loop at about 40 ticks a second. The real rate depends on
            // when Completed fires, because the next run only starts inside OnTick.
            _timer = new Storyboard();
            _timer.Duration = TimeSpan.FromMilliseconds(25);
            _timer.Completed += new EventHandler(OnTick);
            _timer.Begin();

            // call the fade in for the logo
            BeginFadeLogoIn();

            // A non-empty "un" application resource becomes the username. Otherwise
            // Common.Username keeps its value, and the checks below and elsewhere treat an empty
            // name as a guest.
            if (Application.Current.Resources.Contains("un") && Application.Current.Resources["un"].ToString().Length > 0) Common.Username = Application.Current.Resources["un"].ToString();

            // Kept on Common so code outside this page can reach the sounds canvas.
            Common.SoundsCanvas = ElementSounds;

            if (Common.Username.Length > 0) userLogin.Text = Common.Username;
            else userLogin.Text = "Guest";

            // Mouse input on the board drives placement, selection and the ghost preview.
            GameRoot.MouseLeave+= new MouseEventHandler(GameRoot_MouseLeave);
            GameRoot.MouseMove+= new MouseEventHandler(GameRoot_MouseMove);
            GameRoot.MouseLeftButtonDown += new MouseButtonEventHandler(GameRoot_MouseLeftButtonDown);

            FadeLogoIn.Completed += new EventHandler(FadeLogoIn_Completed);
            FadeGameIn.Completed += new EventHandler(FadeGameIn_Completed);

            // Each dialog gets its own TextBlock because a Silverlight element can have only one
            // parent.
            startGameDialog.OkButtonContent = CreateDialogButtonContent("OK");
            helpDialog.OkButtonContent = CreateDialogButtonContent("OK");
            FinishPopup.OkButtonContent = CreateDialogButtonContent("OK");
            BonusPopup.OkButtonContent = CreateDialogButtonContent("OK");
            
            ElementGameMusic.Source = new Uri(Common.MusicWebsiteURL + "music/GT25-TheRattler-Hollis.mp3", UriKind.Absolute);
            // Both music elements share this MediaEnded handler, which hands whichever element
            // ended back to Common.PlayMusic.
            ElementGameMusic.MediaEnded += new RoutedEventHandler(ElementGameMusic_MediaEnded);
            ElementFrontMusic.Source = new Uri(Common.MusicWebsiteURL + "music/OS02-Funkabotit-Marlow.mp3", UriKind.Absolute);
            ElementFrontMusic.MediaEnded += new RoutedEventHandler(ElementGameMusic_MediaEnded);
            // The front track is started from MediaOpened rather than here, once its source has
            // loaded.
            ElementFrontMusic.MediaOpened += new RoutedEventHandler(ElementFrontMusic_MediaOpened);

            // The first run is the one where the stored flag is still absent. The flag is written
            // straight away, so every later run finds a value and is not treated as a first play.
            Common.IsFirstPlay = StorageHandler.Get(StorageHandler.FirstPlay) == null;
            StorageHandler.Set(StorageHandler.FirstPlay, false);

            // A new GUID is stored only when none exists, so the same instance id is reused on
            // later runs. RecordGamePlay sends it.
            if (StorageHandler.Get(StorageHandler.InstanceIDName) == null) StorageHandler.Set(StorageHandler.InstanceIDName, Guid.NewGuid().ToString());
            if (StorageHandler.Get(StorageHandler.InstanceIDName) != null) Common.InstanceID = StorageHandler.Get(StorageHandler.InstanceIDName).ToString();

            // Captured here before any fade has changed the volume.
            _defaultVolume = ElementGameMusic.Volume;

            UpdateLevelSelectAvailability();

            version.Text = "Version " + GetVersion();
        }

        /// <summary>
        /// Levels 1 to 5 are always open. Levels 6 to 10 depend on Common.IsLevelAvailable, which
        /// FinishPopup_Closed changes after high scores.
        /// </summary>
        private void UpdateLevelSelectAvailability()
        {
            level1Preview.Set(1, true);
            level2Preview.Set(2, true);
            level3Preview.Set(3, true);
            level4Preview.Set(4, true);
            level5Preview.Set(5, true);
            level6Preview.Set(6, Common.IsLevelAvailable(6));
            level7Preview.Set(7, Common.IsLevelAvailable(7));
            level8Preview.Set(8, Common.IsLevelAvailable(8));
            level9Preview.Set(9, Common.IsLevelAvailable(9));
            level10Preview.Set(10, Common.IsLevelAvailable(10));
        }

        /// <summary>
        /// Starts the tip sequence at tip 0 from opacity 0. Once _helpShown is true, because all
        /// tips ran or the player closed them, later games show no tips.
        /// </summary>
        private void ShowFirstHelpBubble()
        {
            if (!_helpShown)
            {
                helpBubble.Opacity = 0;
                helpBubble.Visibility = Visibility.Visible;
                _bubbleIndex = 0;
                SetupBubble();
            }
        }

        /// <summary>
        /// Makes the current tip fade out on the next update: a hold count of 1 reaches zero at
        /// once. Index 20 is past the last tip, so when the fade ends the increment lands in
        /// SetupBubble's default branch and the bubble is hidden for good.
        /// </summary>
        private void CloseHelpBubble()
        {
            _ticksTillBubbleFadeout = 1;
            _bubbleIndex = 20;
        }

        /// <summary>
        /// Fills and positions the bubble for _bubbleIndex and starts its fade-in. When the bubble
        /// sits to the left of its target, the pointer is mirrored with ScaleX -1 about x 160, and
        /// the text and close-button margins swap sides to match.
        /// </summary>
        private void SetupBubble()
        {
            switch (_bubbleIndex)
            {
                case 0:
                    helpBubbleText.Text = "Welcome Commander, this is your base.  Place units around your base to defend from incoming enemies.";
                    _bubbleFadeDirection = 0.05;
                    // On levels 1, 2 and 8 the first tip opens 316 pixels left of the base; on
                    // every other level it opens 50 pixels to its right.
                    if (_level.LevelNo == 1 || _level.LevelNo == 2 || _level.LevelNo == 8)
                    {
                        helpBubble.Margin = new Thickness(_level.LocalPlayer.x - 316, _level.LocalPlayer.y + 2, 0, 0);
                        leftBubblePointer.RenderTransform = new ScaleTransform() { ScaleX = -1, CenterX = 160 };
                        helpBubbleText.Margin = new Thickness(7, 7, 27, 7);
                        helpClose.Margin = new Thickness(283, 4, 0, 0);
                    }
                    else
                    {
                        helpBubble.Margin = new Thickness(_level.LocalPlayer.x + 50, _level.LocalPlayer.y + 2, 0, 0);
                        helpBubbleText.Margin = new Thickness(27, 7, 7, 7);
                        leftBubblePointer.RenderTransform = new ScaleTransform();
                        helpClose.Margin = new Thickness(304, 4, 0, 0);
                    }
                    break;
                case 1:
                    helpBubbleText.Text = "These are the units you can build, each one has different capabilities and costs.  When selected place on the map above.";
                    _bubbleFadeDirection = 0.05;
                    helpBubble.Margin = new Thickness(246, 448, 0, 0);
                    leftBubblePointer.RenderTransform = new ScaleTransform();
                    helpBubbleText.Margin = new Thickness(27, 7, 7, 7);
                    helpClose.Margin = new Thickness(304, 4, 0, 0);
                    break;
                case 2:
                    helpBubbleText.Text = "This is the enemy wave preview, these are the enemies that will be attacking shortly.  The higher the wave, the harder it gets.";
                    _bubbleFadeDirection = 0.05;
                    helpBubble.Margin = new Thickness(208, 438, 0, 0);
                    leftBubblePointer.RenderTransform = new ScaleTransform() { ScaleX = -1, CenterX = 160 };
                    helpBubbleText.Margin = new Thickness(7, 7, 27, 7);
                    helpClose.Margin = new Thickness(283, 4, 0, 0);
                    break;
                // Any index outside 0 to 2 ends the sequence and stops UpdateHelpBubble for the
                // rest of the page's life.
                default:
                    helpBubble.Visibility = Visibility.Collapsed;
                    _helpShown = true;
                    break;
            }
        }

        /// <summary>
        /// Runs each tick while tips remain. At 0.05 per tick a fade in or out takes 20 ticks and a
        /// tip then holds for 180 ticks, so each tip is on screen for about 220 ticks. Reaching
        /// opacity 0 moves on to the next tip.
        /// </summary>
        private void UpdateHelpBubble()
        {
            if (_helpShown) return;
            if (_bubbleFadeDirection != 0)
            {
                helpBubble.Opacity += _bubbleFadeDirection;

                // The clamp to exactly 0 or 1 makes each boundary test fire once per fade.
                if (helpBubble.Opacity <= 0)
                {
                    helpBubble.Opacity = 0;
                    _bubbleIndex++;
                    SetupBubble();
                }

                if (helpBubble.Opacity >= 1)
                {
                    helpBubble.Opacity = 1;
                    _ticksTillBubbleFadeout = 3 * 60;
                    _bubbleFadeDirection = 0;
                }
            }
            // Counts down the hold set when the fade-in ends; at zero the fade-out begins.
            if (_ticksTillBubbleFadeout > 0)
            {
                _ticksTillBubbleFadeout--;
                if (_ticksTillBubbleFadeout == 0)
                {
                    _bubbleFadeDirection = -0.05;
                }
            }
        }

        /// <summary>
        /// Steps every music fade by one tick. The game track fades out by 0.01 a tick for 100
        /// ticks and then stops. It fades in by 0.01 a tick, capped at _defaultVolume, for 100
        /// ticks. The front track fades out over 50 ticks. With music disabled no state or counter
        /// advances.
        /// </summary>
        private void UpdateMusic()
        {
            if (!Common.IsMusicEnabled) return;

            if (_gameMusicState == MusicState.FadingOut)
            {
                _fadeoutTimer--;
                if (_fadeoutTimer <= 0)
                {
                    _fadeoutTimer = 0;
                    _gameMusicState = MusicState.Stopped;
                    ElementGameMusic.Stop();
                }
                else
                {
                    ElementGameMusic.Volume -= 0.01;
                }
            }
            else if (_gameMusicState == MusicState.FadingIn)
            {
                // From volume 0 with a _defaultVolume of 0.5, the volume reaches 0.5 after 50
                // ticks and is held there. The state turns Playing only when the 100-tick count
                // ends.
                _gameMusicFadeinTimer--;
                if (_gameMusicFadeinTimer <= 0)
                {
                    _gameMusicFadeinTimer = 0;
                    _gameMusicState = MusicState.Playing;
                }
                else
                {
                    ElementGameMusic.Volume += 0.01;
                    if (ElementGameMusic.Volume >= _defaultVolume) ElementGameMusic.Volume = _defaultVolume;
                }
            }

            if (_frontMusicState == MusicState.FadingOut)
            {
                _frontMusicFadeoutTimer--;
                if (_frontMusicFadeoutTimer <= 0)
                {
                    _frontMusicFadeoutTimer = 0;
                    _frontMusicState = MusicState.Stopped;
                    ElementFrontMusic.Stop();
                }
                else ElementFrontMusic.Volume -= 0.01;
            }
        }

        /// <summary>
        /// Shared by both music elements, so the element to restart is taken from sender.
        /// </summary>
        void ElementGameMusic_MediaEnded(object sender, RoutedEventArgs e)
        {
           Common.PlayMusic(sender as MediaElement);
        }

        void ElementFrontMusic_MediaOpened(object sender, RoutedEventArgs e)
        {
            Common.PlayMusic(ElementFrontMusic);
        }

        /// <summary>
        /// Builds white 16-point Arial text for a dialog button, as a fresh element on every call.
        /// </summary>
        private object CreateDialogButtonContent(string text)
        {
            TextBlock box = new TextBlock()
            {
                Text = text,
                FontFamily = new FontFamily("Arial"),
                FontSize = 16,
                Foreground = new SolidColorBrush(Colors.White)
            };

            return box;
        }

        /// <summary>
        /// Once the game has faded in, the front screen is collapsed, so it no longer draws or
        /// takes input over the board.
        /// </summary>
        private void FadeGameIn_Completed(object sender, EventArgs e)
        {
            GameFront.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// When the logo has faded in, 30 rocks are scattered over the top 200 pixels of a
        /// 546-pixel-wide area. Each gets a random picture from 1 to 3 and a random scale between 0
        /// and 1 on each axis. Their WeatherElements are moved in OnTick.
        /// </summary>
        private void FadeLogoIn_Completed(object sender, EventArgs e)
        {
            RockFalls.Children.Clear();
            for (int i = 0; i < 30; i++)
            {
                int rockNo = Common.Random.Next(3) + 1;
                // m lies in [16, 17). It sets the falling speed 1 + m and the sideways speed m *
                // 0.4.
                double m = (Common.Random.NextDouble() + 16.0);
                Image rock = new Image()
                {
                    Source = new BitmapImage(new Uri("../images/backgrounds/" + "rock" + rockNo.ToString() + ".png", UriKind.Relative)),
                    Stretch = Stretch.None
                };
                ScaleTransform st = new ScaleTransform()
                {
                    ScaleX = Common.Random.NextDouble(),
                    ScaleY = Common.Random.NextDouble()
                };
                rock.RenderTransform = st;
                double startX = (Common.Random.Next(546));
                Canvas.SetLeft(rock, startX);
                Canvas.SetTop(rock, Common.Random.Next(200));
                rock.CacheMode = new BitmapCache();
                RockFalls.Children.Add(rock);
                // Rocks at or left of x 273, the centre, drift left; the others drift right. For
                // startX 400 and m 16.5 the direction is (6.6, 17.5).
                WeatherElement w = new WeatherElement()
                {
                    Image = rock,
                    Direction = new Point((startX > 546 / 2.0 ? 1 : -1) * (m * 0.4), 1 + m),
                    Repeat = false,
                    UseMovement = true
                };
                _rockElements.Add(w);
            }
        }

        /// <summary>
        /// Both logo halves are reset to invisible at 150% scale before FadeLogoIn starts. Its
        /// Completed handler then spawns the rocks.
        /// </summary>
        private void BeginFadeLogoIn()
        {
            LogoTopImage.Opacity = 0;
            LogoBottomImage.Opacity = 0;
            LogoBottomScale.ScaleX = 1.5;
            LogoBottomScale.ScaleY = 1.5;
            LogoTopScale.ScaleX = 1.5;
            LogoTopScale.ScaleY = 1.5;
            FadeLogoIn.Begin();
        }

        /// <summary>
        /// Green marks a spot where a click would place and red one where it would not. The brushes
        /// come from application resources.
        /// </summary>
        private void SetPlaceMarkerColor(bool green)
        {
            if (green)
            {
                _toPlaceMarker.Fill = Application.Current.Resources["RangerGreen"] as Brush;
                _toPlaceMarker.Stroke = Application.Current.Resources["RangerBorderGreen"] as Brush;
            }
            else
            {
                _toPlaceMarker.Fill = Application.Current.Resources["RangerRed"] as Brush;
                _toPlaceMarker.Stroke = Application.Current.Resources["RangerBorderRed"] as Brush;
            }
        }

        /// <summary>
        /// OK is enabled again here because startGameDialog_Closed disables it once a game starts.
        /// The carousel is reset to level 1 before the dialog opens.
        /// </summary>
        private void startGame_Click(object sender, RoutedEventArgs e)
        {
            Common.PlayClickSound();

            startGameDialog.GetButton("ok").IsEnabled = true;
            InitPreviewMap();
            startGameDialog.ShowAsModal();
        }

        /// <summary>
        /// Handles a click on the board in priority order: select or deselect a static unit under
        /// the cursor, then place the armed item, then drop any unit selection.
        /// </summary>
        private void GameRoot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_level == null) return;

            // Clicking the selected unit deselects it. Clicking another one selects it, shows its
            // range and disarms any build item, so the buy panel and the view panel are not both
            // in use.
            if (_unitUnderCursor != null)
            {
                Common.PlayUnitSelectSound();

                if (_unitUnderCursor == _selectedUnit)
                {
                    ClearSelectedUnit();
                }
                else
                {
                    ClearSelectedUnit();
                    _selectedUnit = _unitUnderCursor;
                    _selectedUnit.SetSelected(true);
                    _selectedUnit.SetRangeVisualState(Visibility.Visible);
                    ClearItemSelection();
                    ShowSelectedUnitDetails();
                }
            }
            else if (_toPlace != null && _canPlace)
            {
                Point p = e.GetPosition(GameRoot);
                GameUnit newUnit;
                SelectorItem unselectItem;

                // Bomb, EMP and Nuke are fired at the click point rather than built as units. Each
                // adds its own offset to the cursor position, and a nuke inserts both its
                // shockwave and its blast.
                switch (_toBuild.Type)
                {
                    case GameUnitType.Bomb:
                    case GameUnitType.EMP:
                    case GameUnitType.Nuke:
                        switch (_toBuild.Type)
                        {
                            case GameUnitType.Bomb:
                                _level.InsertBomb(WeaponType.Bomb, p.X + 10, p.Y + 10);
                                break;
                            case GameUnitType.EMP:
                                _level.InsertBomb(WeaponType.EMP, p.X - 64, p.Y - 64);
                                break;
                            case GameUnitType.Nuke:
                                _level.InsertBomb(WeaponType.NukeShockWave, p.X + 64, p.Y + 64);
                                _level.InsertBomb(WeaponType.Nuke, p.X + 30, p.Y + 30);
                                break;
                        }
                        // The cost is only taken after the insert. Affordability was checked by
                        // UpdateItemPlaceIcons on the last mouse move.
                        _level.LocalPlayer.Money -= _toBuild.Cost;
                        GameRoot.Children.Remove(_toPlace);
                        _toPlace = null;
                        _toPlaceMarker.Visibility = Visibility.Collapsed;

                        // After the ghost is removed, item_Selected is called with the tile that
                        // was just cleared and null args. Because _selected is now null, it takes
                        // its arming branch and makes a new ghost for the same item, with no
                        // sound. The player can keep placing without clicking the tile again.
                        unselectItem = _selected;
                        _selected.ClearSelection();
                        _selected = null;
                        item_Selected(unselectItem, null);
                        _level_UpdatePanel(_level.LocalPlayer, EventArgs.Empty);
                        UpdateSelectorItems();
                        break;
                    default:
                        // Cells are 32 pixels wide and numbered from 1. A click at x 70 gives cell
                        // 3, and the marker, and so the new unit, sits at (3 - 1) * 32 = 64.
                        int gridX = ((int)(p.X / 32)) + 1;
                        int gridY = ((int)(p.Y / 32)) + 1;
                        // The cell is checked again at click time. If the cell is taken, the icons
                        // are refreshed instead so the marker shows the current state.
                        if ((_level.PathFindingMap.Get(gridX, gridY).Type == GridElement.Empty || _level.PathFindingMap.Get(gridX, gridY).Type == GridElement.Object))
                        {
                            newUnit = CreateUnit(_toBuild);
                            // The unit takes the marker's snapped position, not the raw click
                            // point.
                            newUnit.x = _toPlaceMarker.Margin.Left;
                            newUnit.y = _toPlaceMarker.Margin.Top;
                            _level.AddUnit(newUnit);
                            _level.LocalPlayer.Money -= _toBuild.Cost;
                            GameRoot.Children.Remove(_toPlace);
                            _toPlace = null;
                            _toPlaceMarker.Visibility = Visibility.Collapsed;
                            
                            unselectItem = _selected;
                            _selected.ClearSelection();
                            _selected = null;
                            item_Selected(unselectItem, null);
                            _level_UpdatePanel(_level.LocalPlayer, EventArgs.Empty);
                            UpdateSelectorItems();
                            // The level is told which cell is now occupied only after the unit has
                            // been added.
                            _level.UnitPlaced(newUnit.GridX, newUnit.GridY);
                        }
                        else UpdateItemPlaceIcons(p);
                        break;
                }
            }
            else
            {
                // A click on empty ground while nothing is armed closes the details of any
                // selected unit.
                if (_selectedUnit != null) ClearSelectedUnit();
            }
        }

        /// <summary>
        /// Hides the selection ring, the range and the view panel of the selected unit. It does
        /// nothing when no unit is selected.
        /// </summary>
        private void ClearSelectedUnit()
        {
            if (_selectedUnit != null)
            {
                _selectedUnit.SetSelected(false);
                _selectedUnit.SetRangeVisualState(Visibility.Collapsed);
                _selectedUnit = null;
                SetViewDetailsVisibility(Visibility.Collapsed);
            }
        }

        /// <summary>
        /// Hides the ghost and the marker and clears _canPlace, so no click can place until a mouse
        /// move checks the spot again. _level_LastHumanDied reuses this handler.
        /// </summary>
        private void GameRoot_MouseLeave(object sender, MouseEventArgs e)
        {
            if (_toPlace != null) _toPlace.Visibility = Visibility.Collapsed;
            _toPlaceMarker.Visibility = Visibility.Collapsed;
            _canPlace = false;
        }

        private void GameRoot_MouseMove(object sender, MouseEventArgs e)
        {
            UpdateItemPlaceIcons(e.GetPosition(GameRoot));
        }

        /// <summary>
        /// Re-checks the cell under point p on each mouse move. The base's 2x2 cells and any static
        /// unit block placement and hide the ghost. Any other cell makes the ghost follow the
        /// cursor and turns the marker green or red. A static unit found here is recorded for the
        /// click handler. Nothing is checked while no level exists or the game is over, so no unit
        /// counts as under the cursor then.
        /// </summary>
        private void UpdateItemPlaceIcons(Point p)
        {
            bool b = false;
            CellContent c;
            bool over = false;
            GameUnit unitUnderCursor = null;
            int startX = 0;
            int startY = 0;
            
            if (_level != null && !_level.IsGameOver)
            {
                int gridX = ((int)(p.X / 32)) + 1;
                int gridY = ((int)(p.Y / 32)) + 1;
                c = _level.PathFindingMap.Get(gridX, gridY);

                if (_level.LocalPlayer != null)
                {
                    startX = _level.LocalPlayer.GridX;
                    startY = _level.LocalPlayer.GridY;
                    // The base covers its GridX, GridY cell and the cells one right and one down:
                    // a base at (5, 7) blocks (5,7), (6,7), (5,8) and (6,8).
                    if((gridX == startX && gridY == startY)
                       || (gridX == startX + 1 && gridY == startY)
                       || (gridX == startX && gridY == startY + 1)
                       || (gridX == startX + 1 && gridY == startY + 1))
                    {
                        over = true;
                        if(_toPlace != null)
                        {
                            _toPlace.Visibility = Visibility.Collapsed;
                            _toPlaceMarker.Visibility = Visibility.Collapsed;
                        }
                    }
                }

                if (c.Content is GameUnit)
                {
                    GameUnit unit = (GameUnit)c.Content;
                    // If player attempts to build over a human, don't enable the unit
                    if (unit.MovementType == GameUnitMovementType.Static)
                    {
                        over = true;
                        if (_toPlace != null)
                        {
                            _toPlace.Visibility = Visibility.Collapsed;
                            _toPlaceMarker.Visibility = Visibility.Collapsed;
                        }
                        unitUnderCursor = unit;
                    }
                }

                if (!over)
                {
                    if (_toPlace != null)
                    {
                        _toPlace.Visibility = Visibility.Visible;
                        // The ghost is centred on the cursor by half of its 32-pixel size, while
                        // the marker below snaps to the cell.
                        _toPlace.Margin = new Thickness(p.X - 16, p.Y - 16, 0, 0);
                        _toPlace.SetRangeVisualState(Visibility.Visible);
                        _toPlace.IsHitTestVisible = false;
                        if (_toBuild.Type == GameUnitType.Bomb || _toBuild.Type == GameUnitType.EMP || _toBuild.Type == GameUnitType.Nuke)
                        {
                            _toPlaceMarker.Visibility = Visibility.Collapsed;
                            _toPlace.HealthVisibility = Visibility.Collapsed;
                            _toPlace.LevelVisibility = Visibility.Collapsed;
                        }
                        else _toPlaceMarker.Visibility = Visibility.Visible;

                        // Towers need enough money and an Empty cell.
                        if (_level.LocalPlayer.Money >= _toBuild.Cost && (_level.PathFindingMap.Get(gridX, gridY).Type == GridElement.Empty) && (c.Type == GridElement.Empty || c.Type == GridElement.Object)) b = true;
                        else b = false;

                        // Bombs, EMPs and nukes need only money. Apart from the base and static
                        // units, the cell does not matter.
                        if (_toBuild.Type == GameUnitType.Bomb || _toBuild.Type == GameUnitType.EMP || _toBuild.Type == GameUnitType.Nuke)
                        {
                            if (_level.LocalPlayer.Money >= _toBuild.Cost) b = true;
                            else b = false;
                        }
                        _canPlace = b;
                        SetPlaceMarkerColor(b);
                        _toPlace.SetRangeMarkerType(b);

                        _toPlaceMarker.Margin = new Thickness((gridX - 1) * 32, (gridY - 1) * 32, 0, 0);
                        _toPlaceMarker.IsHitTestVisible = false;
                    }
                }
            }

            // Only a static unit found by this call is kept; every other cell leaves null, so a
            // click then selects nothing.
            if (_unitUnderCursor != unitUnderCursor)
            {
                if (_unitUnderCursor != null)
                {
                    _unitUnderCursor = null;
                }
                _unitUnderCursor = unitUnderCursor;
            }
        }

        /// <summary>
        /// One loop step. While a level exists, it either shows download progress or, once
        /// Common.IsLoading is false and the level is loaded, advances the level, the wave strip
        /// and the help tips. Without a level it animates the rocks and the carousel. Tick
        /// counters, music fades and the play-report throttle advance in every case.
        /// </summary>
        private void OnTick(object sender, EventArgs e)
        {
            if (_level != null)
            {
                // If Level is in memory, need to check to see if we can display it now
                if (!Common.IsLoading)
                {
                    if (LoadingPleaseWait.Visibility == Visibility.Visible) LoadingPleaseWait.Visibility = Visibility.Collapsed;

                    if (_level.IsLoaded)
                    {
                        _level.Update();

                        UpdateWaveFuture(_level.LocalEnemy);

                        UpdateHelpBubble();
                    }
                }
                else
                {
                    progress.Complete = Common.ImageDownloadProgress;
                }
            }
            else
            {
                foreach (WeatherElement w in _rockElements) w.Update();
                UpdatePreviewMap();
            }

            Common.Ticks++;
            // UpdateNibble cycles 0 to 15 and SmallUpdateNibble 0 to 3 as Ticks grows. Tick 37
            // gives 5 and 1.
            Common.UpdateNibble = (Common.Ticks & 0x0f);
            Common.SmallUpdateNibble = (Common.Ticks & 0x03);

            UpdateMusic();

            if (_ticksSinceLastRecordGameStart > 0) _ticksSinceLastRecordGameStart--;

            // Restarting the Storyboard schedules the next tick; without this call the loop stops.
            _timer.Begin();
        }

        /// <summary>
        /// Tears down any previous level, reports the play, rebuilds the build panel and creates
        /// the Level for _currentLevelNumber. It then waits for the level's Loaded event. The
        /// loading panel stays up until OnTick sees Common.IsLoading turn false.
        /// </summary>
        private void OnGameStart()
        {
            Cleanup();

            RecordGamePlay();

            // The panel is built while _level is null, because Cleanup has just run.
            // UpdateSelectorItems therefore leaves the tiles as created, and affordability first
            // applies on the next panel update.
            PopulateBuildItemsPanel();
            switch (_currentLevelNumber)
            {
                case 1:
                    // Levels 1 and 2 pass one tint and levels 3 to 10 another. Any other number
                    // builds level 1 with null instead of a level object.
                    _level = new Level("", new Lv1(), ElementSounds, 1, _currentPlayer, Color.FromArgb(32, 41, 21, 0));
                    break;
                case 2:
                    _level = new Level("", new Lv2(), ElementSounds, 2, _currentPlayer, Color.FromArgb(32, 41, 21, 0));
                    break;
                case 3:
                    _level = new Level("", new Lv3(), ElementSounds, 3, _currentPlayer, Color.FromArgb(64, 225, 224, 237));
                    break;
                case 4:
                    _level = new Level("", new Lv4(), ElementSounds, 4, _currentPlayer, Color.FromArgb(64, 225, 224, 237));
                    break;
                case 5:
                    _level = new Level("", new Lv5(), ElementSounds, 5, _currentPlayer, Color.FromArgb(64, 225, 224, 237));
                    break;
                case 6:
                    _level = new Level("", new Lv6(), ElementSounds, 6, _currentPlayer, Color.FromArgb(64, 225, 224, 237));
                    break;
                case 7:
                    _level = new Level("", new Lv7(), ElementSounds, 7, _currentPlayer, Color.FromArgb(64, 225, 224, 237));
                    break;
                case 8:
                    _level = new Level("", new Lv8(), ElementSounds, 8, _currentPlayer, Color.FromArgb(64, 225, 224, 237));
                    break;
                case 9:
                    _level = new Level("", new Lv9(), ElementSounds, 9, _currentPlayer, Color.FromArgb(64, 225, 224, 237));
                    break;
                case 10:
                    _level = new Level("", new Lv10(), ElementSounds, 10, _currentPlayer, Color.FromArgb(64, 225, 224, 237));
                    break;
                default:
                    _level = new Level("", null, ElementSounds, 1, _currentPlayer, Color.FromArgb(32, 41, 21, 0));
                    break;
            }
            LoadingPleaseWait.Visibility = Visibility.Visible;
            // Handlers are attached only after construction, so the IsLoaded check below covers a
            // level that finished loading before its Loaded handler existed.
            _level.LastHumanDied += new EventHandler(_level_LastHumanDied);
            _level.GameOver += new EventHandler(_level_GameOver);
            _level.UpdatePanel += new EventHandler(_level_UpdatePanel);
            _level.NewWave += new EventHandler(_level_NewWave);
            _level.Loaded += new EventHandler(_level_Loaded);
            _level.LoadingProgressChange += new EventHandler(_level_LoadingProgressChange);

            if (_level.IsLoaded) _level_Loaded(_level, EventArgs.Empty);
        }

        void _level_LoadingProgressChange(object sender, EventArgs e)
        {
            progress.Complete = _level.LoadingProgress;
        }

        /// <summary>
        /// Puts the ready level on screen, fills the wave strip, routes keys to the level, swaps
        /// the music and starts the help tips.
        /// </summary>
        void _level_Loaded(object sender, EventArgs e)
        {
            _level.Ready();
            InitWaveFuture(_level.LocalEnemy);
            GameRoot.Children.Add(_level);
            // The marker is removed and added again so it is GameRoot's last child and draws above
            // the level.
            if (GameRoot.Children.Contains(_toPlaceMarker)) GameRoot.Children.Remove(_toPlaceMarker);
            GameRoot.Children.Add(_toPlaceMarker);
            // Keys go to the level's handlers; Cleanup removes these same two handlers.
            this.KeyDown += _level.MainPage_KeyDown;
            this.KeyUp += _level.MainPage_KeyUp;
            GameRoot.Visibility = Visibility.Visible;
            // Game music fades in from silence over 100 ticks while the front music fades out over
            // 50.
            ElementGameMusic.Volume = 0;
            _gameMusicState = MusicState.FadingIn;
            _gameMusicFadeinTimer = 100;
            Common.PlayMusic(ElementGameMusic);
            _frontMusicFadeoutTimer = 50;
            _frontMusicState = MusicState.FadingOut;

            ShowFirstHelpBubble();
        }

        /// <summary>
        /// sender must be a Player; any other type throws InvalidCastException at the cast.
        /// </summary>
        void _level_NewWave(object sender, EventArgs e)
        {
            Player p = (Player)sender;
            AddNextWaveToWaveFuture(p);
        }

        void _level_LastHumanDied(object sender, EventArgs e)
        {
            // simulate a call to the MouseLeave event handler, which knows what to do with the ui elements that shouldn't be shown
            GameRoot_MouseLeave(sender, null);
        }

        /// <summary>
        /// Blurs the board and shows the wave reached, read back from ElementWaveNo. It saves the
        /// score for a logged-in user and fades the game music out over 100 ticks.
        /// </summary>
        void _level_GameOver(object sender, EventArgs e)
        {
            _levelBlur = new BlurEffect() { Radius = 5.0 };
            _level.Effect = _levelBlur;
            gameOver.Visibility = Visibility.Visible;
            // ElementWaveNo must hold a plain integer, as UpdateWaveFuture writes it. Wave 500 and
            // above shows the completion message.
            int wave = int.Parse(ElementWaveNo.Text);
            if (wave >= 500)
            {
                wave = 500;
                yourWaveNo.Text = "CONGRATULATIONS LEVEL 500!!!";
                yourWaveNo2.Text = "YOU COMPLETED SUPER TOWER DEFENSE 2!!!";
            }
            else
            {
                yourWaveNo.Text = "YOU REACHED WAVE " + wave.ToString();
                yourWaveNo2.Text = "";
            }

            if (Common.Username.Length > 0) SaveHighscore(_level.LocalPlayer.Score);
            _gameMusicState = MusicState.FadingOut;
            _fadeoutTimer = 100;
        }

        /// <summary>
        /// Credits, score and tile affordability are refreshed only when the sender is the human
        /// player. Every sender refreshes the selected unit's details, which also redraw credits
        /// and score.
        /// </summary>
        void _level_UpdatePanel(object sender, EventArgs e)
        {
            if (sender is HumanPlayer)
            {
                UpdateCreditsAndScore();
                UpdateSelectorItems();
            }
            UpdateSelectedUnitDetails();
        }

        private void UpdateCreditsAndScore()
        {
            // The score is zero-padded to 8 digits: 1234 shows as 00001234.
            ElementScore.Text = _level.LocalPlayer.Score.ToString().PadLeft(8, '0');
            ElementCredits.Text = "$" + _level.LocalPlayer.Money.ToString();
        }

        /// <summary>
        /// Rebuilds the build panel as 40-pixel tiles, one per BuildItem, each wired to
        /// item_Selected and given its name as a tooltip. It then hides the details panel and
        /// applies affordability.
        /// </summary>
        private void PopulateBuildItemsPanel()
        {
            int columnNo = 0;
            int rowNo = 0;
            List<BuildItem> items = new List<BuildItem>();

            #region Create build items
            // created the build items
            items.Add(new BuildItem("turret2_1.png", "turret2b_1.png", "turret2_shadow_1.png", "turret2b_shadow_1.png", "Machine Gun", "", GameUnitType.MachineGun, 150, Targets.Ground, Bullet.GetWeaponPower(WeaponType.MachineGun), 160, 0, 7));
            items.Add(new BuildItem("turret1_1.png", "turret1b_1.png", "turret1_shadow_1.png", "turret1b_shadow_1.png", "Cannon", "", GameUnitType.Cannon, 300, Targets.Ground, Bullet.GetWeaponPower(WeaponType.CannonShell), 160, 0, 20));
            items.Add(new BuildItem("turret2_1.png", "turret3b_1.png", "turret2_shadow_1.png", "turret3b_shadow_1.png", "Missile Turret", "", GameUnitType.MissileTurret, 1100, Targets.All, Bullet.GetWeaponPower(WeaponType.Rocket), 150, 0, 50));
            items.Add(new BuildItem("turret4_1.png", "turret4b_1.png", "turret4_shadow_1.png", "turret4b_shadow_1.png", "Big Cannon", "", GameUnitType.BigCannon, 1500, Targets.Ground, Bullet.GetWeaponPower(WeaponType.BigCannonShell), 250, 0, 50));
            items.Add(new BuildItem("turret5_1.png", "turret5b_1.png", "turret5_shadow_1.png", "turret5b_shadow_1.png", "Laser Cannon", "", GameUnitType.LaserCannon, 950, Targets.Ground, Bullet.GetWeaponPower(WeaponType.Laser), 150, 0, 14));
            items.Add(new BuildItem("turret2_1.png", "turret6b_1.png", "turret2_shadow_1.png", "turret6b_shadow_1.png", "Anti-Air Cannon", "", GameUnitType.AntiAir, 550, Targets.Air, Bullet.GetWeaponPower(WeaponType.AntiAir), 160, 0, 18));
            items.Add(new BuildItem("turret7_1.png", "turret7b_1.png", "turret7_shadow_1.png", "turret7b_shadow_1.png", "Plasma Cannon", "", GameUnitType.PlasmaCannon, 1700, Targets.Ground, Bullet.GetWeaponPower(WeaponType.Plasma), 225, 0, 30));
            items.Add(new BuildItem("turret8_1.png", "turret8b_1.png", "turret8_shadow_1.png", "turret8b_shadow_1.png", "Flame Thrower", "", GameUnitType.FlameThrower, 1900, Targets.Ground, Bullet.GetWeaponPower(WeaponType.Flame), 100, 0, 4));
            items.Add(new BuildItem("turret8_1.png", "turret11b_1.png", "turret8_shadow_1.png", "turret11b_shadow_1.png", "Heavy Flakker", "", GameUnitType.HeavyFlakker, 1200, Targets.Air, Bullet.GetWeaponPower(WeaponType.Flakker), 180, 0, 20));
            items.Add(new BuildItem("turret9_1.png", "", "turret9_shadow_1.png", "", "Bomb", "", GameUnitType.Bomb, 500, Targets.All, Bullet.GetWeaponPower(WeaponType.Bomb), 70, 0, 4));
            items.Add(new BuildItem("turret9_1.png", "", "turret9_shadow_1.png", "", "E.M.P", "", GameUnitType.EMP, 500, Targets.All, Bullet.GetWeaponPower(WeaponType.EMP), 70, 0, 4));
            items.Add(new BuildItem("turret10_1.png", "", "turret1_shadow_1.png", "", "Nuke", "", GameUnitType.Nuke, 1000, Targets.All, Bullet.GetWeaponPower(WeaponType.Nuke), 180, 0, 4));
            #endregion

            ElementBuildItemsPanel.Children.Clear();
            foreach (BuildItem i in items)
            {
                Grid g = new Grid();
                // Each tile stacks, from bottom to top, the base shadow, the base, an optional top
                // shadow, the top image and the name. A Grid draws later children over earlier
                // ones.
                Image img = new Image()
                {
                    Source = new BitmapImage(new Uri(Common.LocalImageBase + i.BaseImage, UriKind.Relative)),
                    Width = 24,
                    Height = 24,
                    Stretch = Stretch.Fill,
                    VerticalAlignment = VerticalAlignment.Top
                };

                Image imgBaseShadow = new Image()
                {
                    Source = new BitmapImage(new Uri(Common.LocalImageBase + i.BaseShadow, UriKind.Relative)),
                    Width = 24,
                    Height = 24,
                    Stretch = Stretch.Fill,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = (i.Type == GameUnitType.Bomb || i.Type == GameUnitType.EMP || i.Type == GameUnitType.Nuke) ? new Thickness(1, 1, 0, 0) : new Thickness(2, 2, 0, 0),
                };
                g.Children.Add(imgBaseShadow);
                g.Children.Add(img);

                Image imgTop = new Image()
                {
                    Source = new BitmapImage(new Uri(Common.LocalImageBase + i.Image, UriKind.Relative)),
                    Width = 24,
                    Height = 24,
                    Stretch = Stretch.Fill,
                    VerticalAlignment = VerticalAlignment.Top
                };
                img = imgTop;

                Image imgShadow = null;
                // Items whose ImageShadow is empty get no top shadow.
                if (i.ImageShadow.Length > 0)
                {
                    imgShadow = new Image()
                    {
                        Source = new BitmapImage(new Uri(Common.LocalImageBase + i.ImageShadow, UriKind.Relative)),
                        Width = 24,
                        Height = 24,
                        Stretch = Stretch.Fill,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(3, 3, 0, 0)
                    };
                }

                // enclose image in a selector item - allows selection
                SelectorItem item = new SelectorItem(g)
                {
                    Object = i,
                    Width = 40,
                    Height = 40,
                    Margin = new Thickness(0, 0, 1, 0)
                };

                if (imgShadow != null) g.Children.Add(imgShadow);
                g.Children.Add(img);
                
                TextBlock t = new TextBlock()
                {
                    FontFamily = new FontFamily("Arial"),
                    FontSize = 9,
                    Text = i.DisplayName,
                    VerticalAlignment = System.Windows.VerticalAlignment.Bottom, 
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                    TextAlignment = System.Windows.TextAlignment.Center,
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    Foreground = Application.Current.Resources["UnitItemTextColor"] as Brush
                };
                g.Children.Add(t);

                // Tiles sit at column * 40, row * 40. After column 6 the next tile wraps, so the
                // eighth item lands at (0, 40).
                Canvas.SetLeft(item, columnNo * 40);
                Canvas.SetTop(item, rowNo * 40);
                columnNo++;
                if (columnNo > 6)
                {
                    columnNo = 0;
                    rowNo++;
                }
                item.Selected += new EventHandler(item_Selected);

                ToolTipService.SetToolTip(item, i.DisplayName);

                ElementBuildItemsPanel.Children.Add(item);
            }
            SetDetailsVisibility(Visibility.Collapsed);
            UpdateSelectorItems();
        }

        /// <summary>
        /// Makes each unaffordable tile unclickable at 50% opacity and restores the others;
        /// properties are written only when a tile's state flips. Every panel child must be a
        /// SelectorItem holding a BuildItem, or the casts throw. With no level nothing changes.
        /// </summary>
        private void UpdateSelectorItems()
        {
            BuildItem item;
            SelectorItem s;
            foreach (UIElement c in ElementBuildItemsPanel.Children)
            {
                s = (SelectorItem)c;
                item = (BuildItem)s.Object;
                if (_level != null)
                {
                    if (_level.LocalPlayer.Money >= item.Cost)
                    {
                        if (s.IsHitTestVisible == false)
                        {
                            s.IsHitTestVisible = true;
                            s.Opacity = 1;
                        }
                    }
                    else
                    {
                        if (s.IsHitTestVisible == true)
                        {
                            s.IsHitTestVisible = false;
                            s.Opacity = 0.5;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Disarms the build tile, removes the ghost from the board and hides the buy panel.
        /// </summary>
        private void ClearItemSelection()
        {
            if (_selected != null)
            {
                _selected.ClearSelection();
                _selected = null;
            }
            if (_toPlace != null)
            {
                GameRoot.Children.Remove(_toPlace);
                _toPlace = null;
            }
            SetDetailsVisibility(Visibility.Collapsed);
        }

        /// <summary>
        /// Clicking the armed tile again disarms it. Any other tile clears the previous selection.
        /// Then, only while a level runs and is not over, the tile gets a fresh ghost added hidden
        /// to GameRoot and its stats fill the buy panel. A null e marks the re-arming call from the
        /// click handler and skips the sound.
        /// </summary>
        private void item_Selected(object sender, EventArgs e)
        {
            if (_selected == sender)
            {
                // clear selection, unselect
                ClearItemSelection();
            }
            else
            {
                if (e != null) Common.PlayUnitSelectSound();
                if (_selected != null) _selected.ClearSelection();
                if (_level != null)
                {
                    if (!_level.IsGameOver)
                    {
                        _selected = (SelectorItem)sender;
                        if (_toPlace != null) GameRoot.Children.Remove(_toPlace);
                        _toBuild = (BuildItem)_selected.Object;
                        _toPlace = CreateUnit(_toBuild);
                        _toPlace.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                        _toPlace.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                        // The ghost's first child is hidden, and the ghost itself stays collapsed
                        // until UpdateItemPlaceIcons positions it on the next mouse move.
                        _toPlace.Children[0].Visibility = Visibility.Collapsed;
                        _toPlace.Visibility = System.Windows.Visibility.Collapsed;
                        _toPlace.Opacity = 1.0;
                        _toPlace.Children[0].Opacity = 1.0;
                        GameRoot.Children.Add(_toPlace);

                        // Reload counts 30ths of a second, so 45 shows as 1.5s. Damage is scaled
                        // by 100 and printed with G15, so 0.35 shows as 35.
                        double roundedReload = (double)_toBuild.Reload / 30.0;
                        ElementUnitName.Text = _toBuild.DisplayName;
                        ElementTargets.Text = _toBuild.Targets.ToString();
                        ElementDamage.Text = (_toBuild.Damage * 100).ToString("G15");
                        ElementRange.Text = _toBuild.Range.ToString();
                        ElementReload.Text = Math.Round(roundedReload, 2).ToString() + "s";
                        ElementCost.Text = "$" + _toBuild.Cost.ToString();
                        ClearSelectedUnit();
                        SetViewDetailsVisibility(Visibility.Collapsed);
                        SetDetailsVisibility(Visibility.Visible);
                    }
                }
            }
        }

        /// <summary>
        /// Fills the view panel for the selected unit and always redraws credits and score. HP and
        /// the health maximum are both scaled by 100, so an HP of 0.456 of a maximum of 1 shows as
        /// 46/100.
        /// </summary>
        private void UpdateSelectedUnitDetails()
        {
            if (_selectedUnit != null)
            {
                if (_selectedUnit.BuildItem != null)
                {
                    double roundedReload = (double)_selectedUnit.ReloadSpeed / 30.0;
                    double maxHealth = (double)_selectedUnit._health.MaxValue * 100;
                    ElementUnitName.Text = _selectedUnit.BuildItem.DisplayName;
                    ElementViewReload.Text = Math.Round(roundedReload, 2).ToString() + "s";
                    ElementViewKills.Text = _selectedUnit.Kills.ToString();
                    ElementViewHealth.Text = ((double)Math.Round(_selectedUnit.HP * 100.0)).ToString() + "/" + maxHealth.ToString();
                    // Level is counted from 0 and shown plus 1. Upgrades are enabled only below
                    // Level 9, so the highest level shown is 10.
                    ElementViewLevel.Text = (_selectedUnit.Level + 1).ToString();
                    ElementSaleValue.Text = "Sell $" + _selectedUnit.BuildItem.SaleCost.ToString();
                    ElementUpgradeCost.Text = "$" + _selectedUnit.BuildItem.UpgradeCost.ToString();
                    ElementRepairCost.Text = "$" + _selectedUnit.BuildItem.RepairCost.ToString();
                    ElementUpgradeButton.IsEnabled = (_level.LocalPlayer.Money >= _selectedUnit.BuildItem.UpgradeCost && _selectedUnit.Level < 9);
                    // Repair needs the money and a unit below full health.
                    ElementRepairButton.IsEnabled = (_level.LocalPlayer.Money >= _selectedUnit.BuildItem.RepairCost && _selectedUnit.HP < _selectedUnit._health.MaxValue);
                }
                else
                {
                    ElementUnitName.Text = "";
                    ElementViewReload.Text = "";
                    ElementViewKills.Text = "";
                    ElementViewHealth.Text = "";
                    ElementViewLevel.Text = "";
                    ElementSaleValue.Text = "";
                    ElementUpgradeCost.Text = "";
                    ElementRepairCost.Text = "";
                    ElementUpgradeButton.IsEnabled = false;
                    ElementRepairButton.IsEnabled = false;
                }
            }

            UpdateCreditsAndScore();
        }

        private void ShowSelectedUnitDetails()
        {
            UpdateSelectedUnitDetails();
            SetViewDetailsVisibility(Visibility.Visible);
        }

        /// <summary>
        /// The view panel (a placed unit's stats and the sell button) and the buy panel (an armed
        /// item's stats) exclude each other. Each setter hides the other panel's parts and shares
        /// only the unit name.
        /// </summary>
        private void SetViewDetailsVisibility(Visibility visibility)
        {
            ElementUnitViewStats.Visibility = visibility;
            ElementSellButton.Visibility = visibility;
            ElementUnitBuyStats.Visibility = Visibility.Collapsed;
            ElementUnitName.Visibility = visibility;
        }

        private void SetDetailsVisibility(Visibility visibility)
        {
            ElementUnitBuyStats.Visibility = visibility;
            ElementUnitName.Visibility = visibility;
            ElementUnitViewStats.Visibility = Visibility.Collapsed;
            ElementSellButton.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Builds a unit for a BuildItem through the matching Creator factory, owned by the local
        /// player, so a level must exist. Unknown types fall back to a cannon. Every unit gets the
        /// blue health bar and a link back to its BuildItem, which the details panel and the sell,
        /// upgrade and repair costs read.
        /// </summary>
        private GameUnit CreateUnit(BuildItem item)
        {
            GameUnit unit = null;
            switch (item.Type)
            {
                case GameUnitType.Cannon:
                    unit = Creator.CreateCannon(_level.LocalPlayer, item);
                    break;
                case GameUnitType.AntiAir:
                    unit = Creator.CreateAntiAir(_level.LocalPlayer, item);
                    break;
                case GameUnitType.BigCannon:
                    unit = Creator.CreateBigCannon(_level.LocalPlayer, item);
                    break;
                case GameUnitType.LaserCannon:
                    unit = Creator.CreateLaserCannon(_level.LocalPlayer, item);
                    break;
                case GameUnitType.MachineGun:
                    unit = Creator.CreateMachineGun(_level.LocalPlayer, item);
                    break;
                case GameUnitType.MissileTurret:
                    unit = Creator.CreateMissileTurret(_level.LocalPlayer, item);
                    break;
                case GameUnitType.PlasmaCannon:
                    unit = Creator.CreatePlasmaCannon(_level.LocalPlayer, item);
                    break;
                case GameUnitType.FlameThrower:
                    unit = Creator.CreateFlameThrower(_level.LocalPlayer, item);
                    break;
                case GameUnitType.HeavyFlakker:
                    unit = Creator.CreateHeavyFlakker(_level.LocalPlayer, item);
                    break;
                case GameUnitType.Bomb:
                    unit = Creator.CreateBomb(_level.LocalPlayer, item);
                    break;
                case GameUnitType.EMP:
                    unit = Creator.CreateEMP(_level.LocalPlayer, item);
                    break;
                case GameUnitType.Nuke:
                    unit = Creator.CreateNuke(_level.LocalPlayer, item);
                    break;
                default:
                    unit = Creator.CreateCannon(_level.LocalPlayer, item);
                    break;
            }

            unit._health.SetBarBrush(Application.Current.Resources["EnergyBarBlue"] as Brush);

            unit.BuildItem = item;
            return unit;
        }

        /// <summary>
        /// Updates the countdown, the send-wave button, the wave number and the scroll of the
        /// preview strip for the enemy player.
        /// </summary>
        private void UpdateWaveFuture(Player player)
        {
            double leftOfUnit;
            int i;

            int waveCount = player.WaveNo + 1;
            if (player.Waves.Count > 0)
            {
                // Ticks are converted to milliseconds at about 33.3 each. For 95 ticks that gives
                // 3166 ms, so tSecs is 3 and the remainder (3166 - 3000) / 10 is 16, shown as
                // "3.16s".
                int tTicks = (int)((double)player.TicksUntilNextWave * 33.33334);
                int tSecs = tTicks / 1000;

                tTicks = (tTicks - (tSecs * 1000)) / 10;
                ElementWaveFutureCountdown.Text = (tSecs).ToString() + "." + tTicks.ToString().PadLeft(2, '0') + "s";

                // Sending the next wave early is only allowed while more than 30 ticks remain. The
                // IsEnabled checks avoid rewriting the property every tick.
                if (player.TicksUntilNextWave > 30) 
                { 
                    // don't allow activation of next wave until sufficient time has lapsed
                    if (!ElementSendWaveButton.IsEnabled) ElementSendWaveButton.IsEnabled = true;
                }
                else
                {
                    if (ElementSendWaveButton.IsEnabled)
                    {
                        ElementSendWaveButton.IsEnabled = false;
                    }
                }
            }

            // While a countdown runs the label shows WaveNo; at zero it shows WaveNo + 1.
            if (player.TicksUntilNextWave > 0)
            {
                ElementWaveNo.Text = (waveCount - 1).ToString();
            }
            else
            {
                ElementWaveNo.Text = (waveCount).ToString();
            }

            // A seventh child, added at x 150 by AddNextWaveToWaveFuture, starts the scroll. Every
            // child after the marker moves 1 pixel left per tick. After 30 ticks child 1 reaches
            // -30 and is removed, the count is back to 6 and scrolling stops. Each new wave
            // therefore slides the strip one 30-pixel slot.
            if (ElementWaveFuture.Children.Count > 6)
            {
                for (i = ElementWaveFuture.Children.Count - 1; i >= 1; i--)
                {
                    leftOfUnit = Canvas.GetLeft(ElementWaveFuture.Children[i]);
                    leftOfUnit = leftOfUnit - 1;
                    Canvas.SetLeft(ElementWaveFuture.Children[i], leftOfUnit);
                    if (i == 1 && leftOfUnit <= -30.0)
                    {
                        ElementWaveFuture.Children.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Appends the wave four ahead of WaveNo at x 150, next to the five slots InitWaveFuture
        /// fills. It is added only when such a wave exists and has an image.
        /// </summary>
        private void AddNextWaveToWaveFuture(Player player)
        {
            if (player.WaveNo + 4 < player.Waves.Count)
            {
                string unitName = player.GetWaveUnitImage(player.WaveNo + 4);
                if (unitName.Length > 0) CreateWaveFutureUnit(unitName, 150);
            }
        }

        /// <summary>
        /// Child 0 is the 30-pixel current-wave marker, which UpdateWaveFuture never moves. The
        /// next waves, up to five with images, follow at x 0, 30, 60 and so on. A wave without an
        /// image leaves no gap.
        /// </summary>
        private void InitWaveFuture(Player player)
        {
            if (player == null) return;

            ElementWaveFuture.Children.Clear();

            string unitName;
            double x = 0;
            
            Target current = new Target() { Visibility = System.Windows.Visibility.Visible, Width = 30, Height = 30 };
            current.SetImage(Common.LocalImageBase + "fSelected2.png");
            ElementWaveFuture.Children.Add(current);

            for (int i = 0; i < 5; i++)
            {
                unitName = player.GetWaveUnitImage(player.WaveNo + i);
                if (unitName.Length > 0)
                {
                    CreateWaveFutureUnit(unitName, x);
                    x += 30;
                }
            }
        }

        /// <summary>
        /// Stacks the unit's shadow, offset 2 pixels, under its image in a 30-pixel cell. File
        /// names are the unit name followed by _shadow_1.png and _1.png.
        /// </summary>
        private void CreateWaveFutureUnit(string unitName, double x)
        {
            if (unitName.Length > 0)
            {
                Grid g = new Grid() { Width = 30, Height = 30 };
                Image imgTop = new Image()
                {
                    Source = new BitmapImage(new Uri(Common.LocalImageBase + unitName + "_shadow_1.png", UriKind.Relative)),
                    MaxWidth = 30,
                    MaxHeight = 30,
                    Stretch = Stretch.None,
                    Margin = new Thickness(2, 2, 0, 0)
                };
                Image img = new Image()
                {
                    Source = new BitmapImage(new Uri(Common.LocalImageBase + unitName + "_1.png", UriKind.Relative)),
                    MaxWidth = 30,
                    MaxHeight = 30,
                    Stretch = Stretch.None
                };
                g.Children.Add(imgTop);
                g.Children.Add(img);
                Canvas.SetLeft(g, x);
                ElementWaveFuture.Children.Add(g);
            }
        }

        /// <summary>
        /// Navigates the hosting browser window to a fixed page, leaving the game.
        /// </summary>
        private void moreGames_Click(object sender, RoutedEventArgs e)
        {
            Common.PlayClickSound();
            HtmlPage.Window.Navigate(new Uri("http://www.games.example/games.aspx", UriKind.Absolute));
        }

        /// <summary>
        /// Starts only on OK and only for an unlocked level. OK is then disabled until
        /// startGame_Click opens the dialog again, and the game view fades in.
        /// </summary>
        private void startGameDialog_Closed(object sender, DialogEventArgs e)
        {
            if (startGameDialog.Result == DialogButtons.Ok && Common.IsLevelAvailable(_selectedMap + 1))
            {
                Common.PlayClickSound();
                _currentLevelNumber = _selectedMap + 1;
                OnGameStart();
                startGameDialog.GetButton("ok").IsEnabled = false;
                FadeGameIn.Begin();
            }
        }
        
        /// <summary>
        /// Puts the carousel back on level 1 with no slide running.
        /// </summary>
        private void InitPreviewMap()
        {
            _selectedMap = 0;
            _mapMoveDirection = 0;
            _mapMoveX = 0;
            Canvas.SetLeft(MapPreview, _mapMoveX);
            SetPreviewMapText();
        }

        private void SetPreviewMapText()
        {
            MapPreviewName.Text = Common.GetLevelName(_selectedMap + 1);
        }

        /// <summary>
        /// Runs each tick while no level exists. It slides the carousel 16 pixels a tick toward
        /// _mapMoveStopX: a 161-pixel slide passes its stop on the 11th tick (176 pixels) and is
        /// clamped. Only then does _selectedMap change and the name update.
        /// </summary>
        private void UpdatePreviewMap()
        {
            if (_mapMoveDirection < 0)
            {
                _mapMoveX += (_mapMoveDirection * (double)16);

                if (_mapMoveX <= _mapMoveStopX)
                {
                    _mapMoveDirection = 0;
                    _selectedMap++;
                    _mapMoveX = _mapMoveStopX;
                    SetPreviewMapText();
                }
            }
            else if (_mapMoveDirection > 0)
            {
                _mapMoveX += (_mapMoveDirection * (double)16);

                if (_mapMoveX >= _mapMoveStopX)
                {
                    _mapMoveDirection = 0;
                    _selectedMap--;
                    _mapMoveX = _mapMoveStopX;
                    SetPreviewMapText();
                }
            }
            Canvas.SetLeft(MapPreview, _mapMoveX);
        }

        /// <summary>
        /// Ignored while a slide runs or on level 1. Otherwise it slides the strip right, toward
        /// the previous map.
        /// </summary>
        private void MapPreviewLeft_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_mapMoveDirection == 0)
            {
                if (_selectedMap > 0) 
                { 
                    Common.PlayClickSound();
                    _mapMoveDirection = 1;
                    _mapMoveStopX = _mapMoveX + 161;
                }
            }
        }

        /// <summary>
        /// Ignored while a slide runs or on the last of the 10 maps. Otherwise it slides the strip
        /// left, toward the next map.
        /// </summary>
        private void MapPreviewRight_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_mapMoveDirection == 0)
            {
                if (_selectedMap < 9) 
                { 
                    Common.PlayClickSound();
                    _mapMoveDirection = -1;
                    _mapMoveStopX = _mapMoveX - 161;
                }
            }
        }

        /// <summary>
        /// sender must be a Polygon; another element type throws at the cast. The arrow turns
        /// yellow on hover and white on leave.
        /// </summary>
        private void MapPreview_MouseEnter(object sender, MouseEventArgs e)
        {
            Polygon p = (Polygon)sender;
            p.Fill = new SolidColorBrush(Color.FromArgb(255, 255, 255, 0));
        }

        private void MapPreview_MouseLeave(object sender, MouseEventArgs e)
        {
            Polygon p = (Polygon)sender;
            p.Fill = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
        }

        /// <summary>
        /// Cuts the enemy countdown to one tick. The button is only enabled while more than 30
        /// ticks remain.
        /// </summary>
        private void ElementSendWaveButton_Click(object sender, RoutedEventArgs e)
        {
            Common.PlayClickSound();
            _level.LocalEnemy.TicksUntilNextWave = 1;
        }

        /// <summary>
        /// The level stays paused until continueGame_Click or helpDialog_Closed clears the flag.
        /// </summary>
        private void ElementGameMenuButton_Click(object sender, RoutedEventArgs e)
        {
            Common.PlayClickSound();
            gameMenuDialog.ShowAsModal();
            _level.Paused = true;
        }

        private void continueGame_Click(object sender, RoutedEventArgs e)
        {
            Common.PlayClickSound();
            gameMenuDialog.Close();
            _level.Paused = false;
        }

        /// <summary>
        /// Going from the menu to help keeps the level paused; helpDialog_Closed resumes it.
        /// </summary>
        private void helpGame_Click(object sender, RoutedEventArgs e)
        {
            Common.PlayClickSound();
            gameMenuDialog.Close();
            helpDialog.ShowAsModal();
        }

        /// <summary>
        /// Quitting fades the game music and returns to the front screen through
        /// highscoreSubmitButton_Click, which also disposes of the level.
        /// </summary>
        private void quitGame_Click(object sender, RoutedEventArgs e)
        {
            Common.PlayClickSound();
            _gameMusicState = MusicState.FadingOut;
            _fadeoutTimer = 100;
            gameMenuDialog.Close();
            highscoreSubmitButton_Click(this, null);
        }

        /// <summary>
        /// A logged-in player with a score above 0 gets the highscore panel. Anyone else gets
        /// FinishPopup, whose close handler may unlock a level.
        /// </summary>
        private void gameoverButton_Click(object sender, RoutedEventArgs e)
        {
            Common.PlayClickSound();
            _level.Paused = true;
            if (Common.Username.Length > 0 && _level.LocalPlayer.Score > 0)
            {
                yourHighScore.Text = _level.LocalPlayer.Score.ToString().PadLeft(8, '0');
                youHaveAHighScore.Visibility = Visibility.Visible;
                gameOver.Visibility = Visibility.Collapsed;
            }
            else
            {
                gameOverPopupMessage.Text = "Please login to save your scores, thanks for playing!";
                FinishPopup.ShowAsModal();
            }
        }

        /// <summary>
        /// Returns to the front screen: it hides the game panels, fades the front screen in,
        /// replays the logo and rocks, restarts the front music at _defaultVolume and disposes of
        /// the level.
        /// </summary>
        private void highscoreSubmitButton_Click(object sender, RoutedEventArgs e)
        {
            Common.PlayClickSound();
            youHaveAHighScore.Visibility = Visibility.Collapsed;
            gameOver.Visibility = Visibility.Collapsed;
            GameRoot.Visibility = Visibility.Collapsed;
            GameFront.Visibility = Visibility.Visible;
            GameFront.Opacity = 0;
            FadeGameOut.Begin();
            BeginFadeLogoIn();
            ElementFrontMusic.Volume = _defaultVolume;
            Common.PlayMusic(ElementFrontMusic);
            Cleanup();
        }

        /// <summary>
        /// Detaches the level from the page so it no longer raises page handlers or gets key input,
        /// lets it release its own resources and clears _level.
        /// </summary>
        private void Cleanup()
        {
            if (_level != null)
            {
                if (GameRoot.Children.Contains(_level)) GameRoot.Children.Remove(_level);
                // Unsubscribing with new delegate instances works because delegates compare equal
                // by target and method.
                _level.LastHumanDied -= new EventHandler(_level_LastHumanDied);
                _level.GameOver -= new EventHandler(_level_GameOver);
                _level.UpdatePanel -= new EventHandler(_level_UpdatePanel);
                _level.NewWave -= new EventHandler(_level_NewWave);
                _level.Loaded -= new EventHandler(_level_Loaded);
                _level.LoadingProgressChange -= new EventHandler(_level_LoadingProgressChange);
                this.KeyDown -= _level.MainPage_KeyDown;
                this.KeyUp -= _level.MainPage_KeyUp;
                _level.Cleanup();
                _level = null;
            }
        }

        /// <summary>
        /// Builds a new table from _highscores each time, replacing the previous one in its
        /// container.
        /// </summary>
        private void DrawHighscoreTable()
        {
            highscoresTable = new Highscores();
            highscoresTable.Build(_highscores);
            highscoresTableContainer.Children.Clear();
            highscoresTableContainer.Children.Add(highscoresTable);
        }

        /// <summary>
        /// Requests the table from the game service with level -1; EndGetHighscores handles the
        /// reply.
        /// </summary>
        private void LoadHighscores()
        {
            Comms comm = new Comms(new Uri(Common.WebsiteURL + "App_CMS/services/Game.asmx/FetchHighscores"), "POST", false, new KeyValuePair<string, string>("gamePageID", "847"), new KeyValuePair<string, string>("level", "-1"));
            comm.ResponseComplete += new HttpResponseCompleteEventHandler(EndGetHighscores);
            comm.Execute(null);
        }

        /// <summary>
        /// Posts the score only when it is above 0 and a username exists. The key is score times
        /// five times the name length, shifted right by 3: a score of 1000 with a 4-letter name
        /// gives 20000 &gt;&gt; 3 = 2500. The reply goes through EndGetHighscores like a fetch
        /// reply and redraws the table.
        /// </summary>
        private void SaveHighscore(int score)
        {
            int key = (score * (Common.Username.Length * 5)) >> 3;
            if (score > 0 && Common.Username.Length > 0)
            {
                Comms comm = new Comms(new Uri(Common.WebsiteURL + "App_CMS/services/Game.asmx/RegisterHighscore"), "POST", false, new KeyValuePair<string, string>("username", Common.Username), new KeyValuePair<string, string>("gamePageID", "847"), new KeyValuePair<string, string>("score", score.ToString()), new KeyValuePair<string, string>("key", key.ToString()), new KeyValuePair<string, string>("level", _level.LevelNo.ToString()));
                comm.ResponseComplete += new HttpResponseCompleteEventHandler(EndGetHighscores);
                comm.Execute(null);
            }
        }

        /// <summary>
        /// Reports a game start with the username and the stored instance id. A report within 200
        /// ticks of the previous one is skipped.
        /// </summary>
        private void RecordGamePlay()
        {
            if (_ticksSinceLastRecordGameStart <= 0)
            {
                Comms comm = new Comms(new Uri(Common.WebsiteURL + "App_CMS/services/Game.asmx/RegisterGamePlay"), "POST", false, new KeyValuePair<string, string>("username", Common.Username), new KeyValuePair<string, string>("gamePageID", "847"), new KeyValuePair<string, string>("instanceID", Common.InstanceID.ToString()));
                comm.ResponseComplete += new HttpResponseCompleteEventHandler(EndRecordGamePlay);
                comm.Execute(null);
                _ticksSinceLastRecordGameStart = 200;
            }
        }

        private void EndRecordGamePlay(HttpResponseCompleteEventArgs e)
        {

        }

        /// <summary>
        /// Rebuilds _highscores from every element named "s" in the reply, reading its user, date,
        /// score and level attributes, and then redraws the table. A missing or malformed date,
        /// score or level makes the parse calls throw.
        /// </summary>
        private void EndGetHighscores(HttpResponseCompleteEventArgs e)
        {
            XmlReader r = XmlReader.Create(new StringReader(e.Response));
            _highscores.Clear();
            while (r.Read())
            {
                if (r.NodeType == XmlNodeType.Element && r.Name == "s")
                {
                    Highscore score = new Highscore()
                    {
                        Username = r.GetAttribute("user"),
                        Date = DateTime.Parse(r.GetAttribute("date")),
                        Score = int.Parse(r.GetAttribute("score")),
                        Level = int.Parse(r.GetAttribute("level"))
                    };
                    _highscores.Add(score);
                }
            }
            r.Close();

            DrawHighscoreTable();
        }

        /// <summary>
        /// Resumes the level paused by the game menu.
        /// </summary>
        private void helpDialog_Closed(object sender, DialogEventArgs e)
        {
            _level.Paused = false;
        }

        /// <summary>
        /// Raises the unit one level, adds 1 HP and charges the upgrade cost. A dead unit is left
        /// alone; the button's enabled state already covers cost and the level cap.
        /// </summary>
        private void ElementUpgradeButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedUnit != null)
            {
                if (!_selectedUnit.IsDead)
                {
                    Common.PlaySound("upgrade.mp3");
                    _selectedUnit.Level++;
                    _selectedUnit.HP += 1;
                    _level.LocalPlayer.Money -= _selectedUnit.BuildItem.UpgradeCost;
                    UpdateSelectedUnitDetails();
                }
            }
        }

        /// <summary>
        /// Restores the unit to its health maximum and charges the repair cost, unless the unit is
        /// dead.
        /// </summary>
        private void ElementRepairButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedUnit != null)
            {
                if (!_selectedUnit.IsDead)
                {
                    Common.PlaySound("health.mp3");
                    _selectedUnit.HP = _selectedUnit._health.MaxValue;
                    _level.LocalPlayer.Money -= _selectedUnit.BuildItem.RepairCost;
                    UpdateSelectedUnitDetails();
                }
            }
        }

        /// <summary>
        /// Unlocks a bonus map at most once: finishing level N (1 to 5) with at least 100,000 +
        /// 50,000 * (N - 1) points unlocks level N + 5. Level 3 with 200,000 points unlocks level
        /// 8. Without a bonus play returns to the front screen straight away; with one it returns
        /// after BonusPopup closes.
        /// </summary>
        private void FinishPopup_Closed(object sender, DialogEventArgs e)
        {
            bool shownBonus = false;

            if (_level != null)
            {
                switch (_level.LevelNo)
                {
                    case 1:
                        if (_level.LocalPlayer.Score >= 100000 && !Common.IsLevelAvailable(6))
                        {
                            bonusPopupMessage.Text = "You scored more than 100,000 points, the new map 'Cornered' is now available to play!";
                            Common.MakeLevelAvailable(6);
                            shownBonus = true;
                        }
                        break;
                    case 2:
                        if (_level.LocalPlayer.Score >= 150000 && !Common.IsLevelAvailable(7))
                        {
                            bonusPopupMessage.Text = "You scored more than 150,000 points, the new map 'Wasteland' is now available to play!";
                            Common.MakeLevelAvailable(7);
                            shownBonus = true;
                        }
                        break;
                    case 3:
                        if (_level.LocalPlayer.Score >= 200000 && !Common.IsLevelAvailable(8))
                        {
                            bonusPopupMessage.Text = "You scored more than 200,000 points, the new map 'Crystal Maze' is now available to play!";
                            Common.MakeLevelAvailable(8);
                            shownBonus = true;
                        }
                        break;
                    case 4:
                        if (_level.LocalPlayer.Score >= 250000 && !Common.IsLevelAvailable(9))
                        {
                            bonusPopupMessage.Text = "You scored more than 250,000 points, the new map 'The Pass' is now available to play!";
                            Common.MakeLevelAvailable(9);
                            shownBonus = true;
                        }
                        break;
                    case 5:
                        if (_level.LocalPlayer.Score >= 300000 && !Common.IsLevelAvailable(10))
                        {
                            bonusPopupMessage.Text = "You scored more than 300,000 points, the new map 'Mt Doom' is now available to play!";
                            Common.MakeLevelAvailable(10);
                            shownBonus = true;
                        }
                        break;
                }
            }

            if (!shownBonus) highscoreSubmitButton_Click(sender, null);
            else BonusPopup.ShowAsModal();
        }

        /// <summary>
        /// Refreshes the carousel locks so the new map is playable, then returns to the front
        /// screen.
        /// </summary>
        private void BonusPopup_Closed(object sender, DialogEventArgs e)
        {
            UpdateLevelSelectAvailability();
            highscoreSubmitButton_Click(sender, null);
        }

        /// <summary>
        /// Sells the selected unit through the level, refreshes the panel and drops the selection.
        /// A dead unit is ignored.
        /// </summary>
        private void ElementSellButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedUnit != null)
            {
                if (!_selectedUnit.IsDead)
                {
                    Common.PlayClickSound();
                    _level.SellUnit(_selectedUnit);
                    UpdateSelectedUnitDetails();
                    ClearSelectedUnit();
                }
            }
        }

        private void helpClose_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CloseHelpBubble();
        }

        /// <summary>
        /// Takes the Version field of the assembly's full name, "Name, Version=..., Culture=...,
        /// ...": the second comma-separated part, cut at '=' and trimmed.
        /// </summary>
        private string GetVersion()
        {
            string[] version = System.Reflection.Assembly.GetExecutingAssembly().ToString().Split(new char[]{','});
            return version[1].Split(new char[] { '=' })[1].Trim();
        }
    }
}
