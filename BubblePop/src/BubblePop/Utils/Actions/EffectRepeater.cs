/*
 * Repeats one timed effect: when the effect ends, it is re-initialized and stepped again in the
 * same frame. Nothing here sets IsEnd, so the repeater ends only through Stop or by setting IsEnd.
 */
using System;
namespace BubblePop.Utils.Actions
{
    public class EffectRepeater : BaseEffect
    {

        protected EffectStep MyEffect;

        public EffectRepeater(EffectStep effect)
        {
            this.MyEffect = effect;
        }

        public override void InitializeTarget(Sprite target)
        {

            base.InitializeTarget(target);
            this.MyEffect.InitializeTarget(base.Owner);
        }

        public override void Step(TimeSpan gameTime)
        {

            this.MyEffect.Step(gameTime);
            if (this.MyEffect.IsEnd)
            {
                // For a 1 s duration, elapsed of 1.2 s after a 0.3 s frame gives 0.3 + 1 − 1.2 =
                // 0.1 s.
                TimeSpan extra = (gameTime + this.MyEffect.Duration) - this.MyEffect.Elapsed;
                this.MyEffect.InitializeTarget(this.Owner);
                this.MyEffect.Step(extra);
            }
            base.Step(gameTime);
        }
    }
}
