using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace SuperTowerDefense.Components
{
    /// <summary>
    /// 
    /// Destructable is a Collidable that is positioned on the game grid and has to be marked with regards to difficulty and AI targeting, with values such as Value, Money, Strength, Defence and IsDead.
    /// 
    /// </summary>
    public class Destructable : Collidable
    {
        public int Value { get; set; }
        public int Money { get; set; }
        public virtual double Strength { get; set; }
        public virtual double Defense { get; set; }

        public bool IsDead { get; set; }

        public GameVisual Child { get; set; }

        /// <summary>
        /// Uses the same 1-based 32-pixel grid mapping as Bullet.GridX.
        /// </summary>
        public int GridX { get { return (int)(Math.Round((x + 32) / 32)); } set { x = (value * 32) - 32; } }
        public int GridY { get { return (int)(Math.Round((y + 32) / 32)); } set { y = (value * 32) - 32; } }

        public int GCost { get; set; }

        public Destructable(string image, int count, int frameDelay)
            : base(image, count, frameDelay)
        {
            MoveSteps = 1;
            Strength = 0.5;
            Child = null;
            Value = 0;
            GCost = 0;
            Money = 0;
            Defense = 0.1;
        }

        public override void Dispose()
        {
            base.Dispose();
            Child = null;
        }
    }
}
