/*
 * Adds touch and mouse-wheel scrolling, with momentum and an elastic edge, along one axis of one
 * rectangle of a game component. A subclass calls RegisterScrollRect and SetMaxScrollOffset, reads
 * GetScrollOffset to place its content, and calls DrawScrollBar while drawing. Update turns one
 * tracked finger's drags and the wheel into offset and velocity. updateScrollInfo then applies
 * momentum, clamps the offset, springs it back past the ends and sizes the bar. The state lives in
 * protected fields shared with subclasses. Showing or hiding the component resets the offset, the
 * velocity and the tracked touch.
 */
using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;

namespace Salad
{
    public class ScrollSaladGameComponent: SaladGameComponent
    {
        /// <summary>
        /// SCROLL_SPRING is the share of overshoot removed per frame after release,
        /// SCROLL_VEL_DECAY the per-frame momentum multiplier, VELOCITY_FILTER the weight given to
        /// each new speed sample, and MIN_SCROLL how far past either end the offset may go, written
        /// as a negative.
        /// </summary>
        protected const float SCROLL_SPRING = 0.25f;
        protected const float SCROLL_VEL_DECAY = 0.95f;
        protected const float VELOCITY_FILTER = 0.5f;
        protected const int MIN_SCROLL = -100;

        protected const int MIN_SCROLL_BAR_HEIGHT = 60;

        protected const int SCROLL_BAR_WIDTH = 10;

        protected Rectangle scrollerRect;

        /// <summary>
        /// A value of -1 means no finger is being tracked.
        /// </summary>
        protected int scrollTouchId;
        protected Vector2 scrollLastTouchPos;
        protected bool isScrolling;
        protected bool isVerticalScroll;

        protected float scrollOffset;
        protected float maxScrollOffset;
        protected float scrollVel;
        /// <summary>
        /// The signed total drag distance since the last press inside the scroller.
        /// </summary>
        protected float scrollMoved;

        protected float scrollBarLength;

        public ScrollSaladGameComponent(SaladGame game): base(game)
        {
        }

        protected void RegisterScrollRect(Rectangle rect, bool isVertical)
        {
            this.scrollerRect = rect;
            this.isVerticalScroll = isVertical;
        }

        protected void SetMaxScrollOffset(int maxScrollOffset)
        {
            this.maxScrollOffset = maxScrollOffset;
        }

        protected float GetScrollOffset()
        {
            return scrollOffset;
        }

        protected override void OnVisibleChanged(object sender, EventArgs args)
        {
            base.OnVisibleChanged(sender, args);

            this.scrollOffset = this.scrollVel = 0;
            this.scrollTouchId = -1;
        }

        public override void Update(GameTime gameTime)
        {
            //Scrolling updates
            TouchCollection state = GetTrueTouchState();
            if (state.Count > 0)
            {
                for (int i = 0; i < state.Count; i++)
                {
                    TouchLocation loc = state[i];
                    if (loc.State == TouchLocationState.Pressed)
                    {
                        // Only a press inside scrollerRect starts a drag; it stops momentum and
                        // takes over tracking, even from a finger that is already tracked.
                        if (this.scrollerRect.Contains((int)loc.Position.X, (int)loc.Position.Y))
                        {
                            scrollTouchId = loc.Id;
                            isScrolling = true;

                            scrollMoved = 0;

                            scrollVel = 0;
                            scrollLastTouchPos = loc.Position;
                        }
                    }
                    else if (loc.State == TouchLocationState.Moved)
                    {
                        if (isScrolling && loc.Id == scrollTouchId)
                        {
                            // Positive when the finger moves up (left in a horizontal scroller),
                            // which scrolls content forward.
                            float scrollAmt = isVerticalScroll ? this.scrollLastTouchPos.Y - loc.Position.Y : this.scrollLastTouchPos.X - loc.Position.X;
                            // Velocity is an exponential average of per-frame speed. At 60 fps a
                            // 10-unit move is 600 units/s, so from rest the velocity becomes 0 +
                            // 0.5 * (600 - 0) = 300.
                            this.scrollVel += VELOCITY_FILTER * ((scrollAmt / (float)gameTime.ElapsedGameTime.TotalSeconds) - this.scrollVel);
                            this.scrollOffset += scrollAmt;

                            scrollMoved += scrollAmt;

                            scrollLastTouchPos = loc.Position;
                        }
                    }
                    else if (loc.State == TouchLocationState.Released)
                    {
                        // Only releasing the tracked finger ends the drag; other releases are
                        // ignored.
                        if (loc.Id == scrollTouchId)
                        {
                            isScrolling = false;
                            scrollTouchId = -1;
                        }
                    }
                }
            }
            else
            {
                // With no touches at all the drag ends, which also covers a release that was never
                // seen.
                isScrolling = false;
                scrollTouchId = -1;
            }

            // A positive wheel delta lowers the offset, scrolling back toward the start.
            scrollOffset -= game.GetScrollWheelDelta();


            updateScrollInfo(gameTime);
            base.Update(gameTime);
        }

