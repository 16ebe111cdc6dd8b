/*
 * Scales its sprite linearly over the duration, from the scale it has when initialized to a fixed
 * end scale. It also stores a bounding rectangle given at construction.
 */
using System;
using Microsoft.Xna.Framework;
namespace BubblePop.Utils.Actions
{
    public class GumScaleTo : EffectStep
    {

        protected Vector2 MyDelta;
        protected Vector2 MyEndScale;
        protected Vector2 MyStartScale;
        protected Rectangle BoundRectangle;

        public GumScaleTo(TimeSpan duration, Vector2 scale, Rectangle boundRectangle)
            : base(duration)
        {
            this.MyStartScale = Vector2.Zero;
            this.MyEndScale = Vector2.Zero;
            this.MyDelta = Vector2.Zero;
            this.MyEndScale = scale;

            this.BoundRectangle = boundRectangle;
        }

        public override void InitializeTarget(Sprite target)
        {

            base.InitializeTarget(target);
            // The start is read at initialization rather than construction, so a reused step
            // starts from whatever scale the sprite has by then.
            this.MyStartScale = target.Scale;
            this.MyDelta = Vector2.Subtract(this.MyEndScale, this.MyStartScale);
        }

        public override void Update(TimeSpan gameTime)
        {
            // From start (1,1) to end (2,1.5), progress 0.5 gives (1.5,1.25).
            base.Owner.Scale = this.MyStartScale + Vector2.Multiply(this.MyDelta, (float)gameTime.TotalSeconds);
            base.Update(gameTime);
        }
    }
}
