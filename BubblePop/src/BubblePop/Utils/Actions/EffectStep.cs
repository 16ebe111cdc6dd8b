/*
 * Base for timed effects. Step accumulates elapsed time and passes Update a progress fraction from
 * 0 to 1, carried as TimeSpan seconds, which subclasses use to interpolate. The effect ends once
 * elapsed reaches its duration, and InitializeTarget resets the clock so the effect can be reused.
 */
using System;
namespace BubblePop.Utils.Actions
{
    public class EffectStep : BaseEffect
    {

        protected bool MyFirstTick = true;
        private TimeSpan _duration = TimeSpan.Zero;

        private TimeSpan _elapsed = TimeSpan.Zero;

        public EffectStep(TimeSpan duration)
        {
            this._duration = duration;
        }
        
        public override void InitializeTarget(Sprite target)
        {

            this._elapsed = TimeSpan.Zero;
            MyFirstTick = true;
            base.InitializeTarget(target);
        }

        public override void Step(TimeSpan gameTime)
        {

            // A zero duration counts as ended before any step, so Update is never called and no
            // division by zero happens.
            if (IsEnd)
            {
                return;
            }

            // The first step after initialization reports progress 0 whatever frame time it gets,
            // so an interpolation begins exactly at its start value.
            if (MyFirstTick)
            {
                MyFirstTick = false;

                this._elapsed = new TimeSpan(0);
            }
            else
            {
                this._elapsed = this._elapsed + gameTime;
            }

            // A 2 s duration with 0.5 s frames yields 0, 0.25, 0.5, 0.75 and 1; Min caps any
            // overshoot at 1.
            this.Update(TimeSpan.FromSeconds(Math.Min(1, this._elapsed.TotalSeconds / this._duration.TotalSeconds)));
            base.Step(gameTime);
        }

        public virtual TimeSpan Duration
        {
            get
            {
                return this._duration;
            }
            set
            {
                this._duration = value;
            }
        }

        public virtual TimeSpan Elapsed
        {
            get
            {
                return this._elapsed;
            }
            set
            {
                this._elapsed = value;
            }
        }

        public override bool IsEnd
        {
            get
            {
                return this._elapsed >= this._duration;
            }
        }
    }
}
