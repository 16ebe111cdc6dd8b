/*
 * Two fades driven by EffectStep progress: FadeOut sets opacity to 1 − progress, and FadeIn sets
 * it to progress.
 */
using System;
namespace BubblePop.Utils.Actions
{
    public class FadeOut : EffectStep
    {

        public FadeOut(TimeSpan duration): base(duration)
        {
        }

        public override void Update(TimeSpan gameTime)
        {
            // Progress 0.25 gives opacity 0.75, and the last step, at progress 1, leaves it at 0.
            base.Owner.Opacity = (float)(1.0 - gameTime.TotalSeconds);
            base.Update(gameTime);
        }
    }


    public class FadeIn : EffectStep
    {

        public FadeIn(TimeSpan duration)
            : base(duration)
        {
        }

        public override void Update(TimeSpan gameTime)
        {
            base.Owner.Opacity = (float)(1.0 * gameTime.TotalSeconds);
            base.Update(gameTime);
        }
    }

}
