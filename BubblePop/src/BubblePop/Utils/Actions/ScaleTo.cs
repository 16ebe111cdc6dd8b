/*
 * Scales its sprite linearly from the scale it has at initialization to a fixed end scale, using
 * the progress EffectStep passes to Update.
 */
using System;
using Microsoft.Xna.Framework;
namespace BubblePop.Utils.Actions
{
    public class ScaleTo : EffectStep
    {

        protected Vector2 MyDelta;
        protected Vector2 MyEndScale;
        protected Vector2 MyStartScale;

        public ScaleTo(TimeSpan duration, Vector2 scale) : base(duration)
        {
            this.MyStartScale = Vector2.Zero;
            this.MyEndScale = Vector2.Zero;
            this.MyDelta = Vector2.Zero;
            this.MyEndScale = scale;
        }

        public override void InitializeTarget(Sprite target)
        {

            base.InitializeTarget(target);
            this.MyStartScale = target.Scale;
            this.MyDelta = Vector2.Subtract(this.MyEndScale, this.MyStartScale);
        }

        public override void Update(TimeSpan gameTime)
        {
            // From start (1,1) to end (2,2), progress 0.25 gives (1.25,1.25), and progress 1 lands
            // exactly on the end.
            base.Owner.Scale = this.MyStartScale + Vector2.Multiply(this.MyDelta, (float)gameTime.TotalSeconds);
            base.Update(gameTime);
        }
    }
}
