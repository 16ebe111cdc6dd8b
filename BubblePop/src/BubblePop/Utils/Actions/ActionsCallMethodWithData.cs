/*
 * One-shot effect: it calls a delegate with the owning sprite and a stored data array, then ends.
 * Step runs Update directly, so the call happens on the first frame the effect is stepped.
 */
using System;
namespace BubblePop.Utils.Actions
{
    public class ActionsCallMethodWithData : BaseEffect
    {

        private ActionCallMethodWithDataDelegate MyCallMethod;

        private object[] MyData;

        public ActionsCallMethodWithData(ActionCallMethodWithDataDelegate method, object[] data)
        {
            this.MyCallMethod = method;
            this.MyData = data;
        }

        public override void Step(TimeSpan gameTime)
        {
            this.Update(gameTime);
            base.Step(gameTime);
        }

        public override void Update(TimeSpan gameTime)
        {
            // The whole object[] goes in as the single data argument; it is not spread over
            // parameters.
            this.MyCallMethod.DynamicInvoke(new object[] { this.Owner, this.MyData });
            base.IsEnd = true;
            base.Update(gameTime);
        }
    }
}
