/*
 * Builds the game's units from fixed numeric recipes. There are four kinds: a human base with a
 * radar tower on it, a CPU base, static turrets built from a player's BuildItem, and moving enemy
 * units. Each turret factory passes its own weapon, image numbers, shadow offsets, targets,
 * defense and explosion scale to CreateStaticUnit, which puts together a body and an attached
 * piece. Each enemy factory passes a sprite name, frame data, stats and a collision box to
 * CreateMovingUnit, which builds one animated unit. Every image path is Common.LocalImageBase plus
 * a name built here, and each call returns newly constructed objects.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Resources;
using Liquid;
using System.Windows.Media.Animation;

namespace SuperTowerDefense.Components {
    public static class Creator {
        // ------------------------------------
        public static HumanPlayer CreateHumanPlayer() {
            // create base unit
            HumanPlayer root = new HumanPlayer(Common.LocalImageBase + "base2", 1, 1);
            // create tower unit
            Radar tower = new Radar(Common.LocalImageBase + "radar", 1, 1);

            // set properties of base
            root.Root = root;
            // The base is both its own Root and its own Owner, so it heads the chain that the
            // radar here and later turrets point back to.
            root.Owner = root;
            root.ShadowOffset = 5;
            root.ShadowImage = Common.LocalImageBase + "base2_shadow_1.png";
            // Base z is 8, one below the 9 given to turrets and ground units and far below the
            // 9999 of air units in this class.
            root.z = 8;

            // set properties of tower
            tower.Root = root;
            // The radar belongs to the base through both Root and Owner, so it counts as part of
            // the human player rather than as a separate player.
            tower.Owner = root;
            // The radar's range is 10, a fixed value unlike the turret ranges, which mostly come
            // from a BuildItem.
            tower.Range = 10f;
            tower.x = 16;
            tower.y = 16;
            tower.ShadowOffset = 5f;
            tower.ShadowImage = Common.LocalImageBase + "radar_shadow_1.png";

            // add tower to base
            root.AddChildUnit(tower);

            // change the bar brush of the health control of base
            root._health.SetBarBrush(Application.Current.Resources["EnergyBarBlue"] as Brush);
            // The brush comes from the application resource EnergyBarBlue, and the cast with as
            // yields null if that resource is not a Brush. The bar is then sized to 64 by 6.
            root._health.SetSize(new Size(64,6));

            return root;
        }

        // ------------------------------------
        public static CpuPlayer CreateCpuPlayer() {
            // create base unit
            CpuPlayer root = new CpuPlayer(Common.LocalImageBase + "turret1", 1, 1);

            // set properties of base
            root.Root = root;
            // The CPU base uses the same self-ownership as the human base, but it gets no tower,
            // no shadow settings and no health bar changes.
            root.Owner = root;
            root.z = 8;

            return root;
        }

        /// <summary>
        /// The arguments map in order to CreateStaticUnit: weapon, root image 1, piece image 1,
        /// root shadow 4, piece shadow 6, range, piece offset 0, reload, targets, defense 0.04 and
        /// explosion scale 1.1. The images used are therefore turret1 and turret1b. Range is fixed
        /// at 150 here whatever item.Range holds, while reload still comes from the item.
        /// </summary>
        public static GameUnit CreateCannon(Player owner,
                               BuildItem item) {
            return CreateStaticUnit(
                owner, 
                WeaponType.CannonShell,
                1,
                1,
                4f,
                6f,
                150f,
                0,
                item.Reload,
                Targets.Ground,
                0.04,
                1.1,
                item);
        }
        /// <summary>
        /// Uses the turret2 body with a turret3b piece. Targets.All lets this turret engage both
        /// ground and air units.
        /// </summary>
        public static GameUnit CreateMissileTurret(Player owner,
                                          BuildItem item) {
            return CreateStaticUnit(
                owner,
                WeaponType.Rocket,
                2,
                3,
                4f,
                6f,
                item.Range,
                0,
                item.Reload,
                Targets.All,
                0.03,
                1.2,
                item);
        }
        /// <summary>
        /// Uses the turret2 body with a turret2b piece. It has the lowest turret defense used here
        /// (0.02) and a small explosion scale of 0.8.
        /// </summary>
        public static GameUnit CreateMachineGun(Player owner,
                                       BuildItem item) {
            return CreateStaticUnit(
                owner,
                WeaponType.MachineGun,
                2,
                2,
                4f,
                6f,
                item.Range,
                0,
                item.Reload,
                Targets.Ground,
                0.02,
                0.8,
                item);
        }
        /// <summary>
        /// The piece offset of -8 is passed to both Canvas.SetTop and Canvas.SetLeft, which shifts
        /// the turret4b piece 8 up and 8 left against the turret4 body. It is the only turret with
        /// a nonzero offset.
        /// </summary>
        public static GameUnit CreateBigCannon(Player owner,
                                      BuildItem item) {
            return CreateStaticUnit(
                owner,
                WeaponType.BigCannonShell,
                4,
                4,
                4f,
                6f,
                item.Range,
                -8f,
                item.Reload,
                Targets.Ground,
                0.02,
                1.3,
                item);
        }
        /// <summary>
        /// Uses the turret5 body and turret5b piece, ground targets only, with an explosion scale
        /// of 1.1.
        /// </summary>
        public static GameUnit CreateLaserCannon(Player owner,
                                        BuildItem item) {
            return CreateStaticUnit(
                owner,
                WeaponType.Laser,
                5,
                5,
                4f,
                6f,
                item.Range,
                0,
                item.Reload,
                Targets.Ground,
                0.02,
                1.1,
                item);
        }
        /// <summary>
        /// Pairs the turret2 body with a turret6b piece. Targets.Air restricts it to air units.
        /// </summary>
        public static GameUnit CreateAntiAir(Player owner,
                                    BuildItem item) {
            return CreateStaticUnit(
                owner,
                WeaponType.AntiAir,
                2,
                6,
                4f,
                6f,
                item.Range,
                0,
                item.Reload,
                Targets.Air,
                0.03,
                0.8,
                item);
        }
        /// <summary>
        /// Uses the turret7 body and turret7b piece, ground targets only.
        /// </summary>
        public static GameUnit CreatePlasmaCannon(Player owner,
                                        BuildItem item) {
           return CreateStaticUnit(
                owner,
                WeaponType.Plasma,
                7,
                7,
                4f,
                6f,
                item.Range,
                0,
                item.Reload, 
                Targets.Ground,
                0.04,
                1f,
                item);
        }
        /// <summary>
        /// From this factory down, the piece shadow offset drops from 6 to 3 while the root shadow
        /// stays at 4.
        /// </summary>
        public static GameUnit CreateFlameThrower(Player owner,
                                        BuildItem item) {
           return CreateStaticUnit(
                owner,
                WeaponType.Flame,
                8,
                8,
                4f,
                3.0f,
                item.Range,
                0,
                item.Reload,
                Targets.Ground,
                0.04,
                1,
                item);
        }
        /// <summary>
        /// Pairs the turret8 body with a turret11b piece and targets air units only.
        /// </summary>
        public static GameUnit CreateHeavyFlakker(Player owner, 
                                         BuildItem item) {
           return CreateStaticUnit(
                owner,
                WeaponType.Flakker,
                8,
                11,
                4f,
                3.0f,
                item.Range,
                0,
                item.Reload,
                Targets.Air,
                0.04,
                1f,
                item);
        }
        /// <summary>
        /// When the item's Type is Bomb, CreateStaticUnit collapses both canvases and flags the
        /// range visual as a bomb. It is the item's type that decides this, not the WeaponType
        /// passed here.
        /// </summary>
        public static GameUnit CreateBomb(Player owner, 
                                 BuildItem item) {
          return CreateStaticUnit(
                owner,
                WeaponType.Bomb,
                8,
                8,
                4f,
                3.0f,
                item.Range,
                0,
                item.Reload,
                Targets.All,
                0.04,
                1f,
                item);
        }
        /// <summary>
        /// Same layout as the bomb, but with WeaponType.EMP. Hiding happens only if item.Type is
        /// EMP, Bomb or Nuke.
        /// </summary>
        public static GameUnit CreateEMP(Player owner,
                                BuildItem item) {
          return CreateStaticUnit(
                owner,
                WeaponType.EMP,
                8,
                8,
                4f,
                3.0f,
                item.Range,
                0,
                item.Reload,
                Targets.All,
                0.04,
                1f,
                item);
        }
        /// <summary>
        /// Same images and numbers as the bomb and EMP, but with WeaponType.Nuke.
        /// </summary>
        public static GameUnit CreateNuke(Player owner,
                                 BuildItem item) {
         return CreateStaticUnit(
                owner,
                WeaponType.Nuke,
                8,
                8,
                4f,
                3.0f,
                item.Range,
                0,
                item.Reload,
                Targets.All,
                0.04,
                1f,
                item);
        }
        /// <summary>
        /// Passes exactly the same arguments as CreateNuke, including WeaponType.Nuke. The two
        /// results differ only through the BuildItem that is supplied.
        /// </summary>
        public static GameUnit CreateNukeShockWave(Player owner,
                                          BuildItem item) {
         return CreateStaticUnit(
                owner,
                WeaponType.Nuke,
                8,
                8,
                4f,
                3.0f,
                item.Range,
                0,
                item.Reload,
                Targets.All,
                0.04,
                1f,
                item);
        }
        
        /// <summary>
        /// Builds a two-part turret. The root carries type, defense, level and draw order, and the
        /// piece carries range, weapon and targets, then is added as the root's child. Image names
        /// come from the numbers: rootNo 4 and pieceNo 4 give turret4 and turret4b, with shadows
        /// turret4_shadow_1.png and turret4b_shadow_1.png. Both parts are built with 1 and 1 as
        /// their constructor counts.
        /// </summary>
        public static GameUnit CreateStaticUnit(Player owner,
                                       WeaponType weapon,
                                       int rootNo,
                                       int pieceNo,
                                       double rootShadowOffset,
                                       double pieceShadowOffset,
                                       double range,
                                       double pieceOffset,
                                       int reload,
                                       Targets targets,
                                       double defense,
                                       double explosionScale,
                                       BuildItem item) {
            // create root unit
            GameUnit root = new GameUnit(Common.LocalImageBase + "turret" + rootNo.ToString(), 1, 1);
            // create piece unit
            GameUnit piece = new GameUnit(Common.LocalImageBase + "turret" + pieceNo.ToString() + "b", 1, 1);

            // Records whether the item is a bomb-like type, and is handed on to CreateRangeVisual
            // at the end.
            bool isBomb = false;

            // For Bomb, EMP and Nuke items, both parts start with their main canvas collapsed.
            // Every other type keeps the default visibility.
            if ( item.Type == GameUnitType.Bomb ||
                 item.Type == GameUnitType.EMP ||
                 item.Type == GameUnitType.Nuke ) {
                isBomb = true;
                root.MainCanvasVisibility = Visibility.Collapsed;
                piece.MainCanvasVisibility = Visibility.Collapsed;
                }

            // set type of root
            root.Type = item.Type;

            // set properties of root
            root.Root = owner;
            // The root's Root is the owning player while its Owner is itself. The piece below also
            // points its Owner at this root, which gives a player, body, piece chain.
            root.Owner = root;
            root.ShadowOffset = rootShadowOffset;
            root.ShadowImage = Common.LocalImageBase + "turret" + rootNo.ToString() + "_shadow_1.png"; ;
            // Reload goes to both parts, but defense and Level 0 are set only on the root.
            root.ReloadSpeed = reload;
            root.Defense = defense;
            root.ExplosionScale = explosionScale;
            root.Level = 0;
            // Turrets sit at z 9, one above the player bases at 8.
            root.z = 9;

            // set properties of piece
            piece.Root = owner;
            piece.Owner = root;
            // The range must be set on the piece before the range visual is built, because
            // CreateRangeVisual reads piece.Range.
            piece.Range = range;
            // Weapon and targets live on the piece, not the root, so code looking for a turret's
            // weapon must look at its child.
            piece.WeaponType = weapon;
            piece.Targets = targets;
            piece.ShadowOffset = pieceShadowOffset;
            piece.ShadowImage = Common.LocalImageBase + "turret" + pieceNo.ToString() + "b_shadow_1.png"; ;
            piece.ReloadSpeed = reload;
            piece.ExplosionScale = explosionScale;
            // The same offset is used for top and left, so any shift is diagonal. With -8 the
            // piece moves 8 up and 8 left; with 0 its top-left matches the root's.
            Canvas.SetTop(piece, pieceOffset);
            Canvas.SetLeft(piece, pieceOffset);

            // add piece to root
            root.AddChildUnit(piece);

            // Done last so the visual uses the final range. The isBomb flag passes straight
            // through.
            root.CreateRangeVisual(piece.Range, isBomb);

            return root;
        }
        
        // ------------------------------------
        public static GameUnit CreateTank()
        {
            // Arguments in order are sprite name, frame count 4, frame delay 2, defense 0.5,
            // ground/air type, speed 0.7, collision rectangle, explosion scale 1.2 and unit type.
            return CreateMovingUnit("tank",
                       4,
                       2,
                       0.5,
                       Targets.Ground,
                       0.7,
                       new Rect(3,2,26,28),
                       1.2,
                       GameUnitType.Tank1);
        }
        /// <summary>
        /// Differs from the first tank only in sprite, defense 0.58, speed 0.6 and unit type.
        /// </summary>
        public static GameUnit CreateTank2()
        {
            return CreateMovingUnit("tank2",
                       4,
                       2,
                       0.58,
                       Targets.Ground,
                       0.6,
                       new Rect(3,2,26,28),
                       1.2,
                       GameUnitType.Tank2);
        }
        /// <summary>
        /// Uses a single-frame sprite and a smaller box. Rect(0,2,16,22) gives corners (0,2),
        /// (16,2), (0,24) and (16,24). Defense 0.13 gives strength 0.065.
        /// </summary>
        public static GameUnit CreateTank3()
        {
            return CreateMovingUnit("tank3",
                       1,
                       1,
                       0.13,
                       Targets.Ground,
                       0.7,
                       new Rect(0,2,16,22),
                       1,
                       GameUnitType.Tank3);
        }
        /// <summary>
        /// Same frames, box and scale as the first tank, with defense 0.60.
        /// </summary>
        public static GameUnit CreateTank4()
        {
            return CreateMovingUnit("tank4",
                       4,
                       2,
                       0.60,
                       Targets.Ground,
                       0.7,
                       new Rect(3,2,26,28),
                       1.2,
                       GameUnitType.Tank4);
        }
        /// <summary>
        /// Uses a single frame and the lowest tank speed, 0.5, which doubles to 1.0 per axis.
        /// </summary>
        public static GameUnit CreateTank5()
        {
            return CreateMovingUnit("tank5",
                       1,
                       1,
                       0.62,
                       Targets.Ground,
                       0.5,
                       new Rect(3,2,26,28),
                       1.2,
                       GameUnitType.Tank5);
        }
        /// <summary>
        /// The fastest tank here, with speed 0.9 giving 1.8 per axis.
        /// </summary>
        public static GameUnit CreateTank6()
        {
            return CreateMovingUnit("tank6",
                       1,
                       1,
                       0.50,
                       Targets.Ground,
                       0.9,
                       new Rect(3,2,26,28),
                       1.2,
                       GameUnitType.Tank6);
        }
        /// <summary>
        /// Very low defense of 0.015, which halves to a strength of 0.0075, and a small 12 by 13
        /// collision box.
        /// </summary>
        public static GameUnit CreateBuggy1()
        {
            return CreateMovingUnit("buggy1",
                       1,
                       1,
                       0.015,
                       Targets.Ground,
                       0.7,
                       new Rect(0,2,12,13),
                       0.8,
                       GameUnitType.Buggy1);
        }
        /// <summary>
        /// Uses a square 25 by 25 box and the largest ground explosion scale, 1.3.
        /// </summary>
        public static GameUnit CreateBuggy2()
        {
            return CreateMovingUnit("buggy2",
                       1,
                       1,
                       0.52,
                       Targets.Ground,
                       0.6,
                       new Rect(0,2,25,25),
                       1.3,
                       GameUnitType.Buggy2);
        }
        /// <summary>
        /// A ground launcher that still gets a machine gun weapon, since CreateMovingUnit sets the
        /// weapon for every unit.
        /// </summary>
        public static GameUnit CreateLauncher1()
        {
            return CreateMovingUnit("launcher1",
                       1,
                       1,
                       0.5,
                       Targets.Ground,
                       0.7,
                       new Rect(3,2,26,28),
                       1,
                       GameUnitType.Launcher1);
        }
        /// <summary>
        /// Uses a narrow 13 by 18 box with defense 0.125.
        /// </summary>
        public static GameUnit CreateMiscUnit1()
        {
            return CreateMovingUnit("misc1",
                       1,
                       1,
                       0.125,
                       Targets.Ground,
                       0.9,
                       new Rect(0,2,13,18),
                       0.9,
                       GameUnitType.MiscUnit1);
        }
        /// <summary>
        /// Uses a 20 by 28 box, defense 0.60 and speed 0.6.
        /// </summary>
        public static GameUnit CreateMiscUnit2()
        {
            return CreateMovingUnit("misc2",
                       1,
                       1,
                       0.60,
                       Targets.Ground,
                       0.6,
                       new Rect(0,2,20,28),
                       1.1,
                       GameUnitType.MiscUnit2);
        }
        /// <summary>
        /// Speed 1.15 doubles to 2.3 per axis, with almost no defense (0.01).
        /// </summary>
        public static GameUnit CreateTrike1()
        {
            return CreateMovingUnit("trike1",
                       1,
                       1,
                       0.01,
                       Targets.Ground,
                       1.15,
                       new Rect(3,2,26,28),
                       0.8,
                       GameUnitType.Trike1);
        }
        /// <summary>
        /// Targets.Air makes CreateMovingUnit give this unit a shadow offset of 10 and z 9999.
        /// </summary>
        public static GameUnit CreateGlider()
        {
            return CreateMovingUnit("plane1",
                       1,
                       1,
                       0.02,
                       Targets.Air,
                       1.1,
                       new Rect(3,2,26,28),
                       0.9,
                       GameUnitType.Glider);
        }
        /// <summary>
        /// The fastest unit here, with speed 1.5 giving 3.0 per axis. It is an air unit.
        /// </summary>
        public static GameUnit CreateFighter()
        {
            return CreateMovingUnit("plane2",
                       1,
                       1,
                       0.125,
                       Targets.Air,
                       1.5,
                       new Rect(3,2,26,28),
                       1.1,
                       GameUnitType.Fighter);
        }
        /// <summary>
        /// An air unit with defense 0.25, so strength 0.125, and speed 1.4.
        /// </summary>
        public static GameUnit CreateStealth()
        {
            return CreateMovingUnit("plane3",
                       1,
                       1,
                       0.25,
                       Targets.Air,
                       1.4,
                       new Rect(3,2,26,28),
                       1.1,
                       GameUnitType.Stealth);
        }
        /// <summary>
        /// Has the lowest defense of any unit here (0.009) and the smallest explosion scale (0.6).
        /// </summary>
        public static GameUnit CreateBike1()
        {
            return CreateMovingUnit("bike1",
                       1,
                       1,
                       0.009,
                       Targets.Ground,
                       1.2,
                       new Rect(3,2,26,28),
                       0.6,
                       GameUnitType.Bike1);
        }


        /// <summary>
        /// Builds a single looping, moving unit. Every unit built here gets a machine gun and a
        /// range of 10000, whatever is passed in. Strength, shadow and draw order are all derived
        /// from the arguments rather than passed directly.
        /// </summary>
        public static GameUnit CreateMovingUnit(string baseName,
                                        int frameCount,
                                        int frameDelay,
                                        double defense,
                                        Targets groundAirType,
                                        double speed,
                                        Rect collisionPoints,
                                        double explosionScale,
                                        GameUnitType type)
        {
            // Frame count and frame delay go straight to the constructor, and LoopState.Loop then
            // makes the animation repeat.
            GameUnit root = new GameUnit(Common.LocalImageBase + baseName, frameCount, frameDelay);
            root.Type = type;
            root.LoopState = LoopState.Loop;
            root.MovementType = GameUnitMovementType.Moving;
            root.WeaponType = WeaponType.MachineGun;
            root.GroundAirType = groundAirType;
            // Speed is doubled on both axes, so a speed of 0.7 becomes (1.4, 1.4).
            root.Speed = new Point(speed*2,speed*2);
            // The four corners go in the order top-left, top-right, bottom-left, bottom-right.
            // Rect(3,2,26,28) has Right 29 and Bottom 30, giving (3,2), (29,2), (3,30) and
            // (29,30).
            root.CollisionPoints = new Point[4];
            root.CollisionPoints[0] = new Point(collisionPoints.Left, collisionPoints.Top);
            root.CollisionPoints[1] = new Point(collisionPoints.Right, collisionPoints.Top);
            root.CollisionPoints[2] = new Point(collisionPoints.Left, collisionPoints.Bottom);
            root.CollisionPoints[3] = new Point(collisionPoints.Right, collisionPoints.Bottom);
            root.Defense = defense;
            // Strength is always half of defense; for example 0.5 gives 0.25.
            root.Strength = defense*0.5;
            root.Range = 10000;
            // NextDouble returns a value in [0,1), so the scale gets a jitter below 0.01. A base
            // of 1.2 ends between 1.2 and 1.21.
            root.ExplosionScale = explosionScale + Common.Random.NextDouble()*0.01;
            // Air units cast their shadow 10 away and ground units 2 away.
            root.ShadowOffset = groundAirType == Targets.Air ? 10 : 2;
            root.ShadowImage = Common.LocalImageBase + baseName + "_shadow_1.png";
            // Air units get z 9999 and ground units 9, the same as turrets.
            root.z = groundAirType == Targets.Air ? 9999 : 9;
            // Each unit is returned fully transparent, so it stays invisible until its Opacity is
            // raised.
            root.Opacity = 0;

            return root;
        }
    }
}
