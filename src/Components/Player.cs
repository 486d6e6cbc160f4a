/*
 * A player base that owns child units and an ordered list of attack waves. Update refreshes the
 * base's own state and then updates each child unit. UpdateUnitDeployments, which CpuPlayer calls
 * every tick, counts ticks down and raises DeployUnit for each unit of the current wave in turn.
 * It raises NewWave once a wave is used up. CreateNextUnit reads the current WaveNo and UnitNo, so
 * it builds the unit being deployed only when called inside a DeployUnit handler, before UnitNo
 * advances. GetWaveUnitImage maps a wave's unit type to an image name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace SuperTowerDefense.Components
{
    public class Player : GameUnit
    {
        public int Score { get; set; }
        public List<AttackWave> Waves { get; set; }

        private int _ticksTillNextDeploy;
        private int _ticksTillNextWave;

        /// <summary>
        /// Setting this also sets the deploy countdown to the same value, so the wave's first unit
        /// launches as the wave timer runs out.
        /// </summary>
        public int TicksUntilNextWave
        {
            get
            {
                return _ticksTillNextWave;
            }
            set
            {
                _ticksTillNextWave = value;
                _ticksTillNextDeploy = value;
            }
        }

        /// <summary>
        /// Both events are raised directly, so handlers must be attached before
        /// UpdateUnitDeployments first runs.
        /// </summary>
        public event EventHandler DeployUnit;
        public event EventHandler NewWave;

        public Player(string image, int count, int frameDelay)
            : base(image, count, frameDelay)
        {
            Waves = new List<AttackWave>();
            Type = GameUnitType.Base;
            Score = 0;
            Strength = 1.0;
            Money = 0;
            WaveNo = 0;
            UnitNo = 0;
            // Without a call to TicksUntilNextWave, the first unit deploys 50 ticks after the
            // first call to UpdateUnitDeployments.
            _ticksTillNextDeploy = 50;
            _ticksTillNextWave = 0;
        }

        public override void WeaponHit(GameVisual hit)
        {
            base.WeaponHit(hit);
        }

        public override void Update()
        {
            UpdateHiddenState();
            UpdateEnergyRecovery();
            UpdateHealth();
            UpdateFrame();

            // Child units are updated only from here, so they advance only while their player is
            // updated.
            foreach (GameUnit unit in ChildUnits)
            {
                unit.Update();
            }

            UpdateZ();
        }

        public void UpdateUnitDeployments()
        {
            // This counter only counts down here and is read through TicksUntilNextWave;
            // deployment timing uses the separate deploy counter.
            if (_ticksTillNextWave > 0)
            {
                _ticksTillNextWave--;
            }

            if (WaveNo < Waves.Count)
            {
                if (UnitNo < Waves[WaveNo].Units.Count)
                {
                    // Trace: with a countdown of 3, successive ticks leave 2, 1 and then 0, and
                    // the unit deploys on the third tick.
                    if (_ticksTillNextDeploy >= 0)
                    {
                        _ticksTillNextDeploy--;
                        if (_ticksTillNextDeploy <= 0)
                        {
                            DeployUnit(this, EventArgs.Empty);
                            UnitNo++;
                            if (UnitNo < Waves[WaveNo].Units.Count)
                            {
                                // Each following unit waits for its own delay.
                                _ticksTillNextDeploy = Waves[WaveNo].Units[UnitNo].Delay;
                            }
                        }
                    }
                }
                else
                {
                    // Once every unit of the wave has been deployed, the next tick moves on to the
                    // following wave and raises NewWave without any wait.
                    WaveNo++;
                    UnitNo = 0;
                    NewWave(this, EventArgs.Empty);

                    if (WaveNo < Waves.Count)
                    {
                        // Both counters start from the new wave's delay. A delay of 0 deploys on
                        // the next tick, as a delay of 1 does.
                        _ticksTillNextDeploy = Waves[WaveNo].Delay;
                        _ticksTillNextWave = Waves[WaveNo].Delay;
                    }
                }
            }
            else
            {
                // After the last wave, or with no waves at all, NewWave is raised on every call.
                NewWave(this, EventArgs.Empty);                
            }

        }

        /// <summary>
        /// Returns an empty string when waveNo is past the last wave. Otherwise a nonzero Loop on
        /// that wave shifts the wave read by that amount; for example, Loop 2 on wave 1 reads wave
        /// 3. The unit index is the player's current UnitNo, not one tied to waveNo. Types with no
        /// case give an empty string.
        /// </summary>
        public string GetWaveUnitImage(int waveNo)
        {
            string img = string.Empty;

            int waveNoToUse = waveNo;
            if (waveNoToUse >= Waves.Count)
            {
                waveNoToUse = (Waves.Count) - 1;
                return img;
            }
            else
            {
                if (Waves[waveNoToUse].Loop != 0)
                {
                    waveNoToUse += Waves[waveNoToUse].Loop;
                }
            }


            switch (Waves[waveNoToUse].Units[UnitNo].Type)
            {
                case Components.GameUnitType.Tank1:
                    img = "tank";
                    break;
                case Components.GameUnitType.Tank2:
                    img = "tank2";
                    break;
                case Components.GameUnitType.Tank3:
                    img = "tank3";
                    break;
                case Components.GameUnitType.Tank4:
                    img = "tank4";
                    break;
                case Components.GameUnitType.Tank5:
                    img = "tank5";
                    break;
                case Components.GameUnitType.Tank6:
                    img = "tank6";
                    break;
                case Components.GameUnitType.Buggy1:
                    img = "buggy1";
                    break;
                case Components.GameUnitType.Buggy2:
                    img = "buggy2";
                    break;
                case Components.GameUnitType.Launcher1:
                    img = "launcher1";
                    break;
                case Components.GameUnitType.Trike1:
                    img = "trike1";
                    break;
                case Components.GameUnitType.Bike1:
                    img = "bike1";
                    break;
                case Components.GameUnitType.MiscUnit1:
                    img = "misc1";
                    break;
                case Components.GameUnitType.MiscUnit2:
                    img = "misc2";
                    break;
                case Components.GameUnitType.Glider:
                    img = "plane1";
                    break;
                case Components.GameUnitType.Fighter:
                    img = "plane2";
                    break;
                case Components.GameUnitType.Stealth:
                    img = "plane3";
                    break;
            }

            return img;
        }

        /// <summary>
        /// Builds the unit at Waves[WaveNo].Units[UnitNo]. A type with no case returns null, and
        /// the setup block is skipped.
        /// </summary>
        public GameUnit CreateNextUnit()
        {
            GameUnit unit = null;
            switch (Waves[WaveNo].Units[UnitNo].Type)
            {
                case Components.GameUnitType.Tank1:
                    unit = Components.Creator.CreateTank();
                    break;
                case Components.GameUnitType.Tank2:
                    unit = Components.Creator.CreateTank2();
                    break;
                case Components.GameUnitType.Tank3:
                    unit = Components.Creator.CreateTank3();
                    break;
                case Components.GameUnitType.Tank4:
                    unit = Components.Creator.CreateTank4();
                    break;
                case Components.GameUnitType.Tank5:
                    unit = Components.Creator.CreateTank5();
                    break;
                case Components.GameUnitType.Tank6:
                    unit = Components.Creator.CreateTank6();
                    break;
                case Components.GameUnitType.Buggy1:
                    unit = Components.Creator.CreateBuggy1();
                    break;
                case Components.GameUnitType.Buggy2:
                    unit = Components.Creator.CreateBuggy2();
                    break;
                case Components.GameUnitType.Launcher1:
                    unit = Components.Creator.CreateLauncher1();
                    break;
                case Components.GameUnitType.Trike1:
                    unit = Components.Creator.CreateTrike1();
                    break;
                case Components.GameUnitType.Bike1:
                    unit = Components.Creator.CreateBike1();
                    break;
                case Components.GameUnitType.MiscUnit1:
                    unit = Components.Creator.CreateMiscUnit1();
                    break;
                case Components.GameUnitType.MiscUnit2:
                    unit = Components.Creator.CreateMiscUnit2();
                    break;
                case Components.GameUnitType.Glider:
                    unit = Components.Creator.CreateGlider();
                    break;
                case Components.GameUnitType.Fighter:
                    unit = Components.Creator.CreateFighter();
                    break;
                case Components.GameUnitType.Stealth:
                    unit = Components.Creator.CreateStealth();
                    break;
            }

            if (unit != null)
            {
                unit.Root = this;
                unit.Owner = this;
                unit.GridX = Waves[WaveNo].Units[UnitNo].StartGridX;
                unit.GridY = Waves[WaveNo].Units[UnitNo].StartGridY;
                // The as cast leaves the brush null if the resource is missing or is not a Brush.
                unit._health.SetBarBrush(Application.Current.Resources["EnergyBarRed"] as Brush);
                // Example: wave Level 3 gives HP 4 and Value UnitScore + 150. A SpeedMultiplier of
                // 1.5 turns speed (2, 0) into (3, 0).
                unit.Level = Waves[WaveNo].Level;
                unit.HP = 1 + unit.Level;
                unit.Value = Waves[WaveNo].UnitScore + (Waves[WaveNo].Level * 50);
                unit.Money = Waves[WaveNo].UnitMoney;
                unit.Speed = new Point(unit.Speed.X * Waves[WaveNo].SpeedMultiplier, unit.Speed.Y * Waves[WaveNo].SpeedMultiplier);
            }
            return unit;
        }

    }
}
