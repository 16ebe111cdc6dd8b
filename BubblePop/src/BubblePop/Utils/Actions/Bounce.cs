/*
 * Bobs its sprite vertically, each step subtracting 3·sin(2π·progress) pixels from Position.
 */
using System;
using Microsoft.Xna.Framework;
namespace BubblePop.Utils.Actions
{
    public class Bounce : EffectStep
    {

        public Bounce(TimeSpan duration) : base(duration)
        {
        }

        public override void Update(TimeSpan gameTime)
        {
            // The shift adds onto Position every step; at progress 0.25 one step moves the sprite
            // 3 toward negative Y.
            base.Owner.Position -= new Vector2(0f, (float)(Math.Sin((gameTime.TotalSeconds * Math.PI) * 2.0) * 3.0));
            base.Update(gameTime);
        }
    }
}
