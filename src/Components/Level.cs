/*
 * Runs one wave-based game level on a Canvas. It loads a level user control, either passed in or
 * created from an assembly inside a downloaded zip, and parses the level XML into player
 * positions, attack waves and a grid of 32-pixel cells used for path finding. After that, Update
 * drives each tick. Units, bullets, explosions and debris report back through events that Level
 * subscribes to; the handlers keep the grid, the unit lists, targets, paths, score and money in
 * step. Bullets, explosions, debris and sound players are pooled per kind and reused once they
 * finish. A player death or the last wave being cleared starts a countdown that ends in the
 * GameOver event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Resources;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Xml;
using System.Collections.Generic;
using System.Windows.Input;
using System.IO;
using Liquid;
using System.Reflection;
using System.Windows.Browser;
using System.Net;

namespace SuperTowerDefense.Components
{
    /// <summary>
    /// The hosted level control supplies three canvases, read by reflection: BackgroundRoot,
    /// Objects for units, players and bullets, and Overlay for explosions and debris. Update walks
    /// only the Objects children and the active overlay list.
    /// </summary>
    public class Level : Canvas
    {
        /// <summary>
        /// Cells are indexed [x, y] and are 32 pixels wide. A pixel position relates to its cell as
        /// px = (grid - 1) * 32, and back as grid = round((px + 32) / 32). For example, cell 3 sits
        /// at pixel 64, and 64 maps back to (64 + 32) / 32 = 3.
        /// </summary>
        private PathFindingMap _pathFindingMap = new PathFindingMap();
        /// <summary>
        /// Holds the human and CPU players in the order their cells appear in the map rows. Dead
        /// players are removed, and when the countdown ends Update treats the first remaining entry
        /// as the winner.
        /// </summary>
        private List<Player> _players = new List<Player>();
        private List<CellRef> _campsites = new List<CellRef>();
        private List<Collidable> _borders = new List<Collidable>();

        private List<TankTrack> _tankTrackTicks = new List<TankTrack>();

        /// <summary>
        /// Static units placed through AddUnit. Each one occupies a Destructable cell in the grid,
        /// and CPU-side units may pick them as targets.
        /// </summary>
        private List<GameUnit> _units = new List<GameUnit>();
        /// <summary>
        /// Units deployed by players through DeployUnit. The list is used for tower targeting and
        /// path updates, and its emptiness is part of the end-of-waves check in unit_CharacterDied.
        /// </summary>
        private List<GameUnit> _enemyUnits = new List<GameUnit>();

        /// <summary>
        /// Explosions and debris that are currently animating. Update ticks them even during the
        /// game-over countdown, and each one leaves this list through exp_RemoveElement.
        /// </summary>
        private List<GameVisual> _activeOverlayElements = new List<GameVisual>();

        // Spares
        private Dictionary<string, int> _soundsPlaying = new Dictionary<string, int>();

        /// <summary>
        /// One pool per weapon type. CreateWeaponFire and visual_RemoveElement index this
        /// dictionary directly, so any WeaponType they receive other than None needs an entry from
        /// InitSpares.
        /// </summary>
        private Dictionary<WeaponType, List<Bullet>> _weaponSpares = new Dictionary<WeaponType, List<Bullet>>();
        /// <summary>
        /// Keyed by ExplosionType. Only Bullet and Normal exist as keys, and CreateExplosion picks
        /// between them.
        /// </summary>
        private Dictionary<ExplosionType, List<Explosion>> _explosionSpares = new Dictionary<ExplosionType, List<Explosion>>();
        /// <summary>
        /// Keyed by the debris image path with Common.LocalImageBase stripped, so each image name
        /// has its own pool.
        /// </summary>
        private Dictionary<string, List<Debris>> _debrisSpares = new Dictionary<string, List<Debris>>();
        /// <summary>
        /// Idle MediaElements keyed by sound file name. sound_MediaEnded returns a player here once
        /// it finishes.
        /// </summary>
        private Dictionary<string, List<MediaElement>> _soundSpares = new Dictionary<string, List<MediaElement>>();

        /// <summary>
        /// Becomes true only when the countdown reaches zero. IsGameOver is already true while the
        /// countdown is still running.
        /// </summary>
        private bool _gameOver;

        /// <summary>
        /// In the remote-load path this field is replaced by the control created from the
        /// downloaded assembly, which may be null if LoadAssembly failed.
        /// </summary>
        private UserControl _levelUC;
        private Canvas _objects;
        private Canvas _testing;
        private Canvas _overlay;
        private Canvas _background = null;

        // For debug
        private InkPresenter _tracks;
        private StackPanel _pathFinding;

        private HumanPlayer _localPlayer;
        private CpuPlayer _localEnemy;
        /// <summary>
        /// Grows by one for every shot. The flame collision check compares its low bit with the
        /// tick parity.
        /// </summary>
        private int _nextBulletIndex;

        /// <summary>
        /// Counts Update ticks down to the GameOver event; SetGameOver starts it at 150.
        /// </summary>
        private int _gameOverTimer;

        private int _levelNo;

        /// <summary>
        /// Set during Load when any wave contains a Fighter, Glider or Stealth unit.
        /// ContainsGroundUnits is set for every other unit type.
        /// </summary>
        public bool ContainsAirUnits;
        public bool ContainsGroundUnits;

        public bool IsGameOver
        {
            // True from the moment SetGameOver starts the countdown, not just after GameOver has
            // been raised.
            get { return (_gameOverTimer > 0 || _gameOver); }
        }

        public PathFindingMap PathFindingMap
        {
            get { return _pathFindingMap; }
        }

        public int LevelNo
        {
            get { return _levelNo; }
        }

        public HumanPlayer LocalPlayer
        {
            get { return _localPlayer; }
        }

        public CpuPlayer LocalEnemy
        {
            get { return _localEnemy; }
        }

        public Color TrackColor
        {
            get;
            set;
        }

        // Flags
        public bool UseReflections { get; set; }

        public bool UseShadows { get; set; }

        public int ShadowOffset { get; set; }

        public double ShadowOpacity { get; set; }

        public bool ShowTracks { get; set; }

        public bool PlayerWon { get; set; }

        public bool Paused { get; set; }

        public bool IsLoaded { get; set; }

        /// <summary>
        /// Percentage reported by the zip download; it stays 0 for levels loaded from a local XML
        /// URL.
        /// </summary>
        public int LoadingProgress { get; set; }

        private Canvas _soundsCanvas;


        // Background images for shader effects
        private WriteableBitmap _backgroundImage;
        
        // Remote loading of games and textures
        private WebClient _downloader;
        private string _levelName;
        /// <summary>
        /// The Map.xml stream taken from the downloaded zip. It stays null in the local path, which
        /// makes Load read from the URL instead.
        /// </summary>
        private Stream _levelXML;
        /// <summary>
        /// Passed to Load so an existing player can carry over into this level; when it is null,
        /// Load creates a fresh one.
        /// </summary>
        private HumanPlayer _humanPlayer;


        /// <summary>
        /// Raised at the end of CompleteLoad, after the XML has been parsed and IsLoaded has been
        /// set.
        /// </summary>
        public event EventHandler Loaded;

        public event EventHandler LastHumanDied;

        public event EventHandler GameOver;

        public event EventHandler UpdatePanel;

        public event EventHandler NewWave;

        public event EventHandler LoadingProgressChange;

        /// <summary>
        /// An empty levelName loads levels/{levelNo}.xml into the given control before the
        /// constructor returns. Any other name starts an asynchronous zip download, and loading
        /// finishes later in onOpenReadCompleted. Pools are set up before either path so loading
        /// can use them.
        /// </summary>
        public Level(string levelName, UserControl levelUC, Canvas soundCanvas, int levelNo, HumanPlayer currentPlayer, Color trackColor)
        {
            // Keep this or shadows get clipped.
            base.Width = 670;
            base.Height = 416;

            // For example, levelNo 4 gives "levels/4.xml". This URL is used only by the local
            // branch; the remote branch passes an empty string.
            string url = "levels/" + levelNo + ".xml";

            _levelName = levelName;
            _humanPlayer = currentPlayer;

            _soundsCanvas = soundCanvas;

            TrackColor = trackColor;

            IsLoaded = false;

            _levelNo = levelNo;

            PlayerWon = false;

            Paused = false;

            LoadingProgress = 0;

            InitSpares();

            base.UseLayoutRounding = true;

            _levelUC = levelUC;

            // The local branch completes synchronously, so IsLoaded is already true when the
            // constructor returns; the remote branch leaves it false until the download completes.
            if (levelName.Length == 0)
            {
                  CompleteLoad(url);
            }
            else
            {
                GetLevel(levelName);              
            }
        }

        /// <summary>
        /// Creates one empty list for each weapon type that can fire and for both explosion kinds.
        /// Later code reads these keys without checking them first.
        /// </summary>
        private void InitSpares()
        {
            _weaponSpares.Add(WeaponType.AntiAir, new List<Bullet>());
            _weaponSpares.Add(WeaponType.BigCannonShell, new List<Bullet>());
            _weaponSpares.Add(WeaponType.Bomb, new List<Bullet>());
            _weaponSpares.Add(WeaponType.CannonShell, new List<Bullet>());
            _weaponSpares.Add(WeaponType.EMP, new List<Bullet>());
            _weaponSpares.Add(WeaponType.Flakker, new List<Bullet>());
            _weaponSpares.Add(WeaponType.Flame, new List<Bullet>());
            _weaponSpares.Add(WeaponType.Laser, new List<Bullet>());
            _weaponSpares.Add(WeaponType.MachineGun, new List<Bullet>());
            _weaponSpares.Add(WeaponType.Nuke, new List<Bullet>());
            _weaponSpares.Add(WeaponType.NukeShockWave, new List<Bullet>());
            _weaponSpares.Add(WeaponType.Plasma, new List<Bullet>());
            _weaponSpares.Add(WeaponType.Rocket, new List<Bullet>());

            _explosionSpares.Add(ExplosionType.Bullet, new List<Explosion>());
            _explosionSpares.Add(ExplosionType.Normal, new List<Explosion>());
        }

        /// <summary>
        /// Empties the weapon and explosion pools but keeps their keys. The debris and sound pools
        /// are left as they are.
        /// </summary>
        private void ClearSpares()
        {
            _weaponSpares[WeaponType.AntiAir].Clear();
            _weaponSpares[WeaponType.BigCannonShell].Clear();
            _weaponSpares[WeaponType.Bomb].Clear();
            _weaponSpares[WeaponType.CannonShell].Clear();
            _weaponSpares[WeaponType.EMP].Clear();
            _weaponSpares[WeaponType.Flakker].Clear();
            _weaponSpares[WeaponType.Flame].Clear();
            _weaponSpares[WeaponType.Laser].Clear();
            _weaponSpares[WeaponType.MachineGun].Clear();
            _weaponSpares[WeaponType.Nuke].Clear();
            _weaponSpares[WeaponType.NukeShockWave].Clear();
            _weaponSpares[WeaponType.Plasma].Clear();
            _weaponSpares[WeaponType.Rocket].Clear();

            _explosionSpares[ExplosionType.Bullet].Clear();
            _explosionSpares[ExplosionType.Normal].Clear();
        }

        /// <summary>
        /// Requests "STD2/{levelName}.zip" relative to the application. Progress and completion
        /// arrive on the WebClient events wired here.
        /// </summary>
        private void GetLevel(string levelName)
        {
            _downloader = new WebClient();
            _downloader.OpenReadCompleted += new OpenReadCompletedEventHandler(onOpenReadCompleted);
            _downloader.DownloadProgressChanged += new DownloadProgressChangedEventHandler(_downloader_DownloadProgressChanged);
            _downloader.OpenReadAsync(new Uri("STD2/" + levelName + ".zip", UriKind.Relative));
        }

        /// <summary>
        /// Copies the download percentage and raises LoadingProgressChange, which is invoked
        /// without a null check.
        /// </summary>
        void _downloader_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            LoadingProgress = e.ProgressPercentage;
            LoadingProgressChange.Invoke(this, EventArgs.Empty);   
        }

        /// <summary>
        /// Swaps in the control built from the archive, then finishes loading with an empty URL so
        /// that Load reads the Map.xml stream LoadAssembly captured.
        /// </summary>
        void onOpenReadCompleted(object o, OpenReadCompletedEventArgs args)
        {
            _levelUC = LoadAssembly(args.Result);
            CompleteLoad("");
        }

        /// <summary>
        /// Reads the three canvases from the control by reflection, adds the control as a child,
        /// parses the level, and only then marks it loaded. Update returns early until IsLoaded is
        /// true.
        /// </summary>
        void CompleteLoad(string url)
        {
            _background = (Canvas)GetProperty(_levelUC, "BackgroundRoot");
            _objects = (Canvas)GetProperty(_levelUC, "Objects");
            _overlay = (Canvas)GetProperty(_levelUC, "Overlay");

            Children.Add(_levelUC);
            Load(url, _levelXML, _humanPlayer);

            IsLoaded = true;

            if (Loaded != null)
            {
                Loaded(this, EventArgs.Empty);
            }
        }


        /// <summary>
        /// Pulls "{levelName}.dll" out of the zip stream, loads it as an assembly, creates its
        /// SuperTowerDefense.Level type as the level control, and keeps the stream of Map.xml from
        /// the same archive.
        /// </summary>
        private UserControl LoadAssembly(Stream s)
        {
            UserControl levelUC = null;

            // Any exception is swallowed. The method then returns null, or a control without a
            // captured Map.xml, if the failure happens after the control is created.
            try
            {
                // Load and intialise the level user control.
                Uri address = new Uri(_levelName + ".dll", UriKind.Relative);
                // Wraps the zip so Application.GetResourceStream can pick entries out of it by
                // relative URI.
                StreamResourceInfo subStream = new StreamResourceInfo(s, null);
                StreamResourceInfo xamlStreamInfo = Application.GetResourceStream(subStream, address);
                AssemblyPart ap = new AssemblyPart();
                // AssemblyPart.Load loads the assembly into the running application so that
                // CreateInstance below can create its types.
                Assembly a = ap.Load(xamlStreamInfo.Stream);
                
                // Load the level definition xml.
                levelUC = (UserControl)a.CreateInstance("SuperTowerDefense.Level");

                // The level map ships inside the same zip as the assembly.
                address = new Uri("Map.xml", UriKind.Relative);
                xamlStreamInfo = Application.GetResourceStream(subStream, address);
                _levelXML = xamlStreamInfo.Stream;
            }
            catch (Exception)
            {
            }

            return levelUC;
        }


        /// <summary>
        /// Raises UpdatePanel with the local player as sender so the panel can show its starting
        /// values; a handler must already be attached.
        /// </summary>
        public void Ready()
        {
            UpdatePanel(_localPlayer, EventArgs.Empty);
        }

        /*
         * Pass in a destination, xmlreader, or url to load the game elements.
         */
        public void Load(string url, Stream stream, HumanPlayer currentPlayer)
        {
            // The XML is read in one forward pass: the Level attributes, then Wave and Row
            // elements in document order. Each Row is one grid row, and each character in its Data
            // attribute is one 32-pixel cell.
            XmlReader reader = null;
            Point p = new Point(-32, -32);
            int gridY = 0;
            int gridX = 0;
            Collidable collidable;
            string imageName;
            string label;
            GridElement gridElement = GridElement.Empty;
            AttackWave wave;
            int startMoney = 0;
            List<AttackWave> waves = new List<AttackWave>();

            // A stream, from the zip, takes priority over the URL.
            if (stream != null)
            {
                reader = XmlReader.Create(stream);
            }
            else
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.XmlResolver = new XmlXapResolver();
                reader = XmlReader.Create(url);
            }

            // The do-while examines the current node before calling Read, so the root element
            // found by MoveToContent is also checked for the Level name.
            reader.MoveToContent();

            do
            {
                // Each flag is optional and keeps its current value when absent. Booleans go
                // through Boolean.Parse, so a malformed value throws and stops the load.
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "Level")
                {
                    // Set flags
                    if (reader.GetAttribute("UseShadows") != null)
                    {
                        UseShadows = Boolean.Parse(reader.GetAttribute("UseShadows"));
                    }

                    if (reader.GetAttribute("ShadowOffset") != null)
                    {
                        ShadowOffset = Int32.Parse(reader.GetAttribute("ShadowOffset"));
                    }

                    if (reader.GetAttribute("ShadowOpacity") != null)
                    {
                        // Parsed with the invariant culture, so "0.5" reads the same on every
                        // locale.
                        ShadowOpacity = Double.Parse(reader.GetAttribute("ShadowOpacity"), System.Globalization.CultureInfo.InvariantCulture);
                    }

                    if (reader.GetAttribute("UseReflections") != null)
                    {
                        UseReflections = Boolean.Parse(reader.GetAttribute("UseReflections"));
                    }

                    if (reader.GetAttribute("ShowTracks") != null)
                    {
                        ShowTracks = Boolean.Parse(reader.GetAttribute("ShowTracks"));
                    }

                    if (reader.GetAttribute("StartMoney") != null)
                    {
                        // StartMoney must come before the Row that holds '1', because the player
                        // is given startMoney at the moment that cell is parsed.
                        startMoney = Int32.Parse(reader.GetAttribute("StartMoney"));
                    }

                }
                else if (reader.NodeType == XmlNodeType.Element && reader.Name == "Wave")
                {
                    // AttackWave reads its own content from the reader at this position.
                    wave = new AttackWave(reader);
                    waves.Add(wave);

                    foreach (WaveUnit unitEntry in wave.Units)
                    {
                        // Fighter, Glider and Stealth count as air units; every other type counts
                        // as ground. A level can set both flags.
                        if (unitEntry.Type == GameUnitType.Fighter || unitEntry.Type == GameUnitType.Glider || unitEntry.Type == GameUnitType.Stealth)
                        {
                            ContainsAirUnits = true;
                        }
                        else
                        {
                            ContainsGroundUnits = true;
                        }         
                    }

                    // The first wave's Delay becomes the countdown to the first wave. This uses
                    // _localEnemy, so the '2' cell must appear in a Row earlier in the document
                    // than the first Wave.
                    if (waves.Count == 1)
                    {
                        _localEnemy.TicksUntilNextWave = waves[0].Delay;
                    }
                }
                else if (reader.NodeType == XmlNodeType.Element && reader.Name == "Row")
                {
                    // Every row restarts at column 0. Rows are numbered in the order they appear,
                    // starting at 0.
                    imageName = reader.GetAttribute("Data");
                    p.X = 0;
                    gridX = 0;

                    foreach (char c in imageName)
                    {
                        label = string.Empty;
                        collidable = null;

                        // Letters and brackets name wall tiles, which become Object cells with an
                        // image. 'X' and any unknown character are empty, ':' is an Object cell
                        // with no image, and '1' and '2' place players on Unit cells.
                        switch (c)
                        {
                            case 'T': // (84) Top
                                label = "Top";
                                gridElement = GridElement.Object;
                                break;

                            case 'B': // (66) Bottom
                                label = "Bottom";
                                gridElement = GridElement.Object;
                                break;

                            case 'b': // (98) Bottom2
                                label = "Bottom2";
                                gridElement = GridElement.Object;
                                break;

                            case 'X': // (88) Empty
                                gridElement = GridElement.Empty;
                                break;

                            case 'L': // (76) Left
                                label = "Left";
                                gridElement = GridElement.Object;
                                break;

                            case 'R': // (82) Right
                                label = "Right";
                                gridElement = GridElement.Object;
                                break;

                            // Reuses a player carried over from the previous level after resetting
                            // it; otherwise a new human player is created. Either way the player
                            // gets the current startMoney.
                            case '1': // Human player
                                gridElement = GridElement.Unit;

                                if (currentPlayer == null)
                                {
                                    AddHumanPlayer(1, gridX, gridY, startMoney);
                                }
                                else
                                {
                                    currentPlayer.ResetForNewLevel();
                                    ConfigureHumanPlayer(1, currentPlayer, gridX, gridY, startMoney);
                                }
                                break;

                            // Placing the CPU player also sets _localEnemy, which the wave code
                            // depends on.
                            case '2': // Cpu player
                                gridElement = GridElement.Unit;
                                AddCpuPlayer(2, gridX, gridY);
                                break;



                            case '$': // (36) Solid2
                                label = "Solid2";
                                gridElement = GridElement.Object;
                                break;

                            case '%': // (37) Solid1
                                label = "Solid1";
                                gridElement = GridElement.Object;                                
                                break;

                           case '(': // (40) BottomLeft2
                                label = "BottomLeft2";
                                gridElement = GridElement.Object;
                                break;

                            case ')': // (41) BottomRight2
                                label = "BottomRight2";
                                gridElement = GridElement.Object;
                                break;

                            case '[': // 91 TopLeft
                                label = "TopLeft";
                                gridElement = GridElement.Object;
                                break;


                            case ']': // 93 TopRight
                                label = "TopRight";
                                gridElement = GridElement.Object;
                                break;

                            case ',': // 44 TopLeft2
                                label = "TopLeft2";
                                gridElement = GridElement.Object;
                                break;

                            case '.': // 46 TopRight2
                                label = "TopRight2";
                                gridElement = GridElement.Object;
                                break;

                            case 't': // 116 Top2
                                label = "Top2";
                                gridElement = GridElement.Object;
                                break;



                            case 'l': // (108) Left2
                                label = "Left2";
                                gridElement = GridElement.Object;
                                break;

                            case 'r': // (114) Right2
                                label = "Right2";
                                gridElement = GridElement.Object;
                                break;

                           case '{': // (123) BottomLeft
                                label = "BottomLeft";
                                gridElement = GridElement.Object;
                                break;

                            case '}': // (125) BottomRight
                                label = "BottomRight";
                                gridElement = GridElement.Object;
                                break;

                            // Blocks movement without any visual.
                            case ':': // (58) Blocked
                                gridElement =  GridElement.Object;
                                break;

                            default:
                                gridElement = GridElement.Empty;
                                break;
                        }

                        // Tile images are looked up per level, for example Common.LocalImageBase +
                        // "3/TopLeft" for level 3.
                        if (label.Length > 0)
                        {
                            collidable = new Collidable(Common.LocalImageBase + _levelNo + "/" + label, 1, 1);
                        }

                        if (collidable != null)
                        {
                            // Uses the cell-to-pixel rule (grid - 1) * 32, so column 0 draws at
                            // -32 and column 5 at 128. UpdateZ then sets the draw order from the
                            // new position.
                            collidable.x = (gridX - 1 ) * 32;
                            collidable.y = (gridY - 1 ) * 32;
                            collidable.UpdateZ();
                        }

                        // Every character writes a cell, including player cells and empty ones. A
                        // row longer than the grid, or more rows than it holds, runs past its
                        // bounds.
                        _pathFindingMap.Grid[gridX, gridY] = new CellContent(gridElement, collidable);
                        
                        p.X += 32;
                        gridX++;
                    }

                    p.Y += 32;
                    gridY++;
                }
            }
            while (reader.Read());

            // Init pathfinding grid with valid elements
            _pathFindingMap.WalkableTypes.Clear();
            // Search treats only these cell types as passable. Object walls and Destructable
            // player units block paths, except during the fallback search in unit_SelectEnemy.
            _pathFindingMap.WalkableTypes.Add(GridElement.Empty);
            _pathFindingMap.WalkableTypes.Add(GridElement.Bonus);
            _pathFindingMap.WalkableTypes.Add(GridElement.Unit);

            // Init player target positions
            foreach (Player player in _players)
            {
                // Players pick their first movement targets only now, once the whole grid is
                // filled.
                if (player != null)
                {
                    player.MoveToNewTarget();
                }
            }

            // Init cpu player waves
            double multiplier = 1;
            // The waves from the XML are used unchanged first. The loop below appends harder
            // copies after them.
            _localEnemy.Waves.AddRange(waves);

            // Eight extra rounds at levels 1 to 8, with the speed multiplier rising by 0.4 each
            // round: 1.0, 1.4, and so on up to 3.8.
            for (int j = 0; j < 8; j++)
            {
                int level = j + 1;

                // Only waves at index 50 and later are copied, so a map with 50 or fewer waves
                // gets no extra rounds. With 60 waves, each round appends 10 copies, 80 in total.
                for (int i = 50; i < waves.Count; i++)
                {
                    AttackWave newWave = waves[i].Clone();
                    newWave.SpeedMultiplier = multiplier;
                    newWave.Level = level;

                    _localEnemy.Waves.Add(newWave);
                    int waveIndex = _localEnemy.Waves.Count - 1;

                    // Each copy gains 2 × level extra units, all cloned from its first unit. For
                    // example, level 3 gives 6 extra units.
                    int loopCount = level * 2;

                    // Fighter and Stealth waves get 3 × level more units and a shorter wave delay.
                    // For example, at level 3 that is 15 extra units and a delay cut by 30.
                    if (newWave.Units[0].Type == GameUnitType.Fighter || newWave.Units[0].Type == GameUnitType.Stealth)
                    {
                        loopCount += (level * 3);
                        newWave.Delay -= (level * 10);

                        // A delay pushed below zero becomes 1; a delay of exactly 0 stays 0.
                        if (newWave.Delay < 0)
                        {
                            newWave.Delay = 1;
                        }
                    }

                    for (int k = 0; k < loopCount; k++)
                    {
                        // Clones the first unit of the wave copy just added, so every extra unit
                        // matches it. Air clones also spawn sooner, by 2 × level, with a floor of
                        // 1.
                        WaveUnit newUnit = _localEnemy.Waves[waveIndex].Units[0].Clone();

                        if (newUnit.Type == GameUnitType.Fighter || newUnit.Type == GameUnitType.Stealth)
                        {
                            newUnit.Delay -= level * 2;

                            if (newUnit.Delay <= 0)
                            {
                                newUnit.Delay = 1;
                            }
                        }

                        _localEnemy.Waves[waveIndex].Units.Add(newUnit);
                    }

                    // Adds 40 × level to the delay after the unit loop. A level 3 Fighter wave
                    // therefore nets -30 + 120 = +90.
                    newWave.Delay += (level * 40);
                }

                // Raises the speed multiplier for the next round.
                multiplier += 0.4;
            }
        }

        /// <summary>
        /// Places a unit the human player has built. It hides the range circles, gives the unit and
        /// its children fresh indexes, subscribes to their events, adds the shadow, then adds the
        /// unit to the canvas and marks its grid cell Destructable so enemy paths route around it.
        /// </summary>
        public void AddUnit(GameUnit unit)
        {
            PlaySound(SoundType.Rocket, "place.mp3");

            // Turn off range circles
            unit.SetRangeVisualState(Visibility.Collapsed);

            // Each read of Common.NextUnitIndex gives the index used for this unit; the child
            // units below get theirs the same way.
            unit.Index = Common.NextUnitIndex;
               
            // Configure unit events
            ConfigureUnitEvents(unit);

            foreach (GameUnit child in unit.ChildUnits)
            {
                ConfigureUnitEvents(child);
                child.Index = Common.NextUnitIndex;
            }

            // Start the shadow
            ApplyShadow(unit);

            _units.Add(unit);

            // Add unit to base path finding map
            _objects.Children.Add(unit);
            unit.UpdateZ();

            // A Destructable cell is not walkable, so the unit blocks ground paths until it is
            // sold or destroyed.
            _pathFindingMap.Set(unit.GridX, unit.GridY, new CellContent(GridElement.Destructable, unit));
        }

        public Powerup CreatePowerup(PowerupType type)
        {
            Powerup powerup = null;

            return powerup;
        }

        /// <summary>
        /// Turns on shadows only when the level's UseShadows flag is set, and only once per unit.
        /// The unit's own ShadowOffset is used together with the level-wide ShadowOpacity. Child
        /// units are handled recursively whether or not the parent changed.
        /// </summary>
        public void ApplyShadow(GameUnit unit)
        {
            if (UseShadows)
            {
                if (!unit.IsShadowEnabled())
                {
                    unit.SetShadowEnabledState(true, unit.ShadowOffset, ShadowOpacity);
                }
            }

            foreach (GameUnit child in unit.ChildUnits)
            {
                ApplyShadow(child);   
            }
        }

        /// <summary>
        /// Creates the CPU player at its map cell with no weapon of its own. It subscribes to its
        /// events and its children's, adds it to _players and the canvas, and makes it _localEnemy.
        /// </summary>
        public void AddCpuPlayer(int index, int gridX, int gridY)
        {
            CpuPlayer player = Creator.CreateCpuPlayer();

            player.Index = index;
            player.WeaponType = WeaponType.None;
            player.GridX = gridX;
            player.GridY = gridY;
            // Six hit points inside a 32 by 32 cell: four inset corners, then the top-centre and
            // bottom-centre edges.
            player.CollisionPoints = new Point[6];
            player.CollisionPoints[0] = new Point(3, 2);
            player.CollisionPoints[1] = new Point(27, 2);
            player.CollisionPoints[2] = new Point(3, 30);
            player.CollisionPoints[3] = new Point(27, 30);
            player.CollisionPoints[4] = new Point(15, 0);
            player.CollisionPoints[5] = new Point(15, 32);

            ConfigureUnitEvents(player);

            foreach (GameUnit child in player.ChildUnits)
            {
                ConfigureUnitEvents(child);
            }

            ApplyShadow(player);

            _players.Add(player);

            if (_objects != null)
            {
                _objects.Children.Add(player);
            }

            _localEnemy = player;
        }

        /// <summary>
        /// Builds a local human player with the same six collision points as the CPU player, adds
        /// its shadow, then shares the remaining setup with players carried over from an earlier
        /// level.
        /// </summary>
        public void AddHumanPlayer(int index, int gridX, int gridY, int startMoney)
        {
            HumanPlayer player = Creator.CreateHumanPlayer();
            player.ID = "Human";
            player.ServerID = -1;
            player.IsRemote = false;
            player.IsEnemy = false;
            player.CollisionPoints = new Point[6];
            player.CollisionPoints[0] = new Point(3, 2);
            player.CollisionPoints[1] = new Point(27, 2);
            player.CollisionPoints[2] = new Point(3, 30);
            player.CollisionPoints[3] = new Point(27, 30);
            player.CollisionPoints[4] = new Point(15, 0);
            player.CollisionPoints[5] = new Point(15, 32);

            ApplyShadow(player);

            ConfigureHumanPlayer(index, player, gridX, gridY, startMoney);
        }

        /// <summary>
        /// Used both for new players and for a reused player, so starting money, index and grid
        /// cell are set here rather than at creation.
        /// </summary>
        private void ConfigureHumanPlayer(int index, HumanPlayer player, int gridX, int gridY, int startMoney)
        {
            // Set starting values
            player.Money = startMoney;
            player.Index = index;
            player.GridX = gridX;
            player.GridY = gridY;

            ConfigureUnitEvents(player);

            foreach (GameUnit child in player.ChildUnits)
            {
                ConfigureUnitEvents(child);
            }

            _players.Add(player);

            if (_objects != null)
            {
                _objects.Children.Add((UIElement)player);
            }

            _localPlayer = player;
        }

        /// <summary>
        /// Routes every gameplay event of a unit to this Level. Every unit in play needs this, and
        /// DeconfigureUnitEvents must remove the same set when the unit leaves.
        /// </summary>
        private void ConfigureUnitEvents(GameUnit unit)
        {
            unit.MoveStart += new GameVisualEventHandler(unit_MoveStart);
            unit.MoveEnd += new GameVisualEventHandler(unit_MoveEnd);
            unit.CanCharacterMove += new GameVisualEventHandler(unit_CanCharacterMove);
            unit.WeaponFire += new GameVisualEventHandler(unit_WeaponFire);
            unit.CharacterDied += new GameVisualEventHandler(unit_CharacterDied);
            unit.SelectEnemy += new GameVisualEventHandler(unit_SelectEnemy);
            unit.CharacterSelected += new GameVisualEventHandler(unit_CharacterSelected);
            unit.CheckExists += new GameVisualEventHandler(unit_CheckExists);           
            unit.CanSeeTarget += new GameVisualEventHandler(unit_CanSeeTarget);
            unit.ShouldAttackStaticUnit += new GameVisualEventHandler(unit_ShouldAttackStaticUnit);
            unit.RemoveElement += new GameVisualEventHandler(unit_RemoveElement);
            unit.CheckCellIsEmpty += new GameVisualEventHandler(unit_CheckCellIsEmpty);

            // Only players deploy units and start waves, so only they get these two handlers.
            if (unit is Player)
            {
                Player player = (Player)unit;
                player.DeployUnit += new EventHandler(player_DeployUnit);
                player.NewWave += new EventHandler(player_NewWave);
            }
        }

        /// <summary>
        /// Takes a unit out of _units and off the canvas, clears it as the target of any enemy
        /// unit, and then disposes of it. Its grid cell is not cleared here; SellUnit does that
        /// itself.
        /// </summary>
        private void unit_RemoveElement(object sender, GameVisualEventArgs e)
        {
            GameUnit unit = (GameUnit)sender;

            _units.Remove(unit);
            _objects.Children.Remove(unit);

            foreach (GameUnit eu in _enemyUnits)
            {
                if (eu.Enemy == unit)
                {
                    eu.SetEnemy(null);
                }
            }

            foreach (GameUnit child in unit.ChildUnits)
            {
                DeconfigureUnitEvents(child);
            }

            // Children are unhooked before Dispose and the unit after it, so the unit's handlers
            // are still attached while Dispose runs.
            unit.Dispose();

            DeconfigureUnitEvents(unit);
        }

        private void unit_ShouldAttackStaticUnit(object sender, GameVisualEventArgs e)
        {
            AttackStaticUnit((GameUnit)sender);
        }

        /// <summary>
        /// Forwards the player's NewWave to the Level's own NewWave event, keeping the player as
        /// sender; a subscriber must be attached.
        /// </summary>
        private void player_NewWave(object sender, EventArgs e)
        {
            NewWave(sender, e);
        }

        /// <summary>
        /// Removing a new delegate works because delegates compare equal when the target and method
        /// match. This must mirror ConfigureUnitEvents exactly, or stale handlers remain.
        /// </summary>
        private void DeconfigureUnitEvents(GameUnit unit)
        {
            unit.MoveStart -= new GameVisualEventHandler(unit_MoveStart);
            unit.MoveEnd -= new GameVisualEventHandler(unit_MoveEnd);
            unit.CanCharacterMove -= new GameVisualEventHandler(unit_CanCharacterMove);
            unit.WeaponFire -= new GameVisualEventHandler(unit_WeaponFire);
            unit.CharacterDied -= new GameVisualEventHandler(unit_CharacterDied);
            unit.SelectEnemy -= new GameVisualEventHandler(unit_SelectEnemy);
            unit.CharacterSelected -= new GameVisualEventHandler(unit_CharacterSelected);
            unit.CheckExists -= new GameVisualEventHandler(unit_CheckExists);
            unit.CanSeeTarget -= new GameVisualEventHandler(unit_CanSeeTarget);
            unit.ShouldAttackStaticUnit -= new GameVisualEventHandler(unit_ShouldAttackStaticUnit);
            unit.RemoveElement -= new GameVisualEventHandler(unit_RemoveElement);
            unit.CheckCellIsEmpty -= new GameVisualEventHandler(unit_CheckCellIsEmpty);

            if (unit is Player)
            {
                Player player = (Player)unit;
                player.DeployUnit -= new EventHandler(player_DeployUnit);
                player.NewWave -= new EventHandler(player_NewWave);
            }
        }

        /// <summary>
        /// Asks the deploying player for its next unit; null means nothing is due. The new unit
        /// starts targeting the local player and records its wave and unit numbers, then gets a
        /// path by type before it joins the canvas, _enemyUnits and the shadow pass.
        /// </summary>
        private void player_DeployUnit(object sender, EventArgs e)
        {
            Player creator = (Player)sender;
            GameUnit newUnit = creator.CreateNextUnit();
            GameUnit root = _localPlayer;

            if (newUnit != null)
            {
                // Set unique index
                newUnit.Index = Common.NextUnitIndex;

                // Add enemy history for wave system
                newUnit.SetEnemy(root);
                // The wave number recorded here is what TicksUntilNextWave and scoring logic
                // elsewhere read through the unit.
                newUnit.WaveNo = creator.WaveNo;
                newUnit.UnitNo = creator.UnitNo;

                // Add events to each root element, these are
                // reflective if root node not a player element
                ConfigureUnitEvents(newUnit);

                // Air and ground units need to be set up independently
                // after creation
                switch (newUnit.GroundAirType)
                {
                    // Air units fly straight: the path is one cell at the player, whose Parent is
                    // the spawn cell, ignoring walls.
                    case Targets.Air:

                        // Set flying path to player
                        CellRef path = new CellRef(root.GridX, root.GridY);
                        // Path chains run from the destination back to the start through Parent
                        // links.
                        path.Parent = new CellRef(newUnit.GridX, newUnit.GridY);
                        newUnit.SetPath(path);

                        break;

                    // Ground units go through the same target and path search as any re-route.
                    case Targets.Ground:

                        // Set walking path to an enemy
                        unit_SelectEnemy(newUnit, new GameVisualEventArgs());
                        break;
                }
                
                // Add to game canvas
                _objects.Children.Add(newUnit);

                // Add to global enemies list for collision detect
                _enemyUnits.Add(newUnit);

                // Apply shadow states
                ApplyShadow(newUnit);
            }
        }

        /// <summary>
        /// Called after a placement at (gridX, gridY). It re-plans every ground enemy whose current
        /// path passes through that cell, checking one path point at a time and stopping at the
        /// first match; other units keep their paths.
        /// </summary>
        public void UnitPlaced(int gridX, int gridY)
        {
            foreach (GameUnit unit in _enemyUnits)
            {
                if (unit.GroundAirType != Targets.Air)
                {
                    for (int j = 0; j < unit.Path.Count; j++)
                    {
                        // Converts a path point back to a grid cell, for example pixel (96, 32)
                        // gives cell (4, 2).
                        int x = (int)Math.Round((((Point)unit.Path[j]).X + 32) / 32);
                        int y = (int)Math.Round((((Point)unit.Path[j]).Y + 32) / 32);

                        if (gridX == x && gridY == y)
                        {
                            unit_SelectEnemy(unit, new GameVisualEventArgs());
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Refunds the item's SaleCost to the local player, deletes the unit, and frees its grid
        /// cell so it becomes walkable again.
        /// </summary>
        public void SellUnit(GameUnit unit)
        {
            _localPlayer.Money += unit.BuildItem.SaleCost;
            unit.Delete();

            // The cell object is changed in place rather than replaced through Set.
            CellContent cc = _pathFindingMap.Get(unit.GridX, unit.GridY);
            cc.Type = GridElement.Empty;
            cc.Content = null;
        }

        /// <summary>
        /// Re-plans every ground enemy. Air units are skipped because their straight path ignores
        /// the grid.
        /// </summary>
        private void UpdateUnitPaths()
        {
            foreach (GameUnit unit in _enemyUnits)
            {
                if (unit.GroundAirType != Targets.Air)
                {
                    unit_SelectEnemy(unit, new GameVisualEventArgs());
                }
            }
        }

        private void unit_MoveEnd(object sender, GameVisualEventArgs e)
        {
        }

        private void unit_MoveStart(object sender, GameVisualEventArgs e)
        {
        }

        /// <summary>
        /// Clears the unit's current cell only if that cell still records this unit, so a cell
        /// already claimed by another unit is kept. Air units never touch the grid.
        /// </summary>
        private void SetGameUnitCellEmpty(GameUnit unit)
        {
            if (unit.GroundAirType == Targets.Air)
            {
                return;
            }

            CellContent cc = _pathFindingMap.Get(unit.GridX, unit.GridY);

            if (cc.Content == unit)
            {
                _pathFindingMap.Set(unit.GridX, unit.GridY, CellContent.Empty());
            }
        }

        /// <summary>
        /// Releases the unit's old cell if it owns it, then claims the cell under newPosition only
        /// when that cell is Empty. A unit moving onto a wall or occupied cell ends up with no cell
        /// recorded for it.
        /// </summary>
        private void SetGameUnitCellOccupied(GameUnit unit, Point newPosition)
        {
            if (unit.GroundAirType == Targets.Air)
            {
                return;
            }

            // Same pixel-to-cell rule as the grid: for example, newPosition (64, 0) gives cell (3,
            // 1).
            int newGridX = (int)Math.Round((newPosition.X + 32) / 32);
            int newGridY = (int)Math.Round((newPosition.Y + 32) / 32);
            CellContent cc = _pathFindingMap.Get(unit.GridX, unit.GridY);

            if (cc.Content == unit)
            {
                _pathFindingMap.Set(unit.GridX, unit.GridY, CellContent.Empty());
            }

            if (_pathFindingMap.Get(newGridX, newGridY).Type == GridElement.Empty)
            {
                _pathFindingMap.Set(newGridX, newGridY, new CellContent(GridElement.Unit, unit));
            }
        }

        /// <summary>
        /// One game tick. It does nothing until the level is loaded or while it is paused, lets the
        /// level control run its own Update, advances the game-over countdown, then updates overlay
        /// effects and finally the visible objects and the expiry of ignored path cells.
        /// </summary>
        public void Update()
        {
            if (!IsLoaded || Paused)
            {
                return;
            }

            // Per-tick counters kept in Common, reset so they count only this tick.
            Common.BulletsUpdated = 0;
            Common.StaticUnitsUpdated = 0;
            Common.MovingUnitsUpdated = 0;

            // Found by name through reflection, so the level control must expose a public Update
            // method that takes no parameters.
            if (_levelUC != null)
            {
                InvokeObjectMethod(_levelUC, "Update", null);
            }

            // Is the game over?
            if (_gameOverTimer > 0)
            {
                // For example, after SetGameOver the event fires on the 150th following Update.
                _gameOverTimer--;

                if (_gameOverTimer == 0)
                {
                    // The first remaining player decides the result: a HumanPlayer there means the
                    // player won. With no players left, the result is a loss and the sender is
                    // null.
                    if (_players.Count > 0)
                    {
                        PlayerWon = _players[0] is HumanPlayer;
                        GameOver(_players[0], EventArgs.Empty);
                    }
                    else
                    {
                        PlayerWon = false;
                        GameOver(null, EventArgs.Empty);
                    }

                    _gameOver = true;
                }
            }


            GameVisual element;

            // Runs backwards because an element's Update can finish its animation and be removed
            // from this list by exp_RemoveElement.
            for (int i = _activeOverlayElements.Count - 1; i >= 0 ; i--)
            {
                _activeOverlayElements[i].Update();
            }

            // Past this point nothing moves or fires during the countdown; only explosions and
            // debris keep animating.
            if (IsGameOver)
            {
                return;
            }

            if (_objects != null)
            {
                // Runs backwards because an update can remove children, for example through
                // deaths. The bounds check covers an update that removed several at once, leaving
                // i past the new end.
                for (int i = _objects.Children.Count - 1; i >= 0; i--)
                {
                    // Skips indexes made stale by removals during earlier iterations of this loop.
                    if (i >= _objects.Children.Count)
                    {
                        continue;
                    }

                    UIElement e = _objects.Children[i];

                    if (e.Visibility == Visibility.Visible && e is GameVisual)
                    {
                        element = (GameVisual)e;
                        element.Update();
                    }
                }
            }

            // Runs after all units have moved, so ignored cells expire once per tick.
            UpdateIgnoredPathCells();
        }

        /// <summary>
        /// Empties both canvases, the unit, player and overlay lists, and the weapon and explosion
        /// pools. It unhooks the local player and its children, and drops the grid reference, so
        /// any path or cell lookup afterwards throws.
        /// </summary>
        public void Cleanup()
        {
            _objects.Children.Clear();
            _overlay.Children.Clear();

            // Clear unit lists
            _units.Clear();
            _enemyUnits.Clear();

            _activeOverlayElements.Clear();

            // The map reference is set to null rather than cleared.
            _pathFindingMap = null;

            _players.Clear();
            _campsites.Clear();

            // Local player events
            if (_localPlayer != null)
            {
                DeconfigureUnitEvents(_localPlayer);

                foreach (GameUnit eachUnit in _localPlayer.ChildUnits)
                {
                    DeconfigureUnitEvents(eachUnit);
                }

                _localPlayer = null;
            }

            ClearSpares();
        }

        private void AddDirt(GameUnit destructable)
        {
        }
    
        /// <summary>
        /// Starts or restarts the 150-tick countdown; IsGameOver turns true right away.
        /// </summary>
        public void SetGameOver()
        {
            _gameOverTimer = 150;
        }

        /// <summary>
        /// Handles any unit death. It frees the unit's cell, spawns explosions and a sound,
        /// re-plans enemies if one of the player's units fell, and checks for game over. It then
        /// removes and unhooks the unit, credits score and money when a bullet caused the death,
        /// clears every reference to it as a target, and checks whether the last wave is finished.
        /// </summary>
        private void unit_CharacterDied(object sender, GameVisualEventArgs e)
        {
            GameUnit unit = (GameUnit)sender;
            SetGameUnitCellEmpty(unit);
            
            // Players get four larger explosions at scale 2.5, other units one explosion at their
            // own scale.
            if (unit is Player)
            {
                CreateBigExplosion((Destructable)unit, unit.x, unit.y, 2.5);
            }
            else
            {
                CreateNormalExplosion((Destructable)unit, unit.x, unit.y, unit.ExplosionScale, WeaponType.None);
            }

            PlaySound(SoundType.Explosion, "exp1.mp3");

            // Update
            if (unit.Root == _localPlayer)
            {
                // A destroyed player unit may have opened a shorter route, so every ground enemy
                // re-plans.
                UpdateUnitPaths();
            }

            // Once a player is dead, it no longer counts in _players.
            if (!_gameOver && unit is Player)
            {
                // Watch for game over
                _players.Remove((Player)unit);

                // Ends the game when the local player is gone or only one player remains.
                // LastHumanDied is raised in both cases.
                if (!_players.Contains(_localPlayer) || _players.Count == 1)
                {
                    SetGameOver();
                    LastHumanDied(this, EventArgs.Empty);
                }
            }

            AddDirt(unit);
            _objects.Children.Remove(unit);

            if (_units.Contains(unit))
            {
                _units.Remove(unit);
            }

            if (_enemyUnits.Contains(unit))
            {
                _enemyUnits.Remove(unit);
            }

            // Only deaths caused by bullets earn anything; kills by collision in
            // unit_CanCharacterMove are not scored here.
            if (e.Source is Bullet)
            {
                Bullet bullet = (Bullet)e.Source;
                bullet.Owner.EnemyDied();

                if (bullet.Owner.Root is Player)
                {
                    // Ten percent of the distance to the local player is added to the score, so
                    // kills far from the base score more.
                    double distance = Common.GetDistanceBetweenPoints(unit.x, unit.y, _localPlayer.x, _localPlayer.y) * 0.1;

                    ((Player)bullet.Owner.Root).Score += unit.Value + (int)distance;

                    // Reward money falls by one for every eight waves, with a minimum of 10. For
                    // example, Money 25 at wave 40 gives 25 - 5 = 20, and Money 12 at wave 24
                    // gives 9, raised to 10.
                    int cash = (unit.Money - (_localPlayer.WaveNo >> 3));

                    if (cash < 10)
                    {
                        cash = 10;
                    }

                    ((Player)bullet.Owner.Root).Money += cash;
                }

                UpdatePanel(_localPlayer, EventArgs.Empty);
            }

            // The order is children first, then Dispose, then the unit itself.
            foreach (GameUnit child in unit.ChildUnits)
            {
                DeconfigureUnitEvents(child);
            }

            unit.Dispose();

            DeconfigureUnitEvents(unit);

            // Both lists are scanned because towers target enemies and enemies can target towers
            // or players.
            foreach (GameUnit u in _units)
            {
                if (u.Enemy == unit)
                {
                    u.SetEnemy(null);
                }
            }

            foreach (GameUnit u in _enemyUnits)
            {
                if (u.Enemy == unit)
                {
                    u.SetEnemy(null);
                }
            }

            // The level is won once the wave counter has reached the wave count and no enemy units
            // remain.
            if (!IsGameOver && _localEnemy.WaveNo == _localEnemy.Waves.Count && _enemyUnits.Count == 0)
            {
                SetGameOver();
            }
        }

        /// <summary>
        /// A clicked character becomes the local player's current enemy.
        /// </summary>
        private void unit_CharacterSelected(object sender, GameVisualEventArgs e)
        {
            _localPlayer.SetEnemy((Character)sender);
        }

        /// <summary>
        /// Drops the unit's enemy once it is no longer on the Objects canvas, for example after it
        /// has died.
        /// </summary>
        private void unit_CheckExists(object sender, GameVisualEventArgs e)
        {
            GameUnit unit = (GameUnit)sender;

            if (!_objects.Children.Contains(unit.Enemy))
            {
                unit.Enemy = null;
            }
        }

        /// <summary>
        /// Line of sight is tested cell to cell in the grid. Setting Cancel to true tells the unit
        /// it cannot see the target.
        /// </summary>
        private void unit_CanSeeTarget(object sender, GameVisualEventArgs e)
        {
            GameUnit source = (GameUnit)sender;
            Destructable target = (Destructable)e.Source;
                        
            e.Cancel = !_pathFindingMap.TestLOS(source.GridX, source.GridY, target.GridX, target.GridY);
        }

        /// <summary>
        /// Ground units whose next path cell is taken by something else closer than 25 pixels wait
        /// briefly instead of walking into it. This applies only while they have an enemy and at
        /// least two path points.
        /// </summary>
        private void unit_CheckCellIsEmpty(object sender, GameVisualEventArgs e)
        {
            GameUnit unit = (GameUnit)sender;

            if (unit.Path.Count <= 1 || unit.GroundAirType == Targets.Air)
            {
                return;
            }

            int x, y;

            // Here the point is truncated rather than rounded, so pixel 40 maps to cell (40 + 32)
            // / 32 = 2.
            Point p = (Point)unit.Path[0];
            x = (int)((p.X + 32) / 32);
            y = (int)((p.Y + 32) / 32);

            if (x < 0 || y < 0)
            {
                return;
            }

            CellContent content = _pathFindingMap.Get(x, y);

            // A cell counts as blocked only when it has a non-empty type, a content object, and
            // that object is not this unit.
            if (content.Type != GridElement.Empty && content.Content != null && content.Content != unit)
            {
                double distance = Common.GetDistanceBetweenPoints(unit.x, unit.y, content.Content.x, content.Content.y);

                if (distance < 25 && unit.Enemy != null)
                {
                    unit.SetWaitTime();
                }
            }
        }

        /// <summary>
        /// Random choice that grows more likely with the wave number and with the number of placed
        /// units, and is never true with 10 or fewer units. For example, with 20 waves it draws
        /// from 0 to 59; at wave 5 with 12 units the threshold is 29, about a 48% chance.
        /// </summary>
        private bool ShouldAttackStaticUnit()
        {
            return Common.Random.Next(_localEnemy.Waves.Count * 3) < (_localEnemy.WaveNo + _units.Count * 2) && _units.Count > 10;
        }

        /// <summary>
        /// Chooses a target and path for a unit. Enemy-side units normally head for the local
        /// player, taking a blocking unit as the target when no clear route exists. Otherwise
        /// targets are ranked by grid distance: towers pick from enemies in range, and other units
        /// pick from placed units.
        /// </summary>
        private void unit_SelectEnemy(object sender, GameVisualEventArgs e)
        {
            GameUnit unit = (GameUnit)sender;
            List<GameUnit> targets = new List<GameUnit>();
            double distance;

            CellRef path;
            int count = _units.Count;
            CellRef bottomCell = null;
            CellRef p = null;

            if (count >= 100)
            {
                count = 99;
            }

            // Ignore local player and static units, only applies to players
            if (!(unit.Root is HumanPlayer) && !ShouldAttackStaticUnit())
            {
                // First try: a route to the local player through walkable cells only.
                path = _pathFindingMap.FindPath(unit.GridX, unit.GridY, _localPlayer.GridX, _localPlayer.GridY);

                // Cells marked by earlier searches can make the route fail, so the marks are
                // dropped and the search runs again.
                if (path == null && _pathFindingMap.PathFindingIgnore.Count > 0)
                {
                    // Remove all the ignores! :(
                    _pathFindingMap.PathFindingIgnore.Clear();

                    // Look again!
                    path = _pathFindingMap.FindPath(unit.GridX, unit.GridY, _localPlayer.GridX, _localPlayer.GridY);
                }                

                // With no clear route, Destructable cells are made walkable for one search. The
                // path through them is walked to find which placed unit blocks it.
                if (path == null)
                {
                    _pathFindingMap.WalkableTypes.Add(GridElement.Destructable);
                    path = _pathFindingMap.FindPath(unit.GridX, unit.GridY, _localPlayer.GridX, _localPlayer.GridY, false);

                    p = path;


                    // Walking from destination to start, the last Destructable seen is the blocker
                    // nearest the unit, so the unit attacks that blocker first.
                    while (p != null)
                    {
                        if (_pathFindingMap.Grid[p.X, p.Y].Type == GridElement.Destructable)
                        {
                            bottomCell = p;
                        }

                        p = (CellRef)p.Parent;
                    }

                    // Puts the walkable set back so other searches are not affected.
                    _pathFindingMap.WalkableTypes.Remove(GridElement.Destructable);

                    path = bottomCell;

                    // The path is cut so it ends at the blocker's cell. If nothing blocked it, the
                    // code falls through to the ranked target search.
                    if (path != null)
                    {
                        unit.SetEnemy((Destructable)_pathFindingMap.Grid[bottomCell.X, bottomCell.Y].Content);
                        unit.SetPath(path);
                        return;
                    }
                }
                else 
                {
                    // Add the nodes which were discovered last time to the ignore list
                    // Important: don't ignore the first or last
                    List<CellRef> removeNodes = path.GetPath();
                    
                    // The first and last nodes are kept out of the ignore list, so the start and
                    // end cells stay usable by later searches.
                    if (removeNodes.Count > 0)
                    {
                        removeNodes.RemoveAt(0);
                    }

                    if (removeNodes.Count > 0)
                    {
                        removeNodes.RemoveAt(removeNodes.Count - 1);
                    }

                    // These entries expire after 100 ticks in UpdateIgnoredPathCells.
                    _pathFindingMap.PathFindingIgnore.AddRange(removeNodes);
                }

                // A clear route means the local player becomes the target.
                if (path != null)
                {
                    unit.SetEnemy(_localPlayer);
                    unit.SetPath(path);

                    return;
                }
            }

            // Find most suitable target
            if (unit.Root == _localPlayer)
            {
                // Candidates must match the unit's Targets setting (All, Air or Ground) and lie
                // within Range, measured from the owner's pixel position.
                foreach (GameUnit d in _enemyUnits)
                {
                    if (unit.Targets == Targets.All || unit.Targets == d.GroundAirType)
                    {
                        distance = Common.GetDistanceBetweenPoints(unit.Owner.x, unit.Owner.y, d.x, d.y);

                        if (distance < unit.Range)
                        {
                            d.GCost = Common.GetDistanceValue(unit.Owner.GridX, unit.Owner.GridY, d.GridX, d.GridY);
                            targets.Add(d);
                        }
                    }
                }
            }
            else
            {
                // Get closest static unit
                foreach (GameUnit d in _units)
                {
                    // Every placed unit is a candidate, with no range limit.
                    d.GCost = Common.GetDistanceValue(unit.GridX, unit.GridY, d.GridX, d.GridY);
                    targets.Add(d);
                }
            }

            // Sorts ascending by GCost, so the nearest candidate comes first despite the
            // comparer's name.
            targets.Sort(new Comparison<GameUnit>(SortDestructablesByDistanceCallbackDesc));

            // The unit chooses its own enemy from the sorted list, which may be empty.
            unit.SelectNextTarget(targets);

            // Towers do not move, so only units on other sides get a path to their chosen enemy.
            if (unit.Root != _localPlayer && unit.Enemy != null)
            {
                path = _pathFindingMap.FindPath(unit.GridX, unit.GridY, unit.Enemy.GridX, unit.Enemy.GridY);
                unit.SetPath(path);
            }
        }

        /// <summary>
        /// Drops ignore entries created more than 100 ticks ago, scanning backwards so removals do
        /// not skip entries.
        /// </summary>
        private void UpdateIgnoredPathCells()
        {
            for (int i = _pathFindingMap.PathFindingIgnore.Count - 1; i >= 0; i--)
            {
                if (Common.Ticks - _pathFindingMap.PathFindingIgnore[i].TickCreated > 100)
                {
                    _pathFindingMap.PathFindingIgnore.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Lets a moving unit switch to the nearest placed unit when the random test allows it. It
        /// uses the same ranking and path step as unit_SelectEnemy.
        /// </summary>
        private void AttackStaticUnit(GameUnit unit)
        {
            if (unit.MovementType == GameUnitMovementType.Moving && ShouldAttackStaticUnit())
            {
                // Find most suitable target
                List<GameUnit> targets = new List<GameUnit>();

                // Get closest static unit
                foreach (GameUnit d in _units)
                {
                    d.GCost = Common.GetDistanceValue(unit.GridX, unit.GridY, d.GridX, d.GridY);
                    targets.Add(d);
                }

                targets.Sort(new Comparison<GameUnit>(SortDestructablesByDistanceCallbackDesc));

                unit.SelectNextTarget(targets);

                if (unit.Root != _localPlayer && unit.Enemy != null)
                {
                    CellRef path = _pathFindingMap.FindPath(unit.GridX, unit.GridY, unit.Enemy.GridX, unit.Enemy.GridY);
                    unit.SetPath(path);
                }
            }
        }

        /// <summary>
        /// Orders by GCost ascending: smaller distance values sort first.
        /// </summary>
        private int SortDestructablesByDistanceCallbackDesc(Destructable a, Destructable b)
        {
            return a.GCost.CompareTo(b.GCost);
        }

        /// <summary>
        /// Fires from the centre of the unit's owner, in the direction the unit faces. It updates
        /// the panel after the human player fires, and plays the sound for this weapon type; types
        /// not listed make no sound.
        /// </summary>
        private void unit_WeaponFire(object sender, GameVisualEventArgs e)
        {
            GameUnit unit = (GameUnit)sender;
            // The direction is the unit's facing applied to the up vector (0, -1).
            CreateWeaponFire(unit, unit.WeaponType, unit.Owner.x + (unit.Owner.Width * 0.5), unit.Owner.y + (unit.Owner.Height * 0.5), unit.GetDirection(new Point(0, -1)), unit.Rotation);

            if (unit is HumanPlayer)
            {
                UpdatePanel(_localPlayer, EventArgs.Empty);
            }

            switch (unit.WeaponType)
            {
                case WeaponType.MachineGun:
                    PlaySound(SoundType.MachineGun, "bullet.mp3");
                    break;

                case WeaponType.Rocket:
                    PlaySound(SoundType.Rocket, "missile.mp3");
                    break;

                case WeaponType.Flame:
                    PlaySound(SoundType.Flame, "flame.mp3");
                    break;

                case WeaponType.Laser:
                    PlaySound(SoundType.Laser, "laser.mp3");
                    break;

                case WeaponType.Plasma:
                    PlaySound(SoundType.Plasma, "laser3.mp3");
                    break;

                case WeaponType.AntiAir:
                    PlaySound(SoundType.AntiAir, "shell.mp3");
                    break;

                case WeaponType.Flakker:
                    PlaySound(SoundType.Flakker, "flakker.mp3");
                    break;

                case WeaponType.CannonShell:
                    PlaySound(SoundType.CannonShell, "shell.mp3");
                    break;

                case WeaponType.BigCannonShell:
                    PlaySound(SoundType.BigCannonShell, "bigshell.mp3");
                    break;
            }
        }

        /// <summary>
        /// Plays a sound file with at most 4 copies playing at once; further requests are dropped
        /// until one ends. An idle player from the pool is rewound and replayed; otherwise a new
        /// auto-playing MediaElement is added to the sound canvas. The tag argument is not read.
        /// </summary>
        public void PlaySound(SoundType tag, string source)
        {
            if (!_soundsPlaying.ContainsKey(source))
            {
                _soundsPlaying.Add(source, 0);
            }

            // The count goes up even while sound effects are disabled is not the case: nothing is
            // counted or played unless Common.IsSfxEnabled is on.
            if (Common.IsSfxEnabled && _soundsPlaying[source] < 4)
            {
                if (!_soundSpares.ContainsKey(source))
                {
                    _soundSpares.Add(source, new List<MediaElement>());
                }

                MediaElement m;

                // Reused players are taken from the front of the pool.
                if (_soundSpares[source].Count > 0)
                {
                    m = _soundSpares[source][0];
                    _soundSpares[source].RemoveAt(0);
                    m.Position = new TimeSpan();
                    m.Play();
                }
                else
                {
                    // The element's Tag holds the file name so sound_MediaEnded can find the pool
                    // and counter that belong to it.
                    m = new MediaElement()
                    {
                        AutoPlay = true,
                        Source = new Uri("../sounds/" + source, UriKind.Relative),
                        Tag = source
                    };

                    m.MediaEnded += new RoutedEventHandler(sound_MediaEnded);
                    _soundsCanvas.Children.Add(m);
                }

                _soundsPlaying[source]++;
            }
        }

        /// <summary>
        /// Returns the finished player to its pool and lowers the count of copies playing for that
        /// file.
        /// </summary>
        void sound_MediaEnded(object sender, RoutedEventArgs e)
        {
            MediaElement m = (MediaElement)sender;
            string key = m.Tag.ToString();
                        
            _soundSpares[key].Add(m);

            _soundsPlaying[key]--;
        }

        /// <summary>
        /// Drops a bomb-type weapon at a given point. It plays the matching sound, then fires with
        /// the local player as owner, a fixed (1, 1) direction and no rotation.
        /// </summary>
        public void InsertBomb(WeaponType type, double x, double y)
        {
            switch (type)
            {
                case WeaponType.EMP:
                    PlaySound(SoundType.MachineGun, "emp.mp3");
                    break;

                case WeaponType.Bomb:
                    PlaySound(SoundType.MachineGun, "exp2.mp3");
                    break;

                case WeaponType.Nuke:
                    PlaySound(SoundType.MachineGun, "nuke.mp3");
                    break;
            }

            // The local player's current enemy becomes the bullet's target.
            CreateWeaponFire(_localPlayer, type, x, y, new Point(1, 1), 0);
        }

        /// <summary>
        /// Gets a bullet of the given type from the pool, or creates one with its image, size,
        /// speed and strength. It then aims it from (x, y) with the given direction and rotation.
        /// None fires nothing and returns null.
        /// </summary>
        private Bullet CreateWeaponFire(GameUnit unit, WeaponType type, double x, double y, Point dir, double rotation)
        {
            Bullet bullet = null;

            if (type == WeaponType.None)
            {
                return null;
            }


            // Pooled bullets keep their type, speed, strength and event handlers from creation;
            // Recycle prepares them for use again.
            if (_weaponSpares[type].Count > 0)
            {
                bullet = _weaponSpares[type][0];
                bullet.Recycle();
                _weaponSpares[type].RemoveAt(0);
            }
            else
            {

                // Bomb, EMP, Nuke and NukeShockWave use multi-frame animations, with 23 or 16
                // frames, and large sprites. The other types use single-frame sprites.
                switch (type)
                {
                    case WeaponType.MachineGun:
                        bullet = new Bullet(Common.LocalImageBase + "bullet", 1, 1);
                        bullet.Width = 2;
                        bullet.Height = 2;
                        break;

                    case WeaponType.Rocket:
                        bullet = new Rocket(Common.LocalImageBase + "rocket", 1, 1);
                        bullet.Width = 30;
                        bullet.Height = 32;
                        break;

                    case WeaponType.CannonShell:
                        bullet = new Bullet(Common.LocalImageBase + "shell2", 1, 1);
                        bullet.Width = 6;
                        bullet.Height = 6;
                        break;

                    case WeaponType.BigCannonShell:
                        bullet = new Bullet(Common.LocalImageBase + "shell", 1, 1);
                        bullet.Width = 6;
                        bullet.Height = 6;
                        break;

                    case WeaponType.Laser:
                        bullet = new Bullet(Common.LocalImageBase + "laser", 1, 1);
                        bullet.Width = 2;
                        bullet.Height = 8;
                        break;

                    case WeaponType.Plasma:
                        bullet = new Plasma(Common.LocalImageBase + "plasma", 1, 1);
                        bullet.Width = 30;
                        bullet.Height = 32;
                        break;

                    case WeaponType.AntiAir:
                        bullet = new Bullet(Common.LocalImageBase + "bullet", 1, 1);
                        bullet.Width = 4;
                        bullet.Height = 4;
                        break;

                    case WeaponType.Flame:
                        bullet = new Flame(Common.LocalImageBase + "flame", 1, 1);
                        bullet.Width = 34;
                        bullet.Height = 33;
                        break;

                    case WeaponType.Bomb:
                        bullet = new Bomb(Common.LocalImageBase + "exp3", 23, 1);
                        bullet.Width = 64;
                        bullet.Height = 64;
                        break;

                    case WeaponType.EMP:
                        bullet = new EMP(Common.LocalImageBase + "exp4", 16, 1);
                        bullet.Width = 128;
                        bullet.Height = 128;
                        break;

                    case WeaponType.Nuke:
                        bullet = new Nuke(Common.LocalImageBase + "exp3", 23, 1);
                        bullet.Width = 64;
                        bullet.Height = 64;
                        break;

                    case WeaponType.NukeShockWave:
                        bullet = new NukeShockWave(Common.LocalImageBase + "exp5", 16, 1);
                        bullet.Width = 128;
                        bullet.Height = 128;
                        break;

                    case WeaponType.Flakker:
                        bullet = new Bullet(Common.LocalImageBase + "bullet2", 1, 1);
                        bullet.Width = 12;
                        bullet.Height = 4;
                        break;
                }

                // Speed and power come from Bullet's own per-type tables.
                double speed = Bullet.GetWeaponSpeed(type);
                bullet.Speed = new Point(speed, speed);
                bullet.Strength = Bullet.GetWeaponPower(type);
                bullet.Type = type;

                if (bullet != null)
                {
                    // The bullet's single collision point is its top-centre.
                    bullet.CollisionPoints = new Point[1];
                    bullet.CollisionPoints[0] = new Point(bullet.Width * 0.5, 0);

                    bullet.CanElementMove += new GameVisualEventHandler(visual_CanElementMove);
                    bullet.RemoveElement += new GameVisualEventHandler(visual_RemoveElement);

                    // New bullets go to index 0 so they draw beneath units. They stay on the
                    // canvas after use and return through the pool.
                    _objects.Children.Insert(0, bullet);
                }
            }

            // Index increases for every shot; the flame collision check reads its low bit.
            if (bullet != null)
            {
                bullet.Direction = dir;
                bullet.Rotation = rotation;
                bullet.x = x;
                bullet.y = y;
                bullet.Owner = unit;
                bullet.Index = _nextBulletIndex;
                bullet.Target = unit != null ? unit.Enemy : null;
                _nextBulletIndex++;

                // These types start at the owner's top-left rather than at the centre passed in.
                switch (type)
                {
                    case WeaponType.Rocket:
                    case WeaponType.Plasma:
                    case WeaponType.Flame:
                        bullet.x = unit.Owner.x;
                        bullet.y = unit.Owner.y;
                        break;
                }

                // Shells and flame advance a little at once, 1, 2 or 5 steps, so they do not start
                // inside the firing unit.
                switch (type)
                {
                    case WeaponType.CannonShell:
                        bullet.Move(1);
                        break;

                    case WeaponType.BigCannonShell:
                        bullet.Move(2);
                        break;

                    case WeaponType.Flame:
                        bullet.Move(5);
                        break;
                }
            }

            return bullet;
        }

        /// <summary>
        /// Bullets go back to their type's pool and stay on the canvas. Any other visual is taken
        /// off the Objects canvas.
        /// </summary>
        private void visual_RemoveElement(object sender, GameVisualEventArgs e)
        {
            GameVisual visual = (GameVisual)sender;

            
            if (visual is Bullet)
            {
                Bullet bullet = visual as Bullet;
                _weaponSpares[bullet.Type].Add(bullet);
                bullet.PrepareForRecycling();
            }
            else
            {
                _objects.Children.Remove(visual);
            }
        }

        /// <summary>
        /// Collision step for a moving bullet. It gathers the units it could hit, then, for each
        /// unit it hits, either applies an EMP stun or explodes on it, deals damage and shows an
        /// impact, and returns the bullet to the pool if it is destroyed on impact.
        /// </summary>
        private void visual_CanElementMove(object sender, GameVisualEventArgs e)
        {
            Bullet bullet = (Bullet)sender;           
            List<GameUnit> units = new List<GameUnit>();

            // Bullets below 0.4 opacity are treated as fading out and no longer hit anything.
            if (bullet.Opacity < 0.4)
            {
                return;
            }

            // Bombs, EMP and nukes test every enemy-side unit on the canvas. Flame tests the units
            // in adjacent cells. Every other type tests only its target.
            switch (bullet.Type)
            {
                case WeaponType.Bomb:
                case WeaponType.EMP:
                case WeaponType.Nuke:
                case WeaponType.NukeShockWave:
                    GameUnit enemyUnit;

                    foreach (GameVisual u in _objects.Children)
                    {
                        if (u is GameUnit)
                        {
                            enemyUnit = u as GameUnit;

                            if (enemyUnit.Root != _localPlayer && !(enemyUnit is Player))
                            {
                                units.Add(enemyUnit);
                            }
                        }
                    }

                    break;

                case WeaponType.Flame:
                    GameUnit enemy;

                    // Each flame tests only every other tick, by comparing the parity of its index
                    // with the tick: index 6 tests on even ticks, index 7 on odd ones.
                    if ((bullet.Index & 1) == (Common.Ticks & 1))
                    {
                        List<CellContent> cells = _pathFindingMap.GetAdjacentCells(bullet.GridX, bullet.GridY);

                        foreach (CellContent cell in cells)
                        {
                            if (cell.Content is GameUnit)
                            {
                                enemy = cell.Content as GameUnit;

                                if (enemy.Root != _localPlayer && !(enemy is Player))
                                {
                                    units.Add(enemy);
                                }
                            }
                        }

                        // With no enemy in nearby cells, the flame still tests against its own
                        // target.
                        if (units.Count == 0 && bullet.Target != null)
                        {
                            units.Add((GameUnit)bullet.Target);
                        }
                    }

                    break;

                // Single-target types can hit only their assigned target.
                case WeaponType.Flakker:
                default:
                    units.Add((GameUnit)bullet.Target);
                    break;
            }

            // A hit test runs for each candidate; a bullet that hits several candidates handles
            // each of them.
            foreach (GameUnit unit in units)
            {
                if (unit.HitTest(bullet))
                {
                    // EMP does not explode: it sets the unit's EmpTicks to 250.
                    if (bullet.Type == WeaponType.EMP)
                    {
                        unit.EmpTicks = 250;
                    }
                    else
                    {
                        // Explode comes first. Damage, the impact effect and the panel update are
                        // skipped when the unit is already dead.
                        bullet.Explode(unit);

                        // Null if the bullet has exploded elsewhere
                        bullet.Target = null;

                        // The impact explosion is placed at the transformed collision point, so it
                        // follows the bullet's rotation.
                        if (!unit.IsDead)
                        {
                            unit.WeaponHit(bullet);

                            if (bullet.DestroyOnImpact)
                            {
                                bullet.UpdateTransformedPoints();
                                CreateExplosion(bullet.TransformedPoints[0].X, bullet.TransformedPoints[0].Y, 0, bullet.GetExplosionScale(), bullet.Type);
                                PlayBulleHitSound(bullet);
                            }

                            UpdatePanel(_localPlayer, EventArgs.Empty);
                        }

                        // The bullet goes back to the pool even when the unit was already dead.
                        if (bullet.DestroyOnImpact)
                        {
                            _weaponSpares[bullet.Type].Add(bullet);
                            bullet.PrepareForRecycling();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only rockets make a hit sound.
        /// </summary>
        private void PlayBulleHitSound(Bullet bullet)
        {
            if (bullet.Type == WeaponType.Rocket)
            {
                PlaySound(SoundType.Hit, "hit.mp3");
            }
        }

        /// <summary>
        /// A normal death adds debris plus one explosion, whose style depends on weaponType.
        /// </summary>
        private void CreateNormalExplosion(Destructable destructable, double x, double y, double scale, WeaponType weaponType)
        {
            CreateDebris(destructable, x, y);
            CreateExplosion(x, y, 0, scale, weaponType);
        }

        /// <summary>
        /// Four explosions, each 10 to 14 pixels diagonally off the centre in a different quadrant,
        /// with random start delays of 0 to 14 ticks.
        /// </summary>
        private void CreateBigExplosion(Destructable destructable, double x, double y, double scale)
        {
            Random r = Common.Random;
            CreateDebris(destructable, x, y);
            CreateExplosion(x - (10 + r.Next(5)), y - (10 + r.Next(5)), r.Next(15), scale, WeaponType.None);
            CreateExplosion(x + (10 + r.Next(5)), y - (10 + r.Next(5)), r.Next(15), scale, WeaponType.None);
            CreateExplosion(x - (10 + r.Next(5)), y + (10 + r.Next(5)), r.Next(15), scale, WeaponType.None);
            CreateExplosion(x + (10 + r.Next(5)), y + (10 + r.Next(5)), r.Next(15), scale, WeaponType.None);
        }

        /// <summary>
        /// Scatters debris pieces for a dead GameUnit; anything else is ignored. Image names follow
        /// the pattern OriginalImageString + "_1_exp" + n, with n chosen by unit kind. At most one
        /// piece is marked to explode and be the main piece, except for players, where every piece
        /// does both.
        /// </summary>
        private void CreateDebris(Destructable destructable, double x, double y)
        {
            if (!(destructable is GameUnit))
            {
                return;
            }

            Debris debris;
            GameUnit unit = (GameUnit)destructable;
            // From 3 to 5 pieces, as Random.Next(3) returns 0 to 2; players get 3 more.
            int debrisCount = 3 + Common.Random.Next(3);
            int debrisNo;
            List<string> details = new List<string>();
            bool isMoving = false;
            bool explodesOnImpact = false;
            bool isMain = false;

            if (destructable is Player)
            {
                debrisCount += 3;
            }

            // Moving units decide their main piece inside the loop. Static units put their first
            // child's image, such as a turret, at the front of the list as the main exploding
            // piece.
            if (unit.MovementType == GameUnitMovementType.Moving)
            {
                isMoving = true;
            }
            else
            {
                // Static units without children still get the explode and main flags; these then
                // go to the first generated piece.
                if (unit.ChildUnits.Count > 0)
                {
                    details.Add(unit.ChildUnits[0].OriginalImageString);
                }
                
                isMoving = false;

                explodesOnImpact = true;
                isMain = true;
            }

            // Players always use image 1. Moving units use image 1 for the first piece half the
            // time, then pieces 2 or 3. Static units use pieces 1 or 2.
            for (int i = 0; i < debrisCount; i++)
            {
                if (destructable is Player)
                {
                    debrisNo = 1;
                }
                else if (isMoving)
                {
                    // The flags are set here but apply to the first detail in the list, which for
                    // moving units is this first piece.
                    if (i == 0 && (Common.Random.Next(2) == 0))
                    {
                        debrisNo = 1;
                        explodesOnImpact = true;
                        isMain = true;
                    }
                    else
                    {
                        debrisNo = Common.Random.Next(2) + 2;
                    }
                }
                else
                {
                    debrisNo = Common.Random.Next(2) + 1;
                }

                // For example, "tank" gives "tank_1_exp2".
                details.Add(destructable.OriginalImageString + "_1" + "_exp" + debrisNo);
            }

            // Each flag is cleared after first use, so only the first piece in the list receives
            // it.
            foreach (string detail in details)
            {
                debris = CreateDebrisElement(destructable, detail, x, y);

                if (destructable is Player)
                {
                    debris.ExplodeOnImpact = true;
                    debris.Main = true;
                }

                // Clearing the flag stops later pieces from also exploding on impact.
                if (explodesOnImpact)
                {
                    explodesOnImpact = false;
                    debris.ExplodeOnImpact = true;
                }

                if (isMain)
                {
                    debris.Main = true;
                    isMain = false;
                }
            }
        }

        /// <summary>
        /// Gets a debris piece for an image, from its pool or new on the Overlay canvas, and adds
        /// it to the active list. It launches the piece near (x, y) with random spin and a scatter
        /// based on the dead unit's motion.
        /// </summary>
        private Debris CreateDebrisElement(Destructable destructable, string image, double x, double y)            
        {
            Debris debris;
            // The pool key drops the image base so that the same image always maps to the same
            // pool.
            string key = image.Replace(Common.LocalImageBase, "");

            if (!_debrisSpares.ContainsKey(key))
            {
                _debrisSpares.Add(key, new List<Debris>());
            }

            // Reused pieces keep their event handlers and their place on the overlay.
            if (_debrisSpares[key].Count > 0)
            {
                debris = _debrisSpares[key][0];
                debris.Recycle();
                _debrisSpares[key].RemoveAt(0);
            }
            else
            {
                debris = new Debris(image, 1, 1);
                debris.Key = key;
                debris.RemoveElement += new GameVisualEventHandler(exp_RemoveElement);
                debris.CreateExplosion += new EventHandler(deb_CreateExplosion);
                _overlay.Children.Add(debris);
            }

            // The active list is what Update ticks; exp_RemoveElement takes the piece out again.
            _activeOverlayElements.Add(debris);

            // The horizontal jitter is -5 to -1 pixels, because Random.Next(5) returns 0 to 4.
            debris.x = x + (Common.Random.Next(5) - 5);
            debris.y = y;
            debris.RotationSpeed = (Common.Random.NextDouble() * 20.0) - 10.0;
            // A quarter of the dead unit's direction plus random drift between -0.5 and 0.5 on
            // each axis. Speed is twice the unit's speed plus 0 to 10.
            debris.Direction = new Point(destructable.Direction.X * 0.25 + (Common.Random.NextDouble() * (1.0) - 0.5), destructable.Direction.Y * 0.25 + (Common.Random.NextDouble() * (1.0) - 0.5));
            debris.Speed = new Point(destructable.Speed.X * 2 + (Common.Random.NextDouble() * (10.0)), destructable.Speed.Y * 2 + (Common.Random.NextDouble() * (10.0)));

            return debris;
        }

        /// <summary>
        /// A debris piece asks for an explosion where it lands. The main piece gets a scale of 0.6
        /// to 0.8. Other pieces get a small bullet-style burst 6 times in 10, or a normal explosion
        /// at 0.2 to 0.4 shifted 16 pixels up and left.
        /// </summary>
        private void deb_CreateExplosion(object sender, EventArgs e)
        {
            Debris d = (Debris)sender;
            double scale = 0.2 + (Common.Random.NextDouble() * 0.2);
            double x = d.x;
            double y = d.y;
            WeaponType type = WeaponType.None;

            if (d.Main)
            {
                scale += 0.4;
            }
            else
            {
                // Random.Next(10) <= 5 is true for 0 to 5, six outcomes out of ten.
                if (Common.Random.Next(10) <= 5)
                {
                    type = WeaponType.MachineGun;
                    scale = 1;
                }
                else
                {
                    x -= 16;
                    y -= 16;
                }
            }

            CreateExplosion(x, y, 0, scale, type);
        }

        /// <summary>
        /// Shows one explosion at (x, y) after a delay of wait ticks. Bullet weapons get a small
        /// faint burst (4 frames, scale 1, half opacity, 8-pixel offset); None and area weapons get
        /// the 16-frame explosion with a 32-pixel offset at the given scale.
        /// </summary>
        private Explosion CreateExplosion(double x, double y, int wait, double scale, WeaponType type)
        {
            Explosion explosion;
            string imageName = "exp";
            int frames = 16;
            int offset = 32;
            double opacity = 1;
            ExplosionType expType = ExplosionType.Normal;

            // For these types the scale argument is overridden with 1.
            switch (type)
            {
                case WeaponType.CannonShell:
                case WeaponType.BigCannonShell:
                case WeaponType.MachineGun:
                case WeaponType.Laser:
                case WeaponType.Plasma:
                case WeaponType.AntiAir:
                case WeaponType.Flakker:
                    imageName = "exp2";
                    frames = 4;
                    offset = 8;
                    scale = 1;
                    opacity = 0.5;
                    expType = ExplosionType.Bullet;
                    break;
            }

            // The explosion pool is chosen by style, so a pooled image always matches the
            // requested style.
            if (_explosionSpares[expType].Count > 0)
            {
                explosion = _explosionSpares[expType][0];
                explosion.Recycle();
                _explosionSpares[expType].RemoveAt(0);
            }
            else
            {
                explosion = new Explosion(Common.LocalImageBase + imageName, frames, 1);
                explosion.Type = expType;
                explosion.RemoveElement += new GameVisualEventHandler(exp_RemoveElement);
                _overlay.Children.Add(explosion);
            }

            _activeOverlayElements.Add(explosion);

            explosion.Opacity = opacity;
            explosion.ScaleTransform.ScaleX = scale;
            explosion.ScaleTransform.ScaleY = scale;
            // The offset centres the sprite on (x, y).
            explosion.x = x - offset;
            explosion.y = y - offset;

            // Larger explosions shift down and right by 10 pixels per unit of scale; for example,
            // scale 2.5 moves them by 25.
            if (scale > 1)
            {
                explosion.x += 10 * (scale);
                explosion.y += 10 * (scale);
            }

            explosion.Wait = wait;

            return explosion;
        }

        /// <summary>
        /// Explosions and debris go back to their pools and stay on the Overlay canvas; anything
        /// else is removed from it. Every kind leaves the active list, so Update stops ticking it.
        /// </summary>
        private void exp_RemoveElement(object sender, GameVisualEventArgs e)
        {
            GameVisual gameVisual = (GameVisual)sender;

            if (sender is Explosion)
            {
                Explosion exp = (Explosion)sender;
                _explosionSpares[exp.Type].Add(exp);
                exp.PrepareForRecycling();
            }
            else if (sender is Debris)
            {
                Debris deb = (Debris)sender;
                _debrisSpares[deb.Key].Add(deb);
                deb.PrepareForRecycling();
            }
            else
            {
                _overlay.Children.Remove(gameVisual);
            }

            // The Contains check lets this run safely for a visual that was never made active.
            if (_activeOverlayElements.Contains(gameVisual))
            {
                _activeOverlayElements.Remove(gameVisual);
            }
        }

        /// <summary>
        /// Runs as a unit moves. It updates the grid for the new position, then checks whether the
        /// unit has touched its enemy; on contact the enemy takes the unit as a hit, the unit dies,
        /// and its cell is freed.
        /// </summary>
        private void unit_CanCharacterMove(object sender, GameVisualEventArgs e)
        {
            GameUnit unit = (GameUnit)sender;

            // Update the path finding map with the new position
            SetGameUnitCellOccupied(unit, e.NewPosition);

            // Check to see if the unit has hit its target
            if (unit.Enemy != null && unit.Enemy.HitTest(unit))
            {
                ((Character)unit.Enemy).WeaponHit(unit);

                // The unit dies with its enemy as the cause. This is not a bullet, so no score or
                // money is awarded.
                unit.Died(unit.Enemy);
                SetGameUnitCellEmpty(unit);

                UpdatePanel(_localPlayer, EventArgs.Empty);
            }
        }

        /*
         * Player input
         */

        public void MainPage_KeyDown(object sender, KeyEventArgs e)
        {
            if (!_gameOver && !_localPlayer.IsDead)
            {
            }
        }

        public void MainPage_KeyUp(object sender, KeyEventArgs e)
        {
            if (!_gameOver && !_localPlayer.IsDead)
            {
            }
        }

        #region Testing Code

        /// <summary>
        /// Debug helper: clears the testing canvas and adds one point.png image per point.
        /// </summary>
        private void DrawPoints(List<Point> points)
        {
            _testing.Children.Clear();

            foreach (Point p in points)
            {
                Image i = new Image()
                {
                    Source = new BitmapImage(new Uri(Common.LocalImageBase + "point.png", UriKind.Relative)),
                    Stretch = Stretch.None
                };

                if (!double.IsNaN(p.X) && double.IsNaN(p.Y))
                {

                }

                _testing.Children.Add(i);
            }
        }

        /// <summary>
        /// Debug helper: draws a translucent cyan 32-pixel square at every point of a unit's path.
        /// </summary>
        private void DrawTarget(GameUnit player)
        {
            _testing.Children.Clear();

            Rectangle n;
            Rectangle p;
            foreach (Point point in player.Path)
            {
                n = new Rectangle()
                {
                    Fill = new SolidColorBrush(Color.FromArgb(64, 0, 255, 255)),
                    Width = 32,
                    Height = 32
                };

                p = n;

                Canvas.SetLeft(p, point.X);
                Canvas.SetTop(p, point.Y);

                _testing.Children.Add(p);
            }
        }

        /// <summary>
        /// Debug helper: paints the first 23 × 15 grid cells, green for Empty, red for Object and
        /// black for anything else, at half opacity.
        /// </summary>
        private void ShowPathFindingMap(PathFindingMap map)
        {
            _pathFinding.Children.Clear();
            _pathFinding.Opacity = 0.5;

            for (int j = 0; j < 15; j++)
            {
                StackPanel st = new StackPanel();
                st.Orientation = Orientation.Horizontal;
                _pathFinding.Children.Add(st);

                for (int i = 0; i < 23; i++)
                {
                    Color colour;

                    switch (map.Grid[i, j].Type)
                    {
                        case GridElement.Empty:
                            colour = Colors.Green;
                            break;

                        case GridElement.Object:
                            colour = Colors.Red;
                            break;

                        default:
                            colour = Colors.Black;
                            break;
                    }

                    Rectangle r = new Rectangle()
                    {
                        Width = 32,
                        Height = 32,
                        Fill = new SolidColorBrush(colour)
                    };

                    st.Children.Add(r);
                }
            }
        }

        #endregion

        /// <summary>
        /// Calls a public method by name. GetMethod returns null when no such method exists, and
        /// the call then throws.
        /// </summary>
        private void InvokeObjectMethod(object instance, string methodName, object[] parameters)
        {
            MethodInfo mi = instance.GetType().GetMethod(methodName);
            mi.Invoke(instance, parameters);
        }

        /// <summary>
        /// Reads a public instance property by name, used to find the level control's canvases.
        /// </summary>
        private object GetProperty(object obj, string propertyName)
        {
            PropertyInfo prop = obj.GetType().GetProperty(propertyName);
            return prop.GetValue(obj, null);
        }
    }
}
