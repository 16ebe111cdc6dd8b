/*
 * Runs child effects one after another on the same sprite. Each frame it steps only the first
 * unfinished child, and it ends once every child has ended. Its Duration is the sum of the timed
 * children's durations, computed when a target is set.
 */
using System;
using System.Linq;
namespace BubblePop.Utils.Actions
{
    public class EffectCollection : EffectStep
    {

        protected BaseEffect[] MyActions;

        public EffectCollection(params BaseEffect[] actions) : base(TimeSpan.FromSeconds(0))
        {
            this.MyActions = actions;
        }

        public override void InitializeTarget(Sprite target)
        {
            base.InitializeTarget(target);
            TimeSpan duration = TimeSpan.FromSeconds(0);
            foreach (BaseEffect action in this.MyActions)
            {
                action.InitializeTarget(Owner);
                // The total is the sum of the timed children's durations.
                if (action is EffectStep)
                {
                    duration = duration.Add(((EffectStep)action).Duration);
                }
            }
            this.Duration = duration;
        }

        public override void Step(TimeSpan gameTime)
        {

            // Only one child advances per frame. When that child finishes, the next is
            // re-initialized so it reads the sprite as the previous child left it; for example, a
            // MoveTo captures its start after an earlier move.
            for (int i = 0; i < this.MyActions.Length; i++)
            {
                BaseEffect action = this.MyActions[i];
                if (!action.IsEnd)
                {
                    action.Step(gameTime);
                    if (action.IsEnd && i < (this.MyActions.Length - 1))
                    {
                        this.MyActions[i + 1].InitializeTarget(this.Owner);
                    }
                    break;
                }
            }
        }

        public override bool IsEnd
        {

            get
            {
                // An empty collection counts as ended at once.
                return this.MyActions.All<BaseEffect>(action => action.IsEnd);
            }
        }
    }
}
