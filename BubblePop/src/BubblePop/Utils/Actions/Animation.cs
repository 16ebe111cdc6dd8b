/*
 * Frame animation over a sprite that lasts Delay seconds per frame. On each step it picks a frame
 * from the elapsed time and sets it as the sprite's source rectangle, with the origin at the
 * frame's centre. EffectStep supplies the timing, and Update reads Elapsed directly instead of the
 * progress value it receives.
 */
using System;
using Microsoft.Xna.Framework;

namespace BubblePop.Utils.Actions
{

    public class Animation : EffectStep
    {
        public Vector2 Position;

        public Animation(Rectangle[] frames, float delay)
            : base(TimeSpan.FromSeconds(delay*frames.Length))
        {
            AnimationFrames = frames;
            Delay = delay;
            this.Duration = TimeSpan.FromSeconds(AnimationFrames.Length * Delay);
        }

        public Rectangle[] AnimationFrames { get; set; }

        public float Delay { get; set; }

        public float Opacity = 1f;
        public Vector2 Scale = new Vector2(1, 1);

        public override void InitializeTarget(Sprite target)
        {
            base.InitializeTarget(target);
            // A non-null empty rectangle lets the first Update pass the null check and swap in the
            // first frame.
            Owner.SourceRectangle = new Rectangle();
        }

        public override void Update(TimeSpan elapsedTime)
        {


            // With Delay 0.1 and 5 frames (0.5 s), elapsed 0.23 gives frame 2, and elapsed 0.5
            // gives 5, which is clamped to 4.
            var currentFrame = (int) Math.Floor(Elapsed.TotalSeconds/Delay);
            if (currentFrame >= AnimationFrames.Length)
                currentFrame = AnimationFrames.Length - 1;

            // Only a frame that does not overlap the current source rectangle replaces it, so
            // staying on the same frame leaves the sprite untouched.
            if (Owner.SourceRectangle != null && !AnimationFrames[currentFrame].Intersects(Owner.SourceRectangle.Value))
            {
                Owner.SourceRectangle = AnimationFrames[currentFrame];
                Owner.Origin = new Vector2(Owner.SourceRectangle.Value.Width, Owner.SourceRectangle.Value.Height)/2f;
            }

            base.Update(elapsedTime);
        }

    }
}
