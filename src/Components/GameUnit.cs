using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Liquid.Components;

namespace SuperTowerDefense.Components
{
    public class GameUnit : CharacterEx
    {
        public List<Point> Path
        {
            get { return _path; }
        }

        public double TurningSpeedX
        {
            get { return (TurningSpeed + 2) * 2; }
        }

        public GameUnitType Type { get; set; }

        public GameUnitMovementType MovementType { get; set; }

        public Targets GroundAirType { get; set; }

        public Targets Targets { get; set; }

        public CpuState State { get; set; }

        public int PickNewEnemySpeed { get; set; }
        public int StayOnPathTime { get; set; }
        public int MoveAndFire { get; set; }
        public int ConsecutiveFiring { get; set; }
        public int MaxFiringAtCurrentTarget { get; set; }
        public int ChanceGrabPowerups { get; set; }
        public int ChanceShootDestructibles { get; set; }
        public int ChanceGetOtherPlayers { get; set; }
        public int ChanceRetaliate { get; set; }
        public List<GameUnit> ChildUnits { get; set; }

        public double Range { get; set; }

        public GameUnit Owner { get; set; }

        public GameUnit Root { get; set; }

        public int WaveNo { get; set; }

        public int UnitNo { get; set; }

        public bool FirstPath { get; set; }

        public BuildItem BuildItem { get; set; }

        public int Kills { get; set; }

        public int Level
        {
            get { return _level; }
            set
            {
                _level = value;
                if (_level >= 9) _level = 9;
                _health.MaxValue = _level + 1;
                _lv.Text = (_level + 1).ToString();
                UpdateLvPosition();
            }
        }


        public override int ReloadSpeed
        {
            get
            {
                switch (Type)
                {
                    case GameUnitType.MachineGun:
                    case GameUnitType.FlameThrower:
                        {
                            return base.ReloadSpeed;
                        }
                    default:
                        {
                            return base.ReloadSpeed - _level;
                        }
                }
            }
            set
            {
                base.ReloadSpeed = value;
            }
        }

        public override double Defense
        {
            get { return base.Defense; }
            set
            {
                base.Defense = value;
            }
        }

        public double ExplosionScale { get; set; }

        public int EmpTicks { get; set; }

        public event GameVisualEventHandler SelectEnemy;
        public event GameVisualEventHandler CheckExists;
        public event GameVisualEventHandler CanSeeTarget;
        public event GameVisualEventHandler ShouldAttackStaticUnit;
        public event GameVisualEventHandler CheckCellIsEmpty;

        #region Privates

        List<Point> _path = new List<Point>();
        private double _speedMod = 1;
        private int _level = 1;
        int _hiddenTimer = 1;
        private double _targetAngle;
        private bool _hasTargetToMoveTo;
        private int _timeOnPath;
        private bool _canSeeTargetCalculated;
        private Grid _rangeVisual;
        private int _stopWaitTimer;
        private Target _selected;


        #endregion

        public GameUnit(string image, int count, int frameDelay)
            : base(image, count, frameDelay)
        {
            Type = GameUnitType.None;
            MovementType = GameUnitMovementType.Static;
            GroundAirType = Targets.Ground;
            Targets = Targets.Ground;
            State = CpuState.Tracking;
            ChildUnits = new List<GameUnit>();
            Range = 100;
            Owner = null;
            Root = null;
            Defense = 0.02;
            FirstPath = true;
            BuildItem = null;
            ExplosionScale = 1;
            EmpTicks = 0;
            _selected = new Target();
            _selected.Visibility = Visibility.Collapsed;
            _selected.SetImage(Common.LocalImageBase + "fSelectedFriend.png");
            _selected.CacheMode = new BitmapCache();
            Children.Add(_selected);
        }

        public void AddKill()
        {
            Kills++;
            if (Kills % 50 == 0)
            {
                Level++;
            }
        }

        public void SetWaitTime()
        {
            _stopWaitTimer = 30 - (int)(Speed.X * 5);

            if (_stopWaitTimer <= 5) _stopWaitTimer = 5;
        }

        public void SetSelected(bool selected)
        {
            if (_selected != null)
            {
                if (selected)
                {
                    _selected.Visibility = Visibility.Visible;
                }
                else
                {
                    _selected.Visibility = Visibility.Collapsed;
                }
            }
        }

