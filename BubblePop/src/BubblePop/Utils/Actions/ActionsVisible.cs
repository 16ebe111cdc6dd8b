/*
 * One-shot effect that sets its sprite's visibility to a fixed value on its first step and then
 * marks itself ended. This lets a sequence hide or show a sprite between timed steps.
 */
using System;
namespace BubblePop.Utils.Actions
{
    public class ActionsVisible : BaseEffect
    {

        private bool MyVisibleState;

        public ActionsVisible(bool visible)
        {
            this.MyVisibleState = visible;
        }

        public override void Step(TimeSpan gameTime)
        {
            this.Update(gameTime);
            base.Step(gameTime);
        }

        public override void Update(TimeSpan gameTime)
        {
            base.Owner.Visible = this.MyVisibleState;
            base.IsEnd = true;
            base.Update(gameTime);
        }
    }

}
