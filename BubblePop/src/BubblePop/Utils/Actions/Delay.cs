/*
 * Timed step that changes nothing, holding a sequence for its duration.
 */
using System;
namespace BubblePop.Utils.Actions
{
    public class Delay : EffectStep
    {

        public Delay(TimeSpan duration) : base(duration)
        {
        }
    }

}
