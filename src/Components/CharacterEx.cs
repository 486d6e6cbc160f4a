/*
 * Extends a character with a shield timer and a gradual HP recovery toward a target value. Reset
 * sets the turning speed and turns the shield off.
 */
namespace SuperTowerDefense.Components
{
    public class CharacterEx : Character
    {
        public bool IsShieldEnabled { get { return _shieldTimer > 0; } }

        private bool _useTargetHP;
        private double _targetHP = 1.0;
        private int _shieldTimer;
        private bool _shieldOpacityDirForwards = true;

        public CharacterEx(string image, int count, int frameDelay)
            : base(image, count, frameDelay)
        {
            Value = 1000;
            Money = 100;
        }

        public override void Reset()
        {
            base.Reset();

            TurningSpeed = 2.0;
            _shieldTimer = 0;
        }

        public override void Update()
        {
            base.Update();
        }

        /// <summary>
        /// While recovery is active HP rises 0.01 per call; once it passes the target or the
        /// maximum it snaps to the target, capped at MaxValue, and recovery stops.
        /// </summary>
        public virtual void UpdateEnergyRecovery()
        {
            if (_useTargetHP)
            {
                HP += 0.01;
                if (HP > _targetHP || HP > _health.MaxValue)
                {
                    HP = _targetHP;
                    if (HP > _health.MaxValue)
                        HP = _health.MaxValue;
                    _useTargetHP = false;
                }
            }
        }

        public virtual void ForceTurnRight()
        {
        }

        public virtual void ForceTurnLeft()
        {
        }
    }
}
