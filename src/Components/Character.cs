/*
 * Adds health, firing, damage and stepwise movement to a destructible sprite, and reports each
 * stage to outside code through cancellable events. Each Update, while the character is alive,
 * counts down the reload timer and eases the health bar toward HP. Fire raises WeaponFire,
 * WeaponHit subtracts damage and calls Died once HP goes below zero, and CharacterDied can veto
 * hiding the character. GetNextPosition tries four quarter-steps, each vetted by CanCharacterMove
 * and CheckPosition, and returns the position without applying it; SetNewPosition then assigns x
 * and y and raises ItemCheck and CharacterMoved.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace SuperTowerDefense.Components
{
    //
    // Character - A character is a player or an enemy with health, a weapon and movement.
    //

    public class Character : Destructable
    {
        public event GameVisualEventHandler MoveStart, MoveEnd, CanCharacterMove, ItemCheck, CharacterMoved, WeaponFire, CharacterDied, CharacterSelected;
        /// <summary>
        /// Health bar drawn 8 pixels above the sprite; UpdateHealth animates its Value toward HP
        /// rather than setting it directly.
        /// </summary>
        public HealthBar _health;
        public TextBlock _lv;

        /// <summary>
        /// Ticks left before the next shot is allowed; Fire sets it to ReloadSpeed and UpdateFiring
        /// counts it down to zero.
        /// </summary>
        protected int LastFireCounter;
        protected int _speedPickups, _wheelPickups, _rocketPickups, _energyPickups, _shieldPickups;

        public int RocketPickups { get { return _rocketPickups; } }
        public int SpeedPickups { get { return _speedPickups; } }
        public int WheelPickups { get { return _wheelPickups; } }
        public int EnergyPickups { get { return _energyPickups; } }
        public int ShieldPickups { get { return _shieldPickups; } }
        public int ServerID { get; set; }

        public bool IsRemote { get; set; }
        public bool IsEnemy { get; set; }

        public double Acceleration { get; set; }
        public WeaponType WeaponType { get; set; }
        public Moving Moving { get; set; }

        public double HP { get; set; }
        public Destructable Enemy { get; set; }

        public Visibility HealthVisibility { get { return _health.Visibility; } set { _health.Visibility = value; } }
        public Visibility LevelVisibility { get { return _lv.Visibility; } set { _lv.Visibility = value; } }

        public virtual int ReloadSpeed { get; set; }

        protected bool IsStopped = true;

        public Character(string image, int count, int frameDelay)
            : base(image, count, frameDelay)
        {
            ServerID = -1;
            Index = 1;
            IsRemote = false;
            IsEnemy = true;
            ReloadSpeed = 0;

            _health = new HealthBar();
            _health.Value = 1.0;
            _health.CacheMode = new BitmapCache();
            Canvas.SetTop(_health, -8);
            Children.Add(_health);

            // Label drawn 12 pixels above the sprite, using the GameUnitText brush from the
            // application resources.
            _lv = new TextBlock { Foreground = Application.Current.Resources["GameUnitText"] as Brush, FontSize = 10.0, CacheMode = new BitmapCache() };
            Canvas.SetTop(_lv, -12);
            UpdateLvPosition();
            Children.Add(_lv);
        }

        /// <summary>
        /// The cache modes and references are cleared after the base dispose, and _health is
        /// disposed before it is nulled.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            _lv.CacheMode = null;
            _health.CacheMode = null;

            Enemy = null;

            _health.Dispose();

            _lv = null;
            _health = null;
        }

        public void UpdateLvPosition()
        {
            Canvas.SetLeft(_lv, 25);
        }

        /// <summary>
        /// HP starts at 1.0 and is then raised or lowered to the health bar's MaxValue when the bar
        /// exists, and the bar is filled to match.
        /// </summary>
        public override void Reset()
        {
            base.Reset();

            Speed = new Point(1.0, 1.0);
            IsDead = false;
            Acceleration = 0.1;
            HP = 1.0;
            if (_health != null)
            {
                HP = _health.MaxValue;
                _health.Value = _health.MaxValue;
            }
        }

        /// <summary>
        /// Handlers of CharacterDied can set Cancel to keep the character visible and alive;
        /// otherwise it is collapsed and marked dead, and Update then does nothing.
        /// </summary>
        public virtual void Died(object source)
        {
            GameVisualEventArgs args = new GameVisualEventArgs();
            args.Source = source; // Either Bullet or GameUnit.

            if (CharacterDied != null)
                CharacterDied(this, args);

            if (!args.Cancel)
            {
                Visibility = System.Windows.Visibility.Collapsed;
                IsDead = true;
            }
        }

        /// <summary>
        /// Casting to int drops the fraction toward zero, so a character stopped at 12.7 ends at
        /// 12.
        /// </summary>
        public virtual void Stop()
        {
            x = (int)x;
            y = (int)y;

            IsStopped = true;
        }

        public virtual void Start()
        {
            IsStopped = false;
        }

        public override void Update()
        {
            // A dead character is not updated at all, so its reload counter and health bar freeze.
            if (!IsDead)
            {
                base.Update();

                UpdateFiring();
                UpdateHealth();
            }
        }

        public void UpdateFiring()
        {
            if (LastFireCounter > 0)
            {
                LastFireCounter--;
            }
        }

        /// <summary>
        /// Moves the bar 0.05 per update toward HP and clamps so it never overshoots: with HP 0.6
        /// and the bar at 1.0 it reaches 0.6 after eight updates.
        /// </summary>
        public void UpdateHealth()
        {
            if (HP < _health.Value)
            {
                _health.Value -= 0.05;

                if (HP > _health.Value)
                {
                    _health.Value = HP;
                }
            }
            else if (HP > _health.Value)
            {
                _health.Value += 0.05;

                if (HP < _health.Value)
                {
                    _health.Value = HP;
                }
            }
        }

        /// <summary>
        /// A shot is tried only when the reload counter has reached zero; if a WeaponFire handler
        /// cancels, the counter is left alone and CannotFireTargetBlocked is called instead.
        /// </summary>
        public virtual bool Fire(bool speculative)
        {
            GameVisualEventArgs ea;
            bool ret = false;

            if (LastFireCounter <= 0)
            {
                ea = new GameVisualEventArgs();
                WeaponFire(this, ea);

                if (!ea.Cancel)
                {
                    LastFireCounter = ReloadSpeed;
                    ret = true;
                }
                else
                {
                    CannotFireTargetBlocked();
                }
            }

            return ret;
        }

        /// <summary>
        /// Bullets deal their Strength; a colliding unit deals its Strength times 3 against
        /// non-players or times 2 against a Player, with at least 0.1. Any other visual deals
        /// nothing.
        /// </summary>
        public virtual void WeaponHit(GameVisual hit)
        {
            double damage = 0;

            if (hit is Bullet)
                damage = (hit as Bullet).Strength;
            else if (hit is GameUnit)
            {
                GameUnit unit = (GameUnit)hit;

                damage = unit.Strength;

                if (!(this is Player))
                    damage *= 3.0;
                else
                    damage *= 2.0;

                if (damage < 0.1)
                    damage = 0.1;
            }

            // Example: a 0.5-strength bullet against Defense 0.1 and the base multiplier of 1.0
            // removes 0.45 HP.
            HP -= damage * (1 - Defense) * GetAdditionalDefense();

            // Only HP below zero counts as death; it is clamped to 0 and the hitting object is
            // passed to Died as the source.
            if (HP < 0)
            {
                HP = 0;
                Died(hit);
            }
        }

        /// <summary>
        /// Multiplier applied to all damage; the base returns 1.0 and subclasses may override it.
        /// </summary>
        public virtual double GetAdditionalDefense()
        {
            return 1.0;
        }

        public virtual void SetEnemy(Destructable enemy)
        {
            Enemy = enemy;
        }

        public virtual void EnemyDied()
        {
        }

        protected virtual void CannotFireTargetBlocked()
        {
        }

        /// <summary>
        /// The base accepts every position unchanged; subclasses may override it to adjust
        /// newPosition or reject the move.
        /// </summary>
        protected virtual bool CheckPosition(ref Point newPosition, double scope)
        {
            return true;
        }

        /// <summary>
        /// ItemCheck is raised before CharacterMoved, and both see the position already updated.
        /// </summary>
        protected void SetNewPosition(Point newPosition)
        {
            x = newPosition.X;
            y = newPosition.Y;

            if (ItemCheck != null)
                ItemCheck(this, new GameVisualEventArgs());

            if (CharacterMoved != null)
                CharacterMoved(this, new GameVisualEventArgs());
        }

        /// <summary>
        /// Returns the position that the character would move to givein the direction, rotation and a flag indicating whether
        /// or not collision checking should take place. If false is passed as the forcedCheck then collision checking will
        /// occur only if allowed for the target character.
        /// </summary>
        protected virtual Point GetNextPosition(Point dir, double rotation, bool forcedCheck)
        {
            Point oldPosition = new Point(x, y);
            Point newPosition = new Point(x, y);
            GameVisualEventArgs ea = new GameVisualEventArgs();
            bool result;

            // MoveStart and MoveEnd are invoked directly here, not through the null-checking Raise
            // helpers.
            MoveStart(this, new GameVisualEventArgs());

            // Loop through max available steps
            // Move character
            // Check if move is ok
            for (int i = 0; i < 4; i++)
            {
                // Each quarter-step starts from the last accepted position, so a rejected step
                // leaves the character where it was, and the later steps retry from that point.
                newPosition = new Point(oldPosition.X, oldPosition.Y);
                // The offset uses the Direction property, not dir; with Direction (1,0), Speed 1
                // and Acceleration 0.1 each step adds 0.025, so four accepted steps move 0.1.
                Point offset = new Point(Direction.X * (Speed.X * Acceleration) * 0.25, Direction.Y * (Speed.Y * Acceleration) * 0.25);
                newPosition.X += offset.X;
                newPosition.Y += offset.Y;

                // The same args object is reused for all four steps and Cancel is not cleared
                // here, so once a handler sets it the remaining steps are skipped unless a handler
                // clears it.
                ea.Index = i;
                ea.NewPosition = newPosition;
                ea.Direction = dir;
                ea.Offset = offset;
                ea.UseNewPosition = false;
                ea.ForcedCheck = forcedCheck;

                if (CanCharacterMove != null)
                {
                    CanCharacterMove(this, ea);
                }

                if (!ea.Cancel)
                {
                    result = CheckPosition(ref newPosition, 1.0);

                    if (result)
                    {
                        // Rotation is applied only when at least one step is accepted.
                        oldPosition = new Point(newPosition.X, newPosition.Y);
                        Rotation = rotation;
                    }
                }
            }

            MoveEnd(this, new GameVisualEventArgs());

            // Returns the last accepted position without moving the character; callers apply it
            // through SetNewPosition.
            return oldPosition;
        }

        /// <summary>
        /// Re-places the level label after any size change.
        /// </summary>
        protected override void OnSizeChanged()
        {
            base.OnSizeChanged();
            UpdateLvPosition();
        }

        protected void RaiseMoveStart(GameVisualEventArgs args)
        {
            if (MoveStart != null)
                MoveStart(this, args);
        }

        protected void RaiseMoveEnd(GameVisualEventArgs args)
        {
            if (MoveEnd != null)
                MoveEnd(this, args);
        }

        protected void RaiseCanCharacterMove(GameVisualEventArgs args)
        {
            if (CanCharacterMove != null)
                CanCharacterMove(this, args);
        }

        /// <summary>
        /// Marks the mouse event handled only when a CharacterSelected handler exists and did not
        /// cancel, so cancelling lets the click go on to other handlers.
        /// </summary>
        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            GameVisualEventArgs args = new GameVisualEventArgs();
            if (CharacterSelected != null)
            {
                CharacterSelected(this, args);

                // No further events of this type.
                if (!args.Cancel)
                    e.Handled = true;
            }
        }
    }
}
