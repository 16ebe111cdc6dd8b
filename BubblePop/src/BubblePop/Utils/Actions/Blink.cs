/*
 * Toggles its sprite's visibility a set number of times over the step's duration. The final step
 * has elapsed at or past the duration, so that call leaves the sprite visible.
 */
using System;
namespace BubblePop.Utils.Actions
{

    public class Blink : EffectStep
    {
        private double MyBlinkCount;

        public Blink(TimeSpan duration, int blinkCount)
            : base(duration)
        {
            this.MyBlinkCount = blinkCount;
        }

        public override void Update(TimeSpan gameTime)
        {
            if (!base.IsEnd)
            {
                double delta;
                double phase;

                // A 1 s duration with 4 blinks gives a 0.25 s period: visible for the first 0.125
                // s of each period, hidden for the rest.
                delta = Duration.TotalSeconds / this.MyBlinkCount;
                phase = base.Elapsed.TotalSeconds % delta;
                base.Owner.Visible = phase <= (delta / 2.0);
            }
            else
            {
                base.Owner.Visible = true;
            }
            base.Update(gameTime);
        }
    }


}
