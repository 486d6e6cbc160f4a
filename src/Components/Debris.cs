/*
 * Models a piece of debris that flies off in a direction, slows down, spins and fades before it
 * disappears. Each Update moves it, removes it if it leaves the play area, sets its opacity from
 * the remaining lifetime, reduces its speed and turns it. When its lifetime runs out it raises
 * CreateExplosion and deletes itself. Recycle draws a fresh random lifetime, so pooled pieces do
 * not all expire together.
 */
namespace SuperTowerDefense.Components
{
    using System;
    using System.Windows;

    public class Debris : GameVisual
    {
        #region - Private Fields -

        /// <summary>
        /// Remaining lifetime in ticks, drawn from 50 to 109 by Random.Next(60) + 50.
        /// </summary>
        int _existedTicks = 0;        
        
        #endregion - Private Fields -

        #region - Public Fields -

        /// <summary>
        /// Reads and writes the angle of the base rotation transform directly, so changes show up
        /// in the visual straight away.
        /// </summary>
        public override double Rotation
        {
            get { return (base.RotationTransform.Angle); }
            set { base.RotationTransform.Angle = value; }
        }

        public bool ExplodeOnImpact { get; set; }

        public bool Main { get; set; }

        /// <summary>
        /// Added to Rotation on every Update. A negative value spins the piece the other way.
        /// </summary>
        public double RotationSpeed { get; set; }

        public string Key { get; set; }

        /// <summary>
        /// Raised only when the lifetime expires, not when the piece leaves the screen.
        /// </summary>
        public event EventHandler CreateExplosion;

        #endregion - Public Fields -

        #region - Constructors -

        public Debris(string image, int count, int frameDelay) : base(image, count, frameDelay)
        {
            this._existedTicks = Common.Random.Next(60) + 50;
            this.ExplodeOnImpact = false;
            this.Main = false;
            this.Key = "";
        }

        #endregion - Constructors -

        #region - Public Methods -

        public override void Recycle()
        {
            base.Recycle();
            this._existedTicks = Common.Random.Next(60) + 50;
        }

        public override void Update()
        {
            // Moves first, so the bounds test below uses the new position.
            Move();

            // The play area is x from -20 to 670 and y from -20 to 416. Debris that leaves it is
            // removed without raising CreateExplosion.
            if (x < -20 || x > 670 || y < -20 || y > 416)
            {
                Delete();
                return;
            }

            // Fades over the last 15 ticks: 15 ticks left gives 0.9, 5 gives 0.4, and 0 gives
            // 0.15.
            if (_existedTicks <= 15)
            {
                this.Opacity = (this._existedTicks * 0.05) + 0.15;
            }
            else
            {
                this.Opacity = 1.0;
            }

            // apply gravity..
            Speed = new Point(Speed.X - 0.004, Speed.Y - 0.004);

            // apply rotation
            Rotation += RotationSpeed;

            // apply existing ticks
            _existedTicks -= 1;

            

            // dispose if we need to
            if (_existedTicks < 0)
            {
                // Listeners are notified before Delete, while the piece still holds its final
                // position.
                if (this.CreateExplosion != null) this.CreateExplosion(this, EventArgs.Empty);
                Delete();
            }
        }

        /// <summary>
        /// Each speed component is multiplied by the matching Direction component, so Direction
        /// sets the sign and weight on each axis. A zero direction leaves the piece where it is.
        /// </summary>
        public override void Move()
        {
            if (this.Direction.X != 0 || this.Direction.Y != 0)
            {
                x += Direction.X * Speed.X;
                y += Direction.Y * Speed.Y;
            }
        }

        #endregion - Public Methods -
    }
}
