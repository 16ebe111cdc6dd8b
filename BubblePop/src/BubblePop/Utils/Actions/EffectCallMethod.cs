/*
 * One-shot effect that calls a delegate with its owning sprite on its first step and then ends, so
 * a sequence can run code once the earlier steps finish.
 */
using System;
namespace BubblePop.Utils.Actions
{
    public class EffectCallMethod : BaseEffect
    {

        private ActionsCallMethodDelegate MyCallMethod;

        public EffectCallMethod(ActionsCallMethodDelegate method)
        {
            this.MyCallMethod = method;
        }

        public override void Step(TimeSpan gameTime)
        {
            this.Update(gameTime);
            base.Step(gameTime);
        }

        public override void Update(TimeSpan gameTime)
        {
            this.MyCallMethod.DynamicInvoke(new object[] { this.Owner });
            base.IsEnd = true;
            base.Update(gameTime);
        }
    }

}
