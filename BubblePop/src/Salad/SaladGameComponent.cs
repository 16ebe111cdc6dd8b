/*
 * Base class for screens and child panels. Each starts hidden and disabled, and keeps per-button
 * touch, hover and selection state in parallel lists. The current DrawMode supplies the buttons
 * and the screen transform. Update reads touches, mouse and keys against those buttons, and calls
 * the overridable ButtonSelected when a touch is released over a clickable button or Space or
 * Enter is pressed on the focused one. Subclasses override GetButtonState to hide, grey or
 * highlight buttons, and DrawAllButtons draws them with captions. Child components are linked to a
 * parent, become its ActiveChild when shown, and pass through transition modes that
 * UpdateChildTransitions times and GetChildTransitionValue turns into a 0-to-1 progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Media;

namespace Salad
{ 
    public class SaladGameComponent : DrawableGameComponent
    {
        /// <summary>
        /// Fade and slide each last 700 ms; UpdateChildTransitions compares the elapsed time
        /// against these.
        /// </summary>
        protected readonly TimeSpan TRANSITION_FADE_TIME = TimeSpan.FromMilliseconds(700);
        protected readonly TimeSpan TRANSITION_SLIDE_TIME = TimeSpan.FromMilliseconds(700);

        protected SaladGame game;
        protected SaladSpriteBatch batch;
        /// <summary>
        /// These are parallel lists indexed like DrawMode.Buttons. InitializeDrawMode only ever
        /// grows them, so they cover the largest button set registered.
        /// </summary>
        protected List<bool> buttonSelected, buttonHover;
        /// <summary>
        /// -1 means no touch owns the button; otherwise the value is the id of the touch that
        /// pressed it.
        /// </summary>
        protected List<int> buttonTouchId;
        protected bool keyboardButtonsEnabled;
        /// <summary>
        /// -1 means no button has keyboard focus.
        /// </summary>
        protected int curKeyboardButton = -1;

        /// <summary>
        /// A child sets this on its parent when it is shown; it is cleared by ChildPopOut or when a
        /// slide-out finishes.
        /// </summary>
        internal SaladGameComponent ActiveChild;
        internal SaladGameComponent Parent;
        /// <summary>
        /// The Start* modes are requests. The next UpdateChildTransitions call turns each into its
        /// running mode and zeroes transitionTime.
        /// </summary>
        internal TransitionMode transitionMode;

        /// <summary>
        /// Asset names queued by RegisterDemandAssets. They are demanded the first time the
        /// component is shown, and the list is then dropped.
        /// </summary>
        internal List<String> demandAssets;
        internal TimeSpan transitionTime;
        internal List<DrawMode> AllDrawModes;
        /// <summary>
        /// The mode whose Buttons Update and the draw methods index. It must be set, with Buttons
        /// assigned, before either runs.
        /// </summary>
        internal DrawMode DrawMode;

        /// <summary>
        /// A caption box is 3/4 of the button texture size, so a 200x80 texture gives a 150x60 box.
        /// </summary>
        public static readonly float BUTTON_TEXT_SCALE_CONST = 3f / 4f;

        public SaladGameComponent(SaladGame game)
            : base(game)
        {
            this.game = game;
            AllDrawModes = new List<DrawMode>();
            buttonSelected = new List<bool>();
            buttonHover = new List<bool>();
            buttonTouchId = new List<int>();
            // Components start hidden and inactive; the Child* methods switch them on.
            Visible = Enabled = false;
        }

        public override void Initialize()
        {
            base.Initialize();
            // The batch is taken here, so drawing before Initialize would have no batch;
            // RegisterChild calls Initialize for children.
            batch = game.gameBatch;
        }

        public void InitializeDrawMode(DrawMode drawMode, params GameButton[] buttons)
        {
            // A null button list becomes an empty array, and no group mapping is built.
            // DrawAllButtons then returns after drawing nothing.
            if (buttons == null)
            {
                drawMode.Buttons = new GameButton[] { };
            }
            else
            {
                drawMode.Buttons = buttons;
                // The lists grow to fit but never shrink. With draw modes of 5 and then 3 buttons,
                // they stay at length 5, and the smaller mode uses the first 3 slots.
                while (buttonTouchId.Count < buttons.Length)
                {
                    buttonTouchId.Add(-1);
                    buttonSelected.Add(false);
                    buttonHover.Add(false);
                }

                // The mapping is rebuilt on every call, grouping buttons by GroupID in array
                // order.
                drawMode.ButtonGroupMapping = new Dictionary<int, List<GameButton>>();
                foreach (GameButton b in drawMode.Buttons)
                {
                    if (!drawMode.ButtonGroupMapping.ContainsKey(b.GroupID))
                    {
                        drawMode.ButtonGroupMapping.Add(b.GroupID, new List<GameButton>());
                    }
                    drawMode.ButtonGroupMapping[b.GroupID].Add(b);
                }
            }

            // Registering the same DrawMode again updates it without adding a duplicate.
            if (!AllDrawModes.Contains(drawMode))
            {
                AllDrawModes.Add(drawMode);
            }
        }

        public virtual void OnResize()
        {
        }

        public bool IsTransitioning
        {
            get 
            { 
                // True during a game-wide transition or any Start* or running fade or slide. It is
                // false in None, FadedIn, SlidIn and PoppedInNoFade.
                return (game.IsTransitioning || transitionMode == TransitionMode.FadingIn 
                    || transitionMode == TransitionMode.FadingOut || transitionMode == TransitionMode.SlidingOut
                    || transitionMode == TransitionMode.SlidingIn || transitionMode == TransitionMode.StartFadingIn
                    || transitionMode == TransitionMode.StartFadingOut || transitionMode == TransitionMode.StartSlidingIn
                    || transitionMode == TransitionMode.StartSlidingOut);
            }
        }

        protected void RegisterDemandAssets(params String[] assets)
        {
            // Created lazily, so a component that registers nothing keeps it null and
            // DemandAllAssets skips it.
            if (demandAssets == null)
                demandAssets = new List<string>();
            demandAssets.AddRange(assets);
        }

        public void DemandAllAssets()
        {
            if (demandAssets != null)
            {
                foreach (String str in demandAssets)
                {
                    AssetHelper.Demand(str);
                }
                // Nulled so later shows do not demand the same assets again.
                demandAssets = null;
            }
        }

        /// <summary>
        /// Works in three passes: all button images first, then one wrapped-text call per caption
        /// group, then the captions of ungrouped buttons one at a time.
        /// </summary>
        protected void DrawAllButtons()
        {
            GameButtonState state;
            for (int i = 0; i < DrawMode.Buttons.Length; i++)
            {
                state = GetButtonState(i);
                // Invisible states are not drawn at all, although IsClickable still accepts
                // ClickableInvisible for input.
                if (state == GameButtonState.NonClickableInvisible || state == GameButtonState.ClickableInvisible)
                {
                    continue;
                }
                // Passes two flags. The button is drawn highlighted if a touch holds it, its state
                // is a Highlighted one, or it has keyboard focus. It is drawn as active for the
                // Normal and Highlighted states and inactive otherwise, as with ClickableGrey.
                game.Util.DrawButton(batch, DrawMode.Buttons[i], buttonSelected[i] || state == GameButtonState.ClickableHighlighted
                    || state == GameButtonState.NonClickableHighlighted || curKeyboardButton == i,
                    state == GameButtonState.ClickableNormal || state == GameButtonState.ClickableHighlighted
                    || state == GameButtonState.NonClickableNormal || state == GameButtonState.NonClickableHighlighted,
                    Color.White, buttonHover[i]);
            }

            // With no mapping the method stops here, so ungrouped captions in the last pass are
            // skipped as well.
            if (DrawMode.ButtonGroupMapping == null)
            {
                return;
            }

            // DEFAULT_GROUP means "no group". Those captions are drawn one at a time in the loop
            // below.
            foreach (int key in DrawMode.ButtonGroupMapping.Keys)
            {
                if (key == GameButton.DEFAULT_GROUP)
                {
                    continue;
                }

                List<GameButton> lst = DrawMode.ButtonGroupMapping[key];
                List<WrappedTextCall> textCalls = new List<WrappedTextCall>();
                bool hasCalls = false;

                // Walks the full button array, not the group list, so that i stays the index the
                // state lists and GetButtonState use.
                for (int i = 0; i < DrawMode.Buttons.Length; i++)
                {
                    GameButton b = DrawMode.Buttons[i];
                    if (!lst.Contains(b))
                        continue;
                    Texture2D tex = AssetHelper.GetTexture(b.ButtonTex);
                    state = GetButtonState(i);
                    if (state == GameButtonState.NonClickableInvisible || state == GameButtonState.ClickableInvisible)
                    {
                        continue;
                    }

                    Color color = Color.White;
                    // Caption colours: dim gray for any state that is not Normal or Highlighted;
                    // white at alpha 135 when highlighted, touched or focused; otherwise plain
                    // white. Group captions ignore CaptionColor.
                    if (state != GameButtonState.ClickableNormal && state != GameButtonState.ClickableHighlighted
                        && state != GameButtonState.NonClickableNormal && state != GameButtonState.NonClickableHighlighted)
                        color = new Color(100, 100, 100, 255);
                    else
                    {
                        if (buttonSelected[i] || state == GameButtonState.ClickableHighlighted
                                || state == GameButtonState.NonClickableHighlighted || curKeyboardButton == i)
                            color = new Color(255, 255, 255, 135);
                    }
                    if (b.ButtonFont != null && b.ButtonFont.Length > 0)
                    {
                        hasCalls = true;
                        BMFont font = AssetHelper.GetBMFont(b.ButtonFont);
                        // The box is centred on the button and rounded by adding 0.5 before
                        // truncating. A 200x80 texture centred at (400, 240) gives a 150x60 box at
                        // (325, 210).
                        float width = tex.Width * BUTTON_TEXT_SCALE_CONST;
                        float height = tex.Height * BUTTON_TEXT_SCALE_CONST;
                        textCalls.Add(new WrappedTextCall(
                            b.Caption,
                            new Rectangle(
                                (int)(b.Center.X - width / 2 + 0.5f),
                                (int)(b.Center.Y - height / 2 + 0.5f),
                                (int)(width + 0.5f),
                                (int)(height + 0.5f)),
                            FontMode.Center,
                            VerticalAlign.Center,
                            color,
                            b.CaptionMultiline));
                    }
                }
                // The whole group is drawn in the font of its first button, and nothing is drawn
                // if no button in the group had a font.
                if (hasCalls)
                    batch.DrawWrappedString(AssetHelper.GetBMFont(lst[0].ButtonFont), textCalls.ToArray());
            }

            for (int i = 0; i < DrawMode.Buttons.Length; i++)
            {
                GameButton b = DrawMode.Buttons[i];
                if (b.GroupID == GameButton.DEFAULT_GROUP)
                {
                    Texture2D tex = AssetHelper.GetTexture(b.ButtonTex);

                    state = GetButtonState(i);
                    if (state == GameButtonState.NonClickableInvisible || state == GameButtonState.ClickableInvisible)
                    {
                        continue;
                    }

                    // Ungrouped captions start from the button's own CaptionColor. Highlighting
                    // keeps its RGB and sets alpha to 135.
                    Color color = b.CaptionColor;
                    if (state != GameButtonState.ClickableNormal && state != GameButtonState.ClickableHighlighted
                        && state != GameButtonState.NonClickableNormal && state != GameButtonState.NonClickableHighlighted)
                        color = new Color(100, 100, 100, 255);
                    else
                        if (buttonSelected[i] || state == GameButtonState.ClickableHighlighted
                                || state == GameButtonState.NonClickableHighlighted || curKeyboardButton == i)
                        color = new Color(b.CaptionColor, 135);
                    if (b.ButtonFont != null && b.ButtonFont.Length > 0)
                    {
                        BMFont font = AssetHelper.GetBMFont(b.ButtonFont);
                        float width = tex.Width * BUTTON_TEXT_SCALE_CONST;
                        float height = tex.Height * BUTTON_TEXT_SCALE_CONST;
                        batch.DrawWrappedString(
                            b.Caption,
                            new Rectangle(
                                (int)(b.Center.X - width / 2 + 0.5f),
                                (int)(b.Center.Y - height / 2 + 0.5f),
                                (int)(width + 0.5f),
                                (int)(height + 0.5f)),
                            FontMode.Center,
                            VerticalAlign.Center,
                            color,
                            b.CaptionMultiline,
                            font);
                    }
                }
            }
        }

        /// <summary>
        /// Draws one button image with a chosen base colour. Unlike DrawAllButtons, it draws no
        /// caption and ignores keyboard focus. Indices at or past the end of Buttons are ignored.
        /// </summary>
        protected void DrawButton(int button, Color baseColor)
        {
            if (button >= DrawMode.Buttons.Length)
            {
                return;
            }
            GameButtonState state = GetButtonState(button);
            if (state == GameButtonState.NonClickableInvisible || state == GameButtonState.ClickableInvisible)
            {
                return;
            }
            game.Util.DrawButton(batch, DrawMode.Buttons[button], buttonSelected[button] || state == GameButtonState.ClickableHighlighted 
                || state == GameButtonState.NonClickableHighlighted, 
                state == GameButtonState.ClickableNormal || state == GameButtonState.ClickableHighlighted 
                || state == GameButtonState.NonClickableNormal || state == GameButtonState.NonClickableHighlighted,
                baseColor, buttonHover[button]);
        }

        /// <summary>
        /// Initializes the child, which gives it the batch, and links it to this parent without
        /// showing it.
        /// </summary>
        protected void RegisterChild(SaladGameComponent child)
        {
            child.Initialize();
            child.Parent = this;
        }

        /// <summary>
        /// Shown and enabled at once; the fade itself starts on the next UpdateChildTransitions
        /// call.
        /// </summary>
        public virtual void ChildFadeIn()
        {
            Parent.ActiveChild = this;
            transitionMode = TransitionMode.StartFadingIn;
            game.SetupDrawMode(this);
            DemandAllAssets();
            Enabled = Visible = true;
        }

        /// <summary>
        /// Visible but disabled, so its Update and input do not run until the slide completes and
        /// UpdateChildTransitions enables it.
        /// </summary>
        public virtual void ChildSlideIn()
        {
            Parent.ActiveChild = this;
            transitionMode = TransitionMode.StartSlidingIn;
            game.SetupDrawMode(this);
            DemandAllAssets();
            Enabled = false;
            Visible = true;
        }

        /// <summary>
        /// No animation: going straight to FadedIn makes GetChildTransitionValue return 1.
        /// </summary>
        public virtual void ChildPopIn()
        {
            Parent.ActiveChild = this;
            game.SetupDrawMode(this);
            DemandAllAssets();
            Enabled = Visible = true;
            transitionMode = TransitionMode.FadedIn;
        }

        /// <summary>
        /// PoppedInNoFade falls to the last branch of GetChildTransitionValue, which returns 0
        /// rather than FadedIn's 1.
        /// </summary>
        public virtual void ChildPopInNoFade()
        {
            ChildPopIn();
            transitionMode = TransitionMode.PoppedInNoFade;
        }

        /// <summary>
        /// Input stops at once, but the component stays visible and stays the parent's ActiveChild
        /// until the slide ends in UpdateChildTransitions.
        /// </summary>
        public virtual void ChildSlideOut()
        {
            transitionMode = TransitionMode.StartSlidingOut;
            Enabled = false;
        }

        /// <summary>
        /// Parent must be set; it is used without a null check.
        /// </summary>
        public virtual void ChildPopOut()
        {
            Parent.ActiveChild = null;
            Enabled = Visible = false;
        }

        /// <summary>
        /// Any show or hide resets every button's press, hover and touch owner, so a press cannot
        /// carry over; keyboard focus is reset only when keyboard buttons are enabled.
        /// </summary>
        protected override void OnVisibleChanged(object sender, EventArgs args)
        {
            base.OnVisibleChanged(sender, args);
            for (int i = 0; i < buttonSelected.Count; i++)
            {
                buttonSelected[i] = false;
                buttonHover[i] = false;
                buttonTouchId[i] = -1;
            }
            if (keyboardButtonsEnabled)
            {
                curKeyboardButton = -1;
            }
        }

        /// <summary>
        /// Hook for subclasses. It receives the button's index in DrawMode.Buttons.
        /// </summary>
        public virtual void ButtonSelected(int button)
        {
        }

        /// <summary>
        /// By default every button is clickable and drawn normally.
        /// </summary>
        protected virtual GameButtonState GetButtonState(int button)
        {
            return GameButtonState.ClickableNormal;
        }

        /// <summary>
        /// The states in which a touch, a click or keyboard activation fires the button.
        /// </summary>
        static bool IsClickable(GameButtonState state)
        {
            // NonClickable states never fire. ClickableInvisible does fire, even though the draw
            // methods skip it.
            return state == GameButtonState.ClickableNormal || state == GameButtonState.ClickableGrey
                || state == GameButtonState.ClickableHighlighted || state == GameButtonState.ClickableInvisible;
        }

        internal virtual void OnBackButton()
        {
            // Pops out only when a parent exists and has an active child.
            if (Parent != null && Parent.ActiveChild != null)
            {
                ChildPopOut();
            }
        }

        public float GetChildTransitionValue()
        {
            if (transitionMode == TransitionMode.FadingIn)
            {
                // Fades are linear: 350 ms into a fade-in gives 0.5, and a fade-out mirrors it.
                return MathHelper.Clamp((float)(transitionTime.TotalSeconds / TRANSITION_FADE_TIME.TotalSeconds), 0f, 1f);
            }
            else if (transitionMode == TransitionMode.FadingOut)
            {
                return 1f - MathHelper.Clamp((float)(transitionTime.TotalSeconds / TRANSITION_FADE_TIME.TotalSeconds), 0f, 1f);
            }
            else if (transitionMode == TransitionMode.FadedIn)
            {
                return 1f;
            }
            else if (transitionMode == TransitionMode.SlidingIn)
            {
                // Slide-in returns the remaining offset, easing from 1 to 0 with a cube: at 350 ms
                // it is (1 - 0.5)^3 = 0.125. Slide-out returns 1 minus the same curve, 0.875 at
                // that point.
                return (float)Math.Pow((1 - transitionTime.TotalSeconds / TRANSITION_SLIDE_TIME.TotalSeconds), 3);
            }
            else if (transitionMode == TransitionMode.SlidingOut)
            {
                return 1f - (float)Math.Pow((1 - transitionTime.TotalSeconds / TRANSITION_SLIDE_TIME.TotalSeconds), 3);
            }
            else if (transitionMode == TransitionMode.StartSlidingIn)
            {
                // Matches SlidingIn at time zero, so there is no jump on the frame the slide
                // starts; StartSlidingOut likewise matches SlidingOut's 0.
                return 1f;
            }
            else if (transitionMode == TransitionMode.StartSlidingOut)
            {
                return 0f;
            }
            else
            {
                return 0f;
            }
        }

        public void UpdateChildTransitions(GameTime gameTime)
        {
            // First turns a Start* request into its running mode with a zeroed timer; the same
            // call then adds elapsed time, so the first frame already advances.
            if (transitionMode == TransitionMode.StartFadingIn)
            {
                transitionTime = TimeSpan.Zero;
                transitionMode = TransitionMode.FadingIn;
            }
            else if (transitionMode == TransitionMode.StartFadingOut)
            {
                transitionTime = TimeSpan.Zero;
                transitionMode = TransitionMode.FadingOut;
            }
            else if (transitionMode == TransitionMode.StartSlidingIn)
            {
                transitionTime = TimeSpan.Zero;
                transitionMode = TransitionMode.SlidingIn;
            }
            else if (transitionMode == TransitionMode.StartSlidingOut)
            {
                transitionTime = TimeSpan.Zero;
                transitionMode = TransitionMode.SlidingOut;
            }

            if (transitionMode == TransitionMode.FadingIn)
            {
                transitionTime += gameTime.ElapsedGameTime;
                // The comparison is strict, so at exactly 700 ms the transition is still running.
                if (transitionTime > TRANSITION_FADE_TIME)
                {
                    transitionMode = TransitionMode.FadedIn;
                    return;
                }
            }
            else if (transitionMode == TransitionMode.FadingOut)
            {
                transitionTime += gameTime.ElapsedGameTime;
                if (transitionTime > TRANSITION_FADE_TIME)
                {
                    // Fading out ends in None but leaves Visible and the parent's ActiveChild
                    // untouched.
                    transitionMode = TransitionMode.None;
                    return;
                }
            }
            else if (transitionMode == TransitionMode.SlidingIn)
            {
                transitionTime += gameTime.ElapsedGameTime;
                if (transitionTime > TRANSITION_SLIDE_TIME)
                {
                    // Only a finished slide-in enables input, balancing the Enabled = false set in
                    // ChildSlideIn.
                    transitionMode = TransitionMode.SlidIn;
                    Enabled = true;
                    return;
                }
            }
            else if (transitionMode == TransitionMode.SlidingOut)
            {
                transitionTime += gameTime.ElapsedGameTime;
                if (transitionTime > TRANSITION_SLIDE_TIME)
                {
                    transitionMode = TransitionMode.None;
                    Visible = false;
                    // The end of a slide-out hides the component and clears the parent's
                    // ActiveChild, completing ChildSlideOut.
                    Parent.ActiveChild = null;
                    return;
                }
            }
        }

        public TouchCollection GetTrueTouchState()
        {
            // The game maps raw touches into this DrawMode's coordinates, which is the space
            // Buttons.Contains expects.
            return game.GetRawTouchState(DrawMode);
        }

        public Vector2 GetTrueMouseVector()
        {
            MouseState mouse = Mouse.GetState();
            Vector2 mousePos = new Vector2(mouse.X, mouse.Y);
            DrawMode dm =  DrawMode;
            // Undoes the DrawMode transform. With Translate (80, 0) and Scale 1.5, a mouse at
            // (380, 300) maps to (200, 200).
            return new Vector2(
                (mousePos.X - dm.Translate.X) / dm.Scale.X,
                (mousePos.Y - dm.Translate.Y) / dm.Scale.Y);
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
            
            //try buttons
            TouchCollection touchState = GetTrueTouchState();

            if (touchState.Count > 0)
            {
                for (int i = 0; i < touchState.Count; i++)
                {
                    TouchLocation location = touchState[i];
					// A new touch selects every clickable button under it, plays that button's
					// sound, and records the touch id as the owner.
					if (location.State == TouchLocationState.Pressed)
					{
						for (int buttonIndex = 0; buttonIndex < DrawMode.Buttons.Length; buttonIndex++)
						{
							if (DrawMode.Buttons[buttonIndex].Contains(location.Position))
							{
								if (IsClickable(GetButtonState(buttonIndex)))
								{
									if (DrawMode.Buttons[buttonIndex].Sound != null)
									{
										game.SoundsEngine.PlaySoundEffect(DrawMode.Buttons[buttonIndex].Sound);
									}
									buttonSelected[buttonIndex] = true;
									buttonTouchId[buttonIndex] = location.Id;
								}
							}
						}
					}
					else if (location.State == TouchLocationState.Moved)
					{
						// Sliding a finger off its button deselects it, and sliding back on
						// reselects it; only the first button owned by that touch is updated.
						for (int buttonIndex = 0; buttonIndex < DrawMode.Buttons.Length; buttonIndex++)
						{
							if (buttonTouchId[buttonIndex] == location.Id)
							{
								buttonSelected[buttonIndex] = DrawMode.Buttons[buttonIndex].Contains(location.Position);
								break;
							}
						}
					}
					else if (location.State == TouchLocationState.Released)
					{
						// A button fires only if the owning touch is released while still over it
						// and the button is still clickable then; the button is cleared either
						// way.
						for (int buttonIndex = 0; buttonIndex < DrawMode.Buttons.Length; buttonIndex++)
						{
							if (buttonTouchId[buttonIndex] == location.Id)
							{
                                if (buttonSelected[buttonIndex])
                                {
									if (IsClickable(GetButtonState(buttonIndex)))
									{
										ButtonSelected(buttonIndex);
									}
                                }

								buttonSelected[buttonIndex] = false;
								buttonTouchId[buttonIndex] = -1;
								break;
							}
						}
					}
                }
            }
            else
            {
                // With no touches at all, every selection and owner is cleared, so a lost touch
                // cannot leave a button stuck pressed.
                for (int buttonIndex = 0; buttonIndex < DrawMode.Buttons.Length; buttonIndex++)
                {
                    buttonSelected[buttonIndex] = false;
                    buttonTouchId[buttonIndex] = -1;
                }
            }

            // Hover follows the mouse every frame, independent of touches.
            Vector2 mouseVector = GetTrueMouseVector();
            for (int buttonIndex = 0; buttonIndex < DrawMode.Buttons.Length; buttonIndex++)
            {
                buttonHover[buttonIndex] = DrawMode.Buttons[buttonIndex].Contains(mouseVector);
            }

            if (keyboardButtonsEnabled)
            {
                int numButtons = DrawMode.Buttons.Length;
                // With no focus, the first navigation or activation key only places focus on the
                // first button in Normal, Grey or Highlighted clickable state. If none qualifies,
                // focus ends on the last button; with zero buttons it stays -1.
                if (curKeyboardButton == -1)
                {
                    if (game.IsKeyPressed(Keys.Left) || game.IsKeyPressed(Keys.Right) || 
                        game.IsKeyPressed(Keys.Up) || game.IsKeyPressed(Keys.Down) || 
                        game.IsKeyPressed(Keys.Space) || game.IsKeyPressed(Keys.Enter) || game.IsKeyPressed(Keys.Tab))
                    {
                        for (int i = 0; i < numButtons; i++)
                        {
                            curKeyboardButton = i;
                            GameButtonState state = GetButtonState(curKeyboardButton);
                            if (state == GameButtonState.ClickableNormal || state == GameButtonState.ClickableGrey)
                            {
                                return;
                            }
                            if (state == GameButtonState.ClickableHighlighted)
                            {
                                return;
                            }
                        }
                        return;
                    }
                }
                else
                {
                    // Shift+Tab is tested before the forward case, so it moves backward instead of
                    // being taken as plain Tab.
                    if (game.IsKeyPressed(Keys.Left) || game.IsKeyPressed(Keys.Up) ||
                        (game.IsKeyPressed(Keys.Tab) && (game.IsKeyDown(Keys.LeftShift) || game.IsKeyDown(Keys.RightShift))))
                    {
                        for (int i = 0; i < numButtons; i++)
                        {
                            // Wraps around: with 4 buttons, stepping back from 0 gives (0 - 1 + 4)
                            // % 4 = 3. After at most numButtons steps, focus returns to where it
                            // began if no button qualifies.
                            curKeyboardButton = (curKeyboardButton - 1 + numButtons) % numButtons;
                            GameButtonState state = GetButtonState(curKeyboardButton);
                            if (state == GameButtonState.ClickableNormal || state == GameButtonState.ClickableGrey)
                            {
                                return;
                            }
                            if (state == GameButtonState.ClickableHighlighted)
                            {
                                return;
                            }
                        }
                        // Each key branch returns, so at most one keyboard action happens per
                        // frame.
                        return;
                    }
                    if (game.IsKeyPressed(Keys.Right) || game.IsKeyPressed(Keys.Down) || game.IsKeyPressed(Keys.Tab))
                    {
                        for (int i = 0; i < numButtons; i++)
                        {
                            // Forward step: with 4 buttons, 3 wraps to (3 + 1) % 4 = 0.
                            curKeyboardButton = (curKeyboardButton + 1) % numButtons;
                            GameButtonState state = GetButtonState(curKeyboardButton);
                            if (state == GameButtonState.ClickableNormal || state == GameButtonState.ClickableGrey)
                            {
                                return;
                            }
                            if (state == GameButtonState.ClickableHighlighted)
                            {
                                return;
                            }
                        }
                        return;
                    }
                    // Like a touch, activation fires the focused button only while it is clickable.
                    if (game.IsKeyPressed(Keys.Space) || game.IsKeyPressed(Keys.Enter))
                    {
                        if (IsClickable(GetButtonState(curKeyboardButton)))
                        {
                            ButtonSelected(curKeyboardButton);
                        }
                        return;
                    }
                }
            }
            else
            {
                // With keyboard buttons off, no button keeps focus.
                curKeyboardButton = -1;
            }
        }
    }
}