        protected void updateScrollInfo(GameTime gameTime)
        {
            // Momentum applies only after release; during a drag the finger sets the offset
            // directly.
            if (!isScrolling)
            {
                scrollOffset += scrollVel * (float)gameTime.ElapsedGameTime.TotalSeconds;
                scrollVel *= SCROLL_VEL_DECAY;
            }

            //Clamp to min/max
            if (scrollOffset < MIN_SCROLL)
            {
                scrollOffset = MIN_SCROLL;
            }
            // Together with the check above, this keeps the offset between MIN_SCROLL and the same
            // margin past maxScrollOffset; for a max of 1000 that range is -100 to 1100.
            if (scrollOffset > maxScrollOffset - MIN_SCROLL)
            {
                scrollOffset = maxScrollOffset - MIN_SCROLL;
            }

            // Past either end, the velocity is replaced by a spring that, applied next frame and
            // multiplied by the frame time, removes SCROLL_SPRING of the overshoot. An offset of
            // -40 at 60 fps sets the velocity to 600 and moves to -30. During a drag this velocity
            // is not applied, so a finger can hold the overshoot.
            if (scrollOffset < 0)
            {
                scrollVel = -(SCROLL_SPRING / (float)gameTime.ElapsedGameTime.TotalSeconds) * (scrollOffset);
            }
            else if (scrollOffset > maxScrollOffset)
            {
                scrollVel = -(SCROLL_SPRING / (float)gameTime.ElapsedGameTime.TotalSeconds) * (scrollOffset - maxScrollOffset);
            }


            //Update render helpers
            if(isVerticalScroll)
            {
                // The bar length is the visible share of the content, clamped to 0.2..1, times the
                // track length less 120. A height of 600 with a max of 1200 gives 600/1800 = 0.33
                // and a length of 160.
                scrollBarLength = MathHelper.Clamp(((float)scrollerRect.Height) / (maxScrollOffset + scrollerRect.Height), 0.2f, 1.0f) * ((float)scrollerRect.Height - MIN_SCROLL_BAR_HEIGHT * 2);
            }
            else
            {
                scrollBarLength = MathHelper.Clamp(((float)scrollerRect.Width) / (maxScrollOffset + scrollerRect.Width), 0.2f, 1.0f) * ((float)scrollerRect.Width - MIN_SCROLL_BAR_HEIGHT * 2);
            }
        }

        protected void DrawScrollBar(Color color)
        {
            if (isVerticalScroll)
            {
                // The position along the track is the offset clamped to 0..max, divided by max (at
                // least 1, so a zero max does not divide by zero). The vertical bar sits 20 in
                // from the right edge.
                game.Util.DrawRectangle(batch, new Rectangle(scrollerRect.X + scrollerRect.Width - SCROLL_BAR_WIDTH * 2, (int)(scrollerRect.Y + SCROLL_BAR_WIDTH + (MathHelper.Clamp(scrollOffset, 0, maxScrollOffset) / Math.Max(1, maxScrollOffset)) * ((float)scrollerRect.Height - scrollBarLength - (SCROLL_BAR_WIDTH * 2)) + 0.5f), SCROLL_BAR_WIDTH, (int)(scrollBarLength + 0.5f)), color);
            }
            else
            {
                // The horizontal bar uses MIN_SCROLL_BAR_HEIGHT as its end margins and sits 20 up
                // from the bottom edge.
                game.Util.DrawRectangle(batch, new Rectangle((int)(scrollerRect.X + MIN_SCROLL_BAR_HEIGHT + (MathHelper.Clamp(scrollOffset, 0, maxScrollOffset) / Math.Max(1, maxScrollOffset)) * ((float)scrollerRect.Width - scrollBarLength - (MIN_SCROLL_BAR_HEIGHT * 2)) + 0.5f), scrollerRect.Y + scrollerRect.Height - SCROLL_BAR_WIDTH * 2, (int)(scrollBarLength + 0.5f), SCROLL_BAR_WIDTH), color);
            }
        }
    }
}
