using Microsoft.Xna.Framework.Input.Touch;
using System;
namespace BubblePop.Utils.Actions
{
    /// <summary>
    /// Base for timed effects run on a Sprite. Owner is set in InitializeTarget and must be set
    /// before Step runs.
    /// </summary>
    public abstract class BaseEffect
    {

        private bool isEnd;
        private Sprite owner;

        protected BaseEffect()
        {
        }

        /// <summary>
        ///     Initializes the target to the specified target
        ///     This method is called before the actions is performed
        /// </summary>
        /// <param name="target">
        /// Target
        /// </param>
        public virtual void InitializeTarget(Sprite target)
        {
            owner = target;
            isEnd = false;
        }

        /// <summary>
        /// Called once per frame with the frame's elapsed time; the base does nothing.
        /// </summary>
        public virtual void Step(TimeSpan gameTime)
        {
        }

        /// <summary>
        /// Subclasses that override IsEnd may ignore this flag.
        /// </summary>
        public void Stop()
        {
            isEnd = true;
        }

        /// <summary>
        /// Subclasses put the per-frame work here; EffectStep passes a progress value instead of a
        /// frame time.
        /// </summary>
        public virtual void Update(TimeSpan gameTime)
        {
        }

        public virtual bool IsEnd
        {
            get
            {
                return this.isEnd;
            }
            set
            {
                this.isEnd = value;
            }
        }

        /// <summary>
        /// Sprite wich is target for this action
        /// </summary>
        public Sprite Owner
        {
            get
            {
                return this.owner;
            }
            set
            {
                this.owner = value;
            }
        }
    }
}