        public override void Dispose()
        {
            base.Dispose();

            foreach (GameUnit unit in ChildUnits)
            {
                unit.Dispose();
            }

            ChildUnits.Clear();
            Path.Clear();

            Owner = null;
            Root = null;
            BuildItem = null;

            if (_rangeVisual != null)
            {
                _rangeVisual.CacheMode = null;
                _rangeVisual.Children.Clear();
                _rangeVisual = null;
            }

            _selected.CacheMode = null;
            _selected.Dispose();
            _selected = null;
        }

        public void CreateRangeVisual(double range, bool createTarget)
        {
            _rangeVisual = new Grid()
            {
                Visibility = Visibility.Collapsed,
                Width = range * 2,
                Height = range * 2
            };

            Ellipse ellippse = new Ellipse()
            {
                Fill = null,
                StrokeThickness = 2
            };
            _rangeVisual.Children.Add(ellippse);

            if (createTarget)
            {
                var rle = new Rectangle()
                {
                    Fill = null,
                    StrokeThickness = 0,
                    Height = 1,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Center
                };

                var rlw = new Rectangle()
                {
                    Fill = null,
                    StrokeThickness = 0,
                    Width = 1,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Stretch
                };

                _rangeVisual.Children.Add(rle);
                _rangeVisual.Children.Add(rlw);
            }

            SetRangeMarkerType(true);

            _rangeVisual.CacheMode = new BitmapCache();

            Children.Insert(0, _rangeVisual);
        }

        public void SetRangeMarkerType(bool green)
        {
            Ellipse ellippse = _rangeVisual.Children[0] as Ellipse;

            if (green)
            {
                ellippse.Stroke = Application.Current.Resources["RangerBorderGreen"] as Brush;
            }
            else
            {
                ellippse.Stroke = Application.Current.Resources["RangerBorderRed"] as Brush;
            }

            if (_rangeVisual.Children.Count > 1)
            {
                Rectangle rle = _rangeVisual.Children[1] as Rectangle;
                Rectangle rlw = _rangeVisual.Children[2] as Rectangle;
                if (green)
                {
                    rle.Fill = Application.Current.Resources["RangerBorderGreen"] as Brush;
                    rlw.Fill = Application.Current.Resources["RangerBorderGreen"] as Brush;
                }
                else
                {
                    rle.Fill = Application.Current.Resources["RangerBorderRed"] as Brush;
                    rlw.Fill = Application.Current.Resources["RangerBorderRed"] as Brush;
                }
            }
        }

        public void AddChildUnit(GameUnit unit)
        {
            ChildUnits.Add(unit);
            unit.HealthVisibility = Visibility.Collapsed;
            Children.Add(unit);
        }

        public override void UpdateZ()
        {
            if (GroundAirType != Targets.Air)
            {
                base.UpdateZ();
            }
            else
            {
                z = 9999;
            }
        }

        protected void UpdateHiddenState()
        {
            if (_hiddenTimer > 0)
            {
                _hiddenTimer--;

                if (_hiddenTimer <= 0)
                {
                    Opacity = 1;
                }
            }
        }

        public override void Update()
        {
            UpdateHiddenState();

            UpdateThisTurn = TurnToUpdate();

            if (EmpTicks > 0)
            {
                SpeedMod = 0.25;
                EmpTicks--;
                if (EmpTicks <= 0)
                {
                    SpeedMod = 1;
                }
            }

            switch (MovementType)
            {
                case GameUnitMovementType.Static:
                    {
                        if (Owner == this)
                        {
                            UpdateHealth();
                            ChildUnits[0].UpdateChild();
                            return;
                        }
                    }
                    break;
            }

            if (!IsDead)
            {
                //Wait after shooting
                if (_stopWaitTimer > 0)
                {
                    _stopWaitTimer--;
                }
                else
                {
                    switch (MovementType)
                    {
                        case GameUnitMovementType.Static:
                            {
                                CalculateTracking();
                            }
                            break;

                        case GameUnitMovementType.Moving:
                            {
                                switch (GroundAirType)
                                {
                                    case Targets.Ground:
                                        {
                                            CalculateMoveGround();
                                        }
                                        break;

                                    case Targets.Air:
                                        {
                                            CalculateMoveAir();
                                        }
                                        break;
                                }
                            }
                            break;
                    }
                    if (!IsDead)
                    {
                        UpdateFiring();
                        UpdateHealth();

                        UpdateFrame();
                    }
                }
            }

            UpdateZ();
        }

