/*
 * Moves a sprite linearly by EffectStep progress. MoveTo heads for a fixed end position from
 * wherever the sprite is when initialized. ActionMoveBy instead shifts the sprite by a fixed
 * offset from that point.
 */
using Microsoft.Xna.Framework.Input.Touch;
using System;
using Microsoft.Xna.Framework;
using System.Linq.Expressions;

namespace BubblePop.Utils.Actions
{
    public class MoveTo : EffectStep
    {
        public Vector2 MyDelta;
        public Vector2 MyStartPosition;
        public Vector2 MyEndPosition;

        public MoveTo(TimeSpan duration, Vector2 position) : base(duration)
        {
            this.MyStartPosition = Vector2.Zero;
            this.MyEndPosition = Vector2.Zero;
            this.MyDelta = Vector2.Zero;
            this.MyEndPosition = position;
        }

        public override void InitializeTarget(Sprite target)
        {
            base.InitializeTarget(target);
            this.MyStartPosition = base.Owner.Position;
            this.MyDelta = Vector2.Subtract(this.MyEndPosition, this.MyStartPosition);

        }

        public override void Update(TimeSpan gameTime)
        {
            // From start (100,50) to end (200,50), progress 0.3 gives (130,50).
            base.Owner.Position = this.MyStartPosition + Vector2.Multiply(this.MyDelta, (float)gameTime.TotalSeconds);

            base.Update(gameTime); 
        }

    }

    public class ActionMoveBy : BubblePop.Utils.Actions.MoveTo
    {
        public ActionMoveBy(TimeSpan duration, Vector2 position) : base(duration, position)
        {
            MyDelta = position;
        }

        /// <summary>
        /// Base initialization recomputes the delta from the end position, so the offset is saved
        /// first and restored afterwards.
        /// </summary>
        public override void InitializeTarget(Sprite target)
        {
            Vector2 position = MyDelta;
            base.InitializeTarget(target);
            MyDelta = position;
        }
    }
}
