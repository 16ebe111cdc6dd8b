using System;
namespace BubblePop.Utils.Actions
{
    /// <summary>
    /// Rotates by MyAngle from the owner's rotation at start; the result is wrapped at 360.
    /// </summary>
    public class RotateBy : EffectStep
    {
        public double MyAngle;
        public double MyStartAngle;

        public RotateBy(TimeSpan duration, double angle) : base(duration)
        {
            this.MyAngle = angle;
        }

        public override void InitializeTarget(Sprite target)
        {
            base.InitializeTarget(target);
            this.MyStartAngle = base.Owner.Rotation;
        }

        public override void Update(TimeSpan gameTime)
        {
            // Step already skips an ended effect, and its last call, with progress 1, comes after
            // elapsed has reached the duration. Rotating 90 from 300 gives 30 at the end.
            base.Owner.Rotation = (float)((this.MyStartAngle + (this.MyAngle * gameTime.TotalSeconds)) % 360.0);
            base.Update(gameTime);
        }
    }
}