        public void UpdateChild()
        {
            UpdateHiddenState();
            CalculateTracking();
            UpdateFiring();
        }

        public void CalculateTracking()
        {
            Common.StaticUnitsUpdated++;

            //No targeting system?
            if (WeaponType == WeaponType.None)
                return;

            //We have a target?
            if (Enemy != null)
            {
                //Is the target dead?
                if (!Enemy.IsDead)
                {
                    double distance;
                    if (Owner.UpdateThisTurn)
                    {
                        distance = Common.GetDistanceBetweenPoints(Owner.x, Owner.y, Enemy.x, Enemy.y);

                        if (distance >= Range)
                        {
                            Enemy = null;
                            return;
                        }
                    }

                    _targetAngle = Common.CalculateAngle(Owner.Center, Enemy.Center);
                    double diff = Common.CalculateDifferenceBetweenAngles(Rotation, _targetAngle);
                    if (diff > TurningSpeedX)
                    {
                        Rotation += TurningSpeedX;
                    }
                    else if (diff < -TurningSpeedX)
                    {
                        Rotation -= TurningSpeedX;
                    }
                    else
                    {
                        Rotation = _targetAngle;
                        Fire(false);
                    }
                }
                else
                {
                    //The creep is dead
                    SetEnemy(null);
                }
            }
            else
            {
                //Select a new target
                if (Owner.UpdateThisTurn)
                {
                    PickNewEnemy();
                }
            }
        }

        public override void EnemyDied()
        {
            //Creep is dead
            Enemy = null;

            PickNewEnemy();

            //Give player kills
            if (Owner != null)
            {
                Owner.AddKill();
            }
        }

        public override void SetEnemy(Destructable enemy)
        {
            _canSeeTargetCalculated = false;
            base.SetEnemy(enemy);
        }

        public void PickNewEnemy()
        {
            if (SelectEnemy != null)
            {
                GameVisualEventArgs e = new GameVisualEventArgs();
                SelectEnemy(this, e);
                _canSeeTargetCalculated = false;
            }
        }

        public void SetPath(CellRef endCell)
        {
            CellRef node = endCell;
            if (endCell == null)
            {
                //Target is unreachable
                ChangeState(CpuState.Tracking);
            }

            _path.Clear();

            while (node != null)
            {
                _path.Insert(0, new Point(node.X * 32 - 32, node.Y * 32 - 32));
                node = node.Parent;
            }

            if (FirstPath && _path.Count > 0)
            {
                x = _path[0].X;
                y = _path[0].Y;

                if (_path.Count > 1)
                {
                    Rotation = Common.CalculateAngle(new Point(x, y), _path[1]);
                    _targetAngle = Rotation;
                    Direction = GetDirection(new Point(0, -1));
                }

                FirstPath = false;
            }

            if (_path.Count > 1) _path.RemoveAt(0);

            MoveToNewTarget();
        }

        public void MoveToNewTarget()
        {
            _hasTargetToMoveTo = true;
            _timeOnPath = 0;
            ChangeState(CpuState.Moving);
            Start();
        }

        public void CalculateMoveAir()
        {
            CalculateMoveGround();
        }

        public void CalculateMoveGround()
        {
            Common.MovingUnitsUpdated++;

            if (_path.Count == 0)
            {
                //Reached the end
                PickNewEnemy();
            }
            else
            {
                double diff = 0;

                //See if unit is facing the location of the next waypoint
                if (Rotation != _targetAngle)
                {
                    diff = Common.CalculateDifferenceBetweenAngles(Rotation, _targetAngle);

                    if (diff > 0.0001 || diff < -0.0001)
                    {
                        Direction = GetDirection(new Point(0, -1));
                    }
                }

                Point nextPosition;

                if (!IsStopped)
                {
                    //Get the next position based on the current heading
                    nextPosition = GetNextPosition(new Point(0, -1), Rotation, false);

                    if (IsDead)
                    {
                        //Sold during an event
                        return;
                    }

                    x = nextPosition.X;
                    y = nextPosition.Y;
                }

                if (diff > 20)
                {
                    Rotation += 20;
                    _speedMod = 0.1;
                }
                else if (diff < -20)
                {
                    Rotation -= 20;
                    _speedMod = 0.1;
                }
                else
                {
                    _speedMod = 1;
                    Rotation = _targetAngle;

                    if (_path.Count > 0)
                    {
                        //Ask if it's ok to move
                        GameVisualEventArgs cellEvent = new GameVisualEventArgs();
                        CheckCellIsEmpty(this, cellEvent);

                        if (!cellEvent.Cancel)
                        {
                            //Move
                            if (_path.Count > 0)
                            {
                                _targetAngle = Common.CalculateAngle(new Point(x, y), _path[0]);

                                if (IsStopped) Start();
                            }
                        }
                        else
                        {
                            //Stop
                            if (ShouldAttackStaticUnit != null) ShouldAttackStaticUnit(this, null);
                            Stop();
                        }
                    }
                }

                if (Direction.X != 0 || Direction.Y != 0)
                {
                    Acceleration += 0.05;

                    if (Acceleration > 1) Acceleration = 1;
                }
            }
        }

