/*
 * A bomb variant drawn at normal scale and half opacity. Once its animation reaches frame 10, it
 * fades by 0.05 on each Update, after the base bomb has updated.
 */
namespace SuperTowerDefense.Components
{
    using System.Windows;
    using System.Windows.Media;

    public class EMP : Bomb
    {
        public EMP(string image, int count, int frameDelay) : base(image, count, frameDelay)
        {
            ScaleTransform.ScaleX = 1;
            ScaleTransform.ScaleY = 1;
            // Setting this to 0.5 makes the bomb reveal the EMP at half opacity.
            _defaultOpacity = 0.5;
        }

        public override void Recycle()
        {
            base.Recycle();
            ScaleTransform.ScaleX = 1;
            ScaleTransform.ScaleY = 1;
            // Shows the recycled EMP straight away at half opacity.
            Opacity = _defaultOpacity;
        }

        public override void Update()
        {
            base.Update();

            // From 0.5, the opacity reaches zero after 10 Updates past frame 10.
            if (this.CurrentFrame >= 10)
            {
                this.Opacity -= 0.05;
            }
        }
    }
}
