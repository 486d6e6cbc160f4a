/*
 * Declares the shared enumerations the component classes use to describe sound and music state,
 * blending, explosions, unit and weapon kinds, grid cell contents, animation playback, movement,
 * computer-player behaviour, power-ups and targeting. Every enum uses default int values counting
 * up from 0 in declaration order.
 */
using System;
namespace SuperTowerDefense.Components
{
    public enum MusicState
    {
        Stopped,
        FadingIn,
        Playing,
        FadingOut
    }
    public enum BlendMode
    {
        AlphaBlend,
        Additive,
        Subtractive,
        None
    }
    public enum ExplosionType
    {
        Normal,
        Bullet
    }
    public enum SoundType
    {
        CannonShell,
        BigCannonShell,
        Rocket,
        MachineGun,
        Flame,
        Laser,
        Plasma,
        AntiAir,
        Flakker,
        Explosion,
        Hit
    }
    public enum GameUnitMovementType
    {
        Static,
        Moving
    }
    /// <summary>
    /// AttackWave parses XML Type attributes against these names case-insensitively. It gives a
    /// score and money value to the members from Tank1 through Stealth; None, Base and the members
    /// after Stealth fall to its default case. Enum.Parse also accepts numeric strings, so
    /// inserting or reordering members changes what a numeric Type value selects.
    /// </summary>
    public enum GameUnitType
    {
        None,
        Base,
        Tank1,
        Tank2,
        Tank3,
        Tank4,
        Tank5,
        Tank6,
        Buggy1,
        Buggy2,
        Launcher1,
        Trike1,
        MiscUnit1,
        MiscUnit2,
        Bike1,
        Glider,
        Fighter,
        Stealth,
        Cannon,
        MissileTurret,
        MachineGun,
        BigCannon,
        LaserCannon,
        AntiAir,
        PlasmaCannon,
        FlameThrower,
        HeavyFlakker,
        Bomb,
        EMP,
        Nuke
    }
    /// <summary>
    /// Describes what occupies one grid cell; Empty is first and is therefore the default value of
    /// the type.
    /// </summary>
    public enum GridElement
    {
        Empty,
        Object,
        CampSite,
        Destructable,
        Bonus,
        Player,
        Unit
    }
    public enum LoopState
    {
        PlayOnce,
        Loop
    }
    public enum PlayState
    {
        Stopped,
        Forward,
        Backward
    }
    public enum Moving
    {
        None,
        Left,
        Right,
        Forward,
        Backward
    }
    public enum CpuState
    {
        Tracking,
        Moving,
        Engaged,
        Camping,
        SeekingTarget
    }
    public enum PowerupType
    {
        Speed,
        Rocket,
        Energy,
        Wheel,
        Shield
    }
    public enum Targets
    {
        None,
        Ground,
        Air,
        All
    }
    /// <summary>
    /// Kept as its own list next to SoundType, and its members are not in the same order, so the
    /// two cannot be converted by number.
    /// </summary>
    public enum WeaponType
    {
        None,
        CannonShell,
        BigCannonShell,
        Rocket,
        MachineGun,
        Laser,
        Plasma,
        AntiAir,
        Flame,
        Flakker,
        Bomb,
        EMP,
        Nuke,
        NukeShockWave
    }
    public enum AngleDifference
    {
        Same,
        Less,
        More
    }
    public enum TargetMovePosition
    {
        Close,
        Medium,
        Far
    }
}
