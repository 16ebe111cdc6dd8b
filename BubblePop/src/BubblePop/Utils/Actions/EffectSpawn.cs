/*
 * Runs child effects in parallel on one sprite. All children are initialized together, every
 * unfinished child is stepped each frame, and the spawn ends once all have ended, so it lasts as
 * long as its slowest child. An empty spawn counts as ended at once.
 */
using System;

namespace BubblePop.Utils.Actions
{
    public class EffectSpawn : BaseEffect
    {

        protected BaseEffect[] MyActions;

        public EffectSpawn(params BaseEffect[] actions)
        {
            this.MyActions = actions;
        }

        public override void InitializeTarget(Sprite target)
        {
            base.InitializeTarget(target);
            foreach (BaseEffect action in this.MyActions)
            {
                action.InitializeTarget(base.Owner);
            }
        }

        public override void Step(TimeSpan gameTime)
        {
            foreach (BaseEffect action in this.MyActions)
            {
                // Ended children are skipped, so one-shot children such as EffectCallMethod, whose
                // Step does not check IsEnd, fire only once.
                if (!action.IsEnd)
                {
                    action.Step(gameTime);
                }
            }
        }

        public override bool IsEnd
        {

            get
            {
                foreach (BaseEffect action in this.MyActions)
                {
                    if (!action.IsEnd)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

    }

}
