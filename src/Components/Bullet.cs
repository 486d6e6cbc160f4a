/*
 * Models a projectile that homes on its target every tick, plus static tables of speed and power
 * per weapon type. The Type setter decides whether the sprite turns to face the target, and
 * MoveNoChecks points Direction at Target.Center before calling Move. Update counts the bullet,
 * moves it and deletes it once it has lived more than 200 ticks. PrepareForRecycling and Recycle
 * clear references and restore movement defaults so a pooled bullet can be reused.
 */
using System;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Controls;

namespace SuperTowerDefense.Components
{
    public class Bullet : GameVisual
    {
        private WeaponType _type;

        public WeaponType Type
        {
            get
            {
                return _type;
            }
            set
            {
                _type = value;

                // Only big cannon shells, rockets, lasers and plasma rotate toward the target;
                // every other type keeps its current rotation.
                switch (value)
                {
                    case WeaponType.BigCannonShell:
                    case WeaponType.Rocket:
                    case WeaponType.Laser:
                    case WeaponType.Plasma:
                        _applyRotation = true;
                        break;
                    default:
                        _applyRotation = false;
                        break;
                }
            }
        }

        public GameUnit Owner { get; set; }
        public double Strength { get; set; }
        public Destructable Target { get; set; }
        public double TargetAngle { get; set; }
        /// <summary>
        /// Converts between pixel x and a 32-pixel grid cell offset by one cell: x = 0 gives GridX
        /// 1, x = 64 gives 3, and setting GridX 3 puts x back at 64.
        /// </summary>
        public int GridX { get { return (int)Math.Round((x + 32) / 32); } set { x = (value * 32) - 32; } }
        public int GridY { get { return (int)Math.Round((y + 32) / 32); } set { y = (value * 32) - 32; } }

        public bool DestroyOnImpact { get; set; }

        private bool _applyRotation;

        /// <summary>
        /// Defaults are four move steps, strength 0.5, no owner or target, and removal on impact.
        /// </summary>
        public Bullet(string image, int count, int frameDelay)
            : base(image, count, frameDelay)
        {
            Owner = null;
            MoveSteps = 4;
            Strength = 0.5;
            Target = null;
            TargetAngle = 0;

            DestroyOnImpact = true;
            UpdateZ();
        }

        /// <summary>
        /// Drops the Owner and Target references so a pooled bullet keeps no objects alive.
        /// </summary>
        public override void PrepareForRecycling()
        {
            base.PrepareForRecycling();
            Owner = null;
            Target = null;
        }

        /// <summary>
        /// Restores the movement state and the lifetime counter, so a reused bullet gets a full 200
        /// ticks again.
        /// </summary>
        public override void Recycle()
        {
            base.Recycle();
            MoveSteps = 4;
            PlayState = PlayState.Forward;
            Direction = new Point(0, 0);
            TurningSpeed = 1;
            _ticksAlive = 0;
        }

        /// <summary>
        /// Lookup of travel speed per weapon type; bombs, EMP, nukes and shock waves return 0, and
        /// unlisted types fall back to 2.
        /// </summary>
        public static double GetWeaponSpeed(WeaponType type)
        {
            switch (type)
            {
                case WeaponType.MachineGun:
                    return 14;
                case WeaponType.Rocket:
                    return 10;
                case WeaponType.CannonShell:
                    return 10;
                case WeaponType.BigCannonShell:
                    return 14;
                case WeaponType.Laser:
                    return 16;
                case WeaponType.Plasma:
                    return 20;
                case WeaponType.AntiAir:
                    return 16;
                case WeaponType.Flame:
                    return 3;
                case WeaponType.Flakker:
                    return 16;
                case WeaponType.Bomb:
                    return 0;
                case WeaponType.EMP:
                    return 0;
                case WeaponType.Nuke:
                    return 0;
                case WeaponType.NukeShockWave:
                    return 0;
                default:
                    return 2;
            }
        }

        /// <summary>
        /// Lookup of damage per weapon type, from 0.005 for flame up to 10 for a nuke; EMP returns
        /// 0 and unlisted types fall back to 2.
        /// </summary>
        public static double GetWeaponPower(WeaponType type)
        {
            switch (type)
            {
                case WeaponType.MachineGun:
                    return 0.0175;
                case WeaponType.Rocket:
                    return 0.3;
                case WeaponType.CannonShell:
                    return 0.07;
                case WeaponType.BigCannonShell:
                    return 0.112;
                case WeaponType.Laser:
                    return 0.08;
                case WeaponType.Plasma:
                    return 0.2;
                case WeaponType.AntiAir:
                    return 0.35;
                case WeaponType.Flame:
                    return 0.005;
                case WeaponType.Flakker:
                    return 0.5;
                case WeaponType.Bomb:
                    return 2;
                case WeaponType.EMP:
                    return 0;
                case WeaponType.Nuke:
                    return 10;
                case WeaponType.NukeShockWave:
                    return 2;
                default:
                    return 2;
            }
        }

        public override void Update()
        {
            // Compares the low five bits of Index with Common.UpdateNibble, so bullets whose Index
            // values differ by a multiple of 32 get the same result on a given tick.
            UpdateThisTurn = ((Index & 31) == Common.UpdateNibble);

            Common.BulletsUpdated++;
            MoveNoChecks();
            _ticksAlive++;

            // The counter passes 200 on the 201st update, and the bullet is then deleted whether
            // or not it has hit anything.
            if (_ticksAlive > 200)
            {
                Delete();
            }
        }

        protected int _ticksAlive = 0;

        /// <summary>
        /// Target must be set before the first update, because Target.Center is read on every call
        /// and the bullet re-aims each tick.
        /// </summary>
        public virtual void MoveNoChecks()
        {
            if (_applyRotation)
                Rotation = Common.CalculateAngle(new Point(x, y), Target.Center);

            Direction = Common.GetDirectionBetweenPoints(new Point(x, y), Target.Center);
            Move();
        }

        /// <summary>
        /// Owner must be set; machine-gun bullets get a 0.3 scale and every other weapon type keeps
        /// 1.0.
        /// </summary>
        public double GetExplosionScale()
        {
            double scale = 1.0;

            switch (Owner.WeaponType)
            {
                case WeaponType.MachineGun:
                    scale = 0.3;
                    break;
            }

            return scale;
        }

        /// <summary>
        /// The base bullet does nothing on impact; subclasses may override this.
        /// </summary>
        public virtual void Explode(GameVisual hit)
        {
        }

        /// <summary>
        /// Bullets use a fixed z of 9999 instead of a value derived from their position.
        /// </summary>
        public override void UpdateZ()
        {
            z = 9999;
        }
    }
}