        public void SelectNextTarget(List<GameUnit> targets)
        {
            if (targets.Count > 0)
            {
                SetEnemy(targets[0]);
            }
        }

        protected override Point GetNextPosition(Point dir, double rotation, bool forcedCheck)
        {
            Point outPosition = new Point(x, y);

            Point newPosition;

            GameVisualEventArgs ev = new GameVisualEventArgs();
            bool canMove;

            double dx = Direction.X * (Speed.X * SpeedMod * Acceleration) * _speedMod * 0.25;
            double dy = Direction.Y * (Speed.Y * SpeedMod * Acceleration) * _speedMod * 0.25;

            newPosition = new Point(x + dx, y + dy);
            canMove = CheckPosition(ref newPosition, 1);

            if (canMove)
            {
                newPosition = new Point(newPosition.X + dx, newPosition.Y + dy);
                canMove = CheckPosition(ref newPosition, 1);
                if (canMove)
                {
                    newPosition = new Point(newPosition.X + dx, newPosition.Y + dy);
                    canMove = CheckPosition(ref newPosition, 1);

                    if (canMove)
                    {
                        newPosition = new Point(newPosition.X + dx, newPosition.Y + dy);
                        canMove = CheckPosition(ref newPosition, 1);
                    }
                }
            }

            if (IsDead) return outPosition;

            ev.NewPosition = newPosition;
            RaiseCanCharacterMove(ev);

            if (canMove && !IsDead)
            {
                outPosition = new Point(newPosition.X, newPosition.Y);
                Rotation = rotation;
            }

            return outPosition;
        }


        public void SetRangeVisualState(Visibility visibility)
        {
            if (_rangeVisual != null)
            {
                _rangeVisual.Visibility = visibility;
            }
        }

        public int GetUpdateNibble()
        {
            if (Owner != null)
            {
                return Owner.Index & 3;
            }
            else
            {
                return 0;
            }
        }

        private bool TurnToUpdate()
        {
            return (Owner.Index & 15) == Common.UpdateNibble;
        }

        private void ChangeState(CpuState newState)
        {
            State = newState;
        }

        protected override void CannotFireTargetBlocked()
        {
            PickNewEnemy();
        }

        protected override bool CheckPosition(ref Point newPosition, double scope)
        {
            bool canMove = true;

            //First check if we are near a waypoint
            if (_path.Count > 0)
            {
                if (newPosition.X >= _path[0].X - 3)
                {
                    if (newPosition.X <= _path[0].X + 3)

                        if (newPosition.Y >= _path[0].Y - 3)
                        {
                            if (newPosition.Y <= _path[0].Y + 3)
                            {
                                //Set position to waypoint
                                newPosition.X = _path[0].X;
                                newPosition.Y = _path[0].Y;
                                _path.RemoveAt(0);
                                canMove = false;
                            }

                        }
                }
            }

            return canMove;
        }

        protected override void OnSizeChanged()
        {
            base.OnSizeChanged();
            UpdateRangeVisual();
            Canvas.SetLeft(_selected, -((40 - Width) * 0.5));
            Canvas.SetTop(_selected, -((40 - Height) * 0.5));
        }

        private void UpdateRangeVisual()
        {
            if (_rangeVisual != null)
            {
                Canvas.SetLeft(_rangeVisual, -((_rangeVisual.Width - Width) * 0.5));
                Canvas.SetTop(_rangeVisual, -((_rangeVisual.Height - Height) * 0.5));
            }
        }
    }
}
