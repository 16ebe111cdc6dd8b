/*
 * Shows the pack-selection map: five pack buttons and their scenery sit on a wide layout that the
 * player scrolls sideways by dragging or with the mouse wheel, inside a clamped range. Update
 * reads input into currentPosition, and each frame UpdateButtonPositions applies that value to the
 * pack buttons. Draw renders the scenery inside a context translated by currentPosition, and the
 * buttons, connector lines and star badges in screen space. The saved AppSettings fields
 * UnlockedPack and LastSeenPack decide which packs are clickable. Draw also runs the timed line
 * animation that reveals a newly unlocked pack, advancing and saving LastSeenPack. Settings read
 * here are shared with the rest of the game through AppSettingsManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BubblePop.GameModel;
using BubblePop.Utils;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Salad;
using BubblePop.GameModel.Particles;

namespace BubblePop.Screens
{
    public class PackScreen : SaladGameComponent
    {
        /// <summary>
        /// Scroll limits are halved where they are used, so currentPosition.X is kept in [-625,
        /// 625] by integer division (1250 / 2 = 625).
        /// </summary>
        private readonly int MIN_BOUND = -1250;
        private readonly int MAX_BOUND = 1250;
        private readonly float SCROLL_WHEEL_CONST = 0.2f;

        /// <summary>
        /// Source rectangles cut from the "packscreen/asteroidmine" texture. The X/Y of each
        /// rectangle also serves as that piece's offset from (-580, 440) when Draw scatters the
        /// pieces.
        /// </summary>
        private Rectangle[] ASTEROID_SOURCES = new Rectangle[] { new Rectangle(179, 187, 263, 247), new Rectangle(455, 150, 200, 127), new Rectangle(258, 0, 112, 97), new Rectangle(69, 59, 103, 122), new Rectangle(86, 422, 104, 91), new Rectangle(472, 365, 104, 112) };
        /// <summary>
        /// Map-space centres of the three nova rocks; RockOffsets holds the per-frame shake added
        /// to each, with only one rock non-zero at a time.
        /// </summary>
        private Vector2[] ROCK_POSITIONS = new Vector2[] { new Vector2(2131, 530), new Vector2(2104, 660), new Vector2(1816, 610) };
        private Vector2[] RockOffsets = new Vector2[] { Vector2.Zero, Vector2.Zero, Vector2.Zero };
        /// <summary>
        /// Indices into mainDraw.Buttons. They must match the order of buttons passed to
        /// InitializeDrawMode, and pack index + 1 is the PackId stored on selection (asteroid = 1 …
        /// nova = 5).
        /// </summary>
        private const int ASTEROID_BUTTON = 0;
        private const int STAR_BUTTON = 1;
        private const int PLANET_BUTTON = 2;
        private const int COMET_BUTTON = 3;
        private const int NOVA_BUTTON = 4;
        private const int BACK_BUTTON = 5;

        /// <summary>
        /// Three sampled spline paths around the planet with their cumulative arc lengths, built
        /// once in Initialize and walked by DrawRingSparkles through GetPointAt.
        /// </summary>
        private List<float> PathOneLengths;
        private List<Vector2> PathOne;
        private List<float> PathTwoLengths;
        private List<Vector2> PathTwo;
        private List<float> PathThreeLengths;
        private List<Vector2> PathThree;

        /// <summary>
        /// drawTimer measures progress of the two-second connector animation toward a newly
        /// unlocked pack. sparklesTimer keeps growing so the ring sparkles keep travelling.
        /// </summary>
        TimeSpan DRAW_LINE_TIME = TimeSpan.FromSeconds(2);
        TimeSpan SPARK_TIME = TimeSpan.FromSeconds(2);
        TimeSpan drawTimer = TimeSpan.Zero;
        TimeSpan sparklesTimer = TimeSpan.Zero;

        /// <summary>
        /// When true the map coasts on mapVelocity with decay. A touch press sets it false so the
        /// finger drives the map directly.
        /// </summary>
        public bool useVelocity = false;
        int lastMouseScroll = 0;
        /// <summary>
        /// snapDraw gets no buttons and makes Draw show only a tiled background.
        /// </summary>
        private DrawMode mainDraw = new DrawMode(1600, 960);
        private DrawMode snapDraw = new DrawMode(320, 768);

        /// <summary>
        /// Offset between the finger and the map origin, recorded on press so dragging keeps the
        /// grabbed point under the finger.
        /// </summary>
        private Vector2 touchPosition = Vector2.Zero;
        private Vector2 mapVelocity = Vector2.Zero;
        private Vector2 currentPosition = Vector2.Zero;

        /// <summary>
        /// Created lazily once the comet pack is clickable, then moved with the map every Update.
        /// </summary>
        private Trigger trailParticleTrigger;

        /// <summary>
        /// colorSwap picks the space-station light colour. canSwap makes it toggle at most once per
        /// sine cycle.
        /// </summary>
        private bool colorSwap = false;
        private Color pulsateTarget = Color.LightBlue;

        private bool canSwap = false;

        /// <summary>
        /// Nova rock shake cycle: shake for shakeDuration seconds, rest for pauseDuration seconds,
        /// then shake a newly chosen rock; shakeTimer counts both phases.
        /// </summary>
        private bool shaking = true;
        private float shakeMagnitude = 4, shakeDuration = 0.5f, shakeTimer = 0, pauseDuration = 2;
        private Vector2 shakeOffset = Vector2.Zero;
        private int shakinRock = 0;

        public ReviewDialog reviewDialog;

        public PackScreen(SaladGame game)
            : base(game)
        {

        }

        /// <summary>
        /// Builds both draw modes, sets pressed textures for the pack buttons, precomputes the
        /// sparkle paths and registers the review dialog as a child.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            // Button order here fixes the index constants above. OrigCenter values are map
            // coordinates that UpdateButtonPositions shifts by currentPosition.
            InitializeDrawMode(mainDraw, new GameButton(new Vector2(-194, 691), "packscreen/asteroid"), new GameButton(new Vector2(314, 277), "packscreen/star"), new GameButton(new Vector2(770, 690), "packscreen/planet"), new GameButton(new Vector2(1224, 277), "packscreen/comet"), new GameButton(new Vector2(1640, 690), "packscreen/nowa"), new GameButton(new Vector2(120, 80), "backbutton", "pressedbackbutton"));
            InitializeDrawMode(snapDraw, null);

            mainDraw.Buttons[ASTEROID_BUTTON].PressedButtonTex = "packscreen/asteroidpressed";
            mainDraw.Buttons[STAR_BUTTON].PressedButtonTex = "packscreen/starpressed";
            mainDraw.Buttons[PLANET_BUTTON].PressedButtonTex = "packscreen/planetpressed";
            mainDraw.Buttons[COMET_BUTTON].PressedButtonTex = "packscreen/cometpressed";
            mainDraw.Buttons[NOVA_BUTTON].PressedButtonTex = "packscreen/nowapressed";

            // The first and last control points are repeated so that CreatePath's Catmull-Rom
            // segments start and end exactly on them. Six points give three segments.
            PathOne = CreatePath(10,
                                 new Vector2(400, 960),
                                 new Vector2(400, 960),
                                 new Vector2(250, 550),
                                 new Vector2(500, 580),
                                 new Vector2(560, 1460),
                                     new Vector2(560, 1460));

            PathOneLengths = ComputeLength(PathOne);

            PathTwo = CreatePath(10,
                                 new Vector2(360, 960),
                                 new Vector2(360, 960),
                                 new Vector2(210, 550),
                                 new Vector2(500, 580),
                                 new Vector2(520, 1460),
                                     new Vector2(520, 1460));
            PathTwoLengths = ComputeLength(PathTwo);


            PathThree = CreatePath(10,
                                 new Vector2(260, 960),
                                 new Vector2(260, 960),
                                 new Vector2(110, 550),
                                 new Vector2(520, 580),
                                 new Vector2(500, 1460),
                                 new Vector2(500, 1460));


            PathThreeLengths = ComputeLength(PathThree);

            reviewDialog = new ReviewDialog(game);
            RegisterChild(reviewDialog);
                                     
        }

        /// <summary>
        /// On becoming visible, resets scroll state and the reveal timer and jumps the map toward
        /// the newest unlocked pack. It also swaps the background and clears old particles.
        /// </summary>
        protected override void OnVisibleChanged(object sender, EventArgs args)
        {
            base.OnVisibleChanged(sender, args);

            if (Visible)
            {
                currentPosition = Vector2.Zero;
                mapVelocity = Vector2.Zero;
                drawTimer = TimeSpan.Zero;
                useVelocity = true;

                // Start offsets by UnlockedPack: 1 or 2 → 625, 3 → 325, 4 → -125, and any other
                // value (0, 5 and above) → -475. Each stays within the clamp range.
                if (AppSettingsManager.AppSettings.UnlockedPack == 1 || AppSettingsManager.AppSettings.UnlockedPack == 2)
                {
                    currentPosition = new Vector2(MAX_BOUND / 2, 0);
                }
                else if (AppSettingsManager.AppSettings.UnlockedPack == 3)
                {
                    currentPosition = new Vector2(MAX_BOUND / 2 - 300, 0);
                }
                else if (AppSettingsManager.AppSettings.UnlockedPack == 4)
                {
                    currentPosition = new Vector2(MAX_BOUND / 2 - 750, 0);
                }
                else
                    currentPosition = new Vector2(MAX_BOUND / 2 - 1100, 0);

                UpdateButtonPositions();

                game.SetBackgroundImage("packscreen/background");

                ParticleRenderer.Instance.ClearParticles();
            }
        }

        protected override void OnEnabledChanged(object sender, EventArgs args)
        {
            base.OnEnabledChanged(sender, args);

            // Re-reading the wheel value here means scrolling done while the screen was disabled
            // is not applied as one jump when Update next compares values.
            lastMouseScroll = Mouse.GetState().ScrollWheelValue;

            if (!Enabled)
            {
                game.SetBackgroundImage("background0");
            }
        }

        internal override void OnBackButton()
        {
            ButtonSelected(BACK_BUTTON);
        }

        /// <summary>
        /// Back goes to the main menu. A pack button either starts the tutorial level directly or
        /// records the pack and opens the level screen.
        /// </summary>
        public override void ButtonSelected(int button)
        {
            base.ButtonSelected(button);

            if (button == BACK_BUTTON)
            {
                game.StartTransition("mainMenu");
            }
            else if (button >= ASTEROID_BUTTON && button <= NOVA_BUTTON)
            {
                // On the first tutorial level, any pack button forces pack 1, level 1. StartGame
                // runs before the transition so the game model is prepared when it is shown.
                if (AppSettingsManager.AppSettings.TutorialMode && AppSettingsManager.AppSettings.UnlockedLevel == 1)
                {
                    AppSettingsManager.AppSettings.PackId = 1;
                    AppSettingsManager.AppSettings.LevelId = 1;

                    ((GameModelUI)game["gameModel"]).StartGame();
                    game.StartTransition("gameModel");
                }
                else
                {
                    // Maps button index to a 1-based pack id, e.g. PLANET_BUTTON (2) → PackId 3.
                    AppSettingsManager.AppSettings.PackId = button + 1;
                    game.StartTransition("levelScreen");
                }
            }
        }

        /// <summary>
        /// Decides each button's state in order: hidden while this screen transitions out, then
        /// tutorial gating, then the reveal and unlock rules for packs. Other buttons use the base
        /// behaviour.
        /// </summary>
        protected override GameButtonState GetButtonState(int button)
        {
            if (game.IsTransitioning && game.TransitionSource.Equals("packScreen"))
            {
                return GameButtonState.NonClickableInvisible;
            }
            else if (AppSettingsManager.AppSettings.TutorialMode && button < BACK_BUTTON)
            {
                // In tutorial mode only the asteroid pack is clickable. The back button skips this
                // branch because of the button < BACK_BUTTON test.
                if (button == ASTEROID_BUTTON)
                {
                    return GameButtonState.ClickableNormal;
                }
                else
                {
                    return GameButtonState.NonClickableGrey;
                }

            }
            else if (button >= ASTEROID_BUTTON && button <= NOVA_BUTTON)
            {
                // While a reveal is pending, only packs up to LastSeenPack are clickable, so a
                // newly unlocked pack stays grey until its line has been drawn. Example:
                // LastSeenPack = 1, UnlockedPack = 3 → buttons 0–1 clickable, button 2 grey. Once
                // Draw raises LastSeenPack to 2, the condition fails and the unlock rule below
                // applies.
                if (AppSettingsManager.AppSettings.LastSeenPack < AppSettingsManager.AppSettings.UnlockedPack - 1 && AppSettingsManager.AppSettings.LastSeenPack < 4)
                {
                    if (button > AppSettingsManager.AppSettings.LastSeenPack)
                    {
                        return GameButtonState.NonClickableGrey;
                    }
                    else
                    {
                        return GameButtonState.ClickableNormal;
                    }
                }

                // Pack button b is unlocked when b + 1 ≤ UnlockedPack, e.g. UnlockedPack 3 enables
                // buttons 0, 1 and 2.
                if (button + 1 <= AppSettingsManager.AppSettings.UnlockedPack)
                {
                    return GameButtonState.ClickableNormal;
                }
                else
                {
                    return GameButtonState.NonClickableGrey;
                }
            }

            return base.GetButtonState(button);
        }

        /// <summary>
        /// Per frame: maybe opens the review dialog, applies touch and wheel input to
        /// currentPosition, and keeps the comet trail attached to the map. Particles are updated
        /// here while Draw renders them.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            // Ask user for review
            if (AppSettingsManager.AppSettings.UnlockedPack >= 5 && !AppSettingsManager.AppSettings.ShownReviewOnPackScreen && !AppSettingsManager.AppSettings.ReviewedGameAlready)
            {
                // The flag is set before fading in, so the dialog is requested only once even
                // though this check runs every frame.
                AppSettingsManager.AppSettings.ShownReviewOnPackScreen = true;
                reviewDialog.ChildFadeIn();
            }

            UpdateButtonPositions();

            UpdateMapTouch();

            MouseState state = Mouse.GetState();

            // Wheel movement adds to velocity rather than position; a wheel change of 120 adds 24
            // to mapVelocity.X.
            if (state.ScrollWheelValue != lastMouseScroll)
            {
                useVelocity = true;
                mapVelocity.X += (state.ScrollWheelValue - lastMouseScroll) * SCROLL_WHEEL_CONST;
                lastMouseScroll = state.ScrollWheelValue;
            }

            // Inertia: the velocity is added, the X is clamped and only X is kept, then velocity
            // decays by 10% per update, e.g. 24 → 21.6 → 19.44.
            if (useVelocity)
            {
                currentPosition += mapVelocity;


                currentPosition = new Vector2(MathHelper.Clamp(currentPosition.X, MIN_BOUND / 2, MAX_BOUND / 2), 0);

                mapVelocity *= 0.9f;
            }
            else
            {
                currentPosition = new Vector2(MathHelper.Clamp(currentPosition.X, MIN_BOUND / 2, MAX_BOUND / 2), 0);
            }

            // The trail emitter sits at map point (1100, 400), so its world position is shifted by
            // currentPosition like the scenery.
            if (trailParticleTrigger != null)
            {
                // Update particle for comet trail
                trailParticleTrigger.Position = (new Vector2(1100, 400) + currentPosition).ToVector3();
            }

            // Created once, the first time the comet pack becomes clickable, then kept.
            if (GetButtonState(COMET_BUTTON) == GameButtonState.ClickableNormal && trailParticleTrigger == null)
            {
                // Comet trail
                trailParticleTrigger = ParticleRenderer.Instance.TriggerEffectInstance(new Vector2(1100, 400), "comettrail", 100000);
            }

            ParticleRenderer.Instance.Update(gameTime);
        }

        /// <summary>
        /// Reads only the first touch. Press grabs the map, move drags it while smoothing a
        /// velocity, and release hands that velocity to the inertia code in Update.
        /// </summary>
        private void UpdateMapTouch()
        {
            TouchCollection tc = GetTrueTouchState();

            if (tc.Count > 0)
            {
                TouchLocation mainTouch = tc[0];

                if (mainTouch.State == TouchLocationState.Pressed)
                {
                    useVelocity = false;
                    // Stores finger minus map offset so that Moved can rebuild the map position as
                    // finger minus this value.
                    touchPosition = mainTouch.Position - currentPosition;
                }
                else if (mainTouch.State == TouchLocationState.Moved)
                {
                    // difference is this frame's movement in pixels; it feeds the velocity before
                    // the position is replaced.
                    Vector2 newPosition = mainTouch.Position - touchPosition;
                    Vector2 difference = newPosition - currentPosition;

                    // Moves velocity halfway toward the latest movement each frame: from 0 with
                    // steady 10-pixel moves it goes 5, 7.5, 8.75. A flick therefore keeps recent
                    // speed without jitter.
                    mapVelocity += (difference - mapVelocity) * 0.5f;

                    currentPosition = newPosition;
                }
                else if (mainTouch.State == TouchLocationState.Released)
                {
                    // Turning velocity back on lets the map coast on the smoothed drag speed, with
                    // Update doing the clamping and decay.
                    useVelocity = true;
                }
            }
        }

        private void UpdateButtonPositions()
        {
            // Only the five pack buttons scroll with the map. The back button keeps its fixed
            // screen position.
            for (int b = ASTEROID_BUTTON; b <= NOVA_BUTTON; ++b)
            {
                GameButton button = mainDraw.Buttons[b];
                button.Center = button.OrigCenter + currentPosition;
            }
        }

        /// <summary>
        /// In snap mode draws only a tiled background. Otherwise it draws particles, then the
        /// translated scenery, then connector lines, star badges and buttons in screen space. Draw
        /// also advances the reveal animation and the shake and sparkle timers.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            if (DrawMode == snapDraw)
            {
                GraphicsDevice.Clear(new Color(25, 54, 59));

                Texture2D backgroundTex = AssetHelper.GetTexture("snaptile");
                // Scales the tile to the full base width and centres it vertically. A 640×400 tile
                // would scale by 0.5 to a height of 200, offset by (BaseHeight - 200) / 2.
                float scale = (float)DrawMode.BaseWidth / backgroundTex.Width;
                int height = (int)((scale * backgroundTex.Height) + 0.5f);
                batch.Draw(backgroundTex, new Rectangle(0, (DrawMode.BaseHeight - height) / 2, DrawMode.BaseWidth, height), Color.White);

                return;
            }

            // Particles are drawn with the main transform before the translated context is pushed.
            // The comet trail follows the map through its trigger position instead.
            ParticleRenderer.Instance.Draw(batch, mainDraw.Transform);

            // All scenery between SaveContext and RestoreContext uses raw map coordinates and
            // moves with currentPosition. Buttons and lines are drawn after the restore because
            // their centres already include the offset.
            batch.SaveContext();
            batch.TranslateContext(currentPosition);

            Color highlightColor = Color.White;
            Color disabledColor = Color.Gray;

            // Fade stuff out if necessary
            if (game.IsTransitioning && game.TransitionSource == "packScreen")
            {
                // While leaving this screen, colours fade by 0.7 - max(0.6, t)³, where t is the
                // transition time ratio. Up to t = 0.6 the factor is 0.7 - 0.216 = 0.484, and at t
                // = 0.8 it is 0.7 - 0.512 = 0.188.
                highlightColor = Color.White * (float)(0.7 - Math.Pow(Math.Max(0.6, game.TransitionTime.TotalSeconds / game.BaseTransitionTime.TotalSeconds), 3));
                disabledColor = Color.Gray * (float)(0.7 - Math.Pow(Math.Max(0.6, game.TransitionTime.TotalSeconds / game.BaseTransitionTime.TotalSeconds), 3));
            }

            batch.DrawAssetCentered(AssetHelper.GetTexture("packscreen/asteroidminebackground"), new Vector2(-340, 670), highlightColor);

            double timePassed = gameTime.TotalGameTime.TotalSeconds;
            float sinTime = (float)Math.Sin(timePassed);

            // Each asteroid piece bobs by up to 15 pixels on sin(time), with even and odd pieces
            // moving and spinning in opposite directions.
            for (int i = 0; i < ASTEROID_SOURCES.Count(); ++i)
            {
                Vector2 origin = new Vector2(ASTEROID_SOURCES[i].Width, ASTEROID_SOURCES[i].Height) / 2;
                Vector2 center = new Vector2(-580, 440) + new Vector2(ASTEROID_SOURCES[i].X, ASTEROID_SOURCES[i].Y);
                // Spin rate in degrees per second is the first source's height divided by 40 (247
                // / 40 ≈ 6.2) for every piece, with the sign flipped for odd indices.
                batch.Draw(AssetHelper.GetTexture("packscreen/asteroidmine"), center + new Vector2(0, sinTime * (i % 2 == 0 ? 1 : -1) * 15), ASTEROID_SOURCES[i], highlightColor, MathHelper.ToRadians((float)(gameTime.TotalGameTime.TotalSeconds * ASTEROID_SOURCES[0].Height / 40 * (i % 2 == 0 ? 1 : -1))), origin, Vector2.One, SpriteEffects.FlipHorizontally, 0);
            }

            batch.DrawAssetCentered(AssetHelper.GetTexture("packscreen/spacestationbeta"), new Vector2(350, 160), GetButtonState(STAR_BUTTON) == GameButtonState.ClickableNormal ? highlightColor : disabledColor);

            // The light pulses on sin(4t), about one cycle every 1.57 seconds, and reuses sinTime,
            // which then stays at that value for the nova glow below.
            if (GetButtonState(STAR_BUTTON) == GameButtonState.ClickableNormal)
            {
                sinTime = (float)Math.Sin(timePassed * 4);

                if (colorSwap)
                    batch.DrawAssetCentered(AssetHelper.GetTexture("packscreen/spacelight"), new Vector2(350, 160), Color.LightSkyBlue * sinTime);
                else
                    batch.DrawAssetCentered(AssetHelper.GetTexture("packscreen/spacelight"), new Vector2(350, 160), Color.LightGreen * sinTime);
                // canSwap is set only once the sine has reached 0.5, so the colour toggles once
                // per cycle on the downswing and not on every frame below -0.5.
                if (sinTime < -0.5 && canSwap)
                {
                    colorSwap = !colorSwap;
                    canSwap = false;
                }

                if (sinTime >= 0.5)
                    canSwap = true;
            }

            // The nova shake runs only while the nova pack is clickable, and its timer advances
            // only when Draw runs.
            if (GetButtonState(NOVA_BUTTON) == GameButtonState.ClickableNormal)
            {
                shakeTimer += (float)gameTime.ElapsedGameTime.TotalSeconds;

                if (shaking && shakeTimer >= shakeDuration)
                {
                    shaking = false;
                    shakeTimer = 0;
                }

                if (!shaking && shakeTimer > pauseDuration)
                {
                    shakeTimer = 0;
                    shaking = true;
                    // Picks which rock the next shake phase moves; the other two offsets are
                    // zeroed below.
                    shakinRock = RandomHelper.RandomIntNumber(0, 3);
                }

                if (shaking)
                {
                    float percent = shakeTimer / shakeDuration;
                    // Shake strength falls off quadratically over the phase: magnitude 4 gives
                    // damper 4 at the start, 3 at the halfway point and 0 at the end. Each axis
                    // offset is random in [0, 2] times the damper.
                    float damper = shakeMagnitude * (1 - percent * percent);
                    shakeOffset = new Vector2(RandomHelper.GetRandomFloat(0, 2), RandomHelper.GetRandomFloat(0, 2)) * damper;
                }
                else
                {
                    shakeOffset = Vector2.Zero;
                }

                RockOffsets[0] = RockOffsets[1] = RockOffsets[2] = Vector2.Zero;
                RockOffsets[shakinRock] = shakeOffset;

                // The glow alpha is sinTime, which is sin(4t) if the star branch above ran this
                // frame and sin(t) otherwise.
                batch.DrawAssetCentered(AssetHelper.GetTexture("packscreen/novasystemglow"), new Vector2(1900, 740), highlightColor * sinTime);
                batch.DrawAssetCentered(AssetHelper.GetTexture("packscreen/rock1"), ROCK_POSITIONS[0] + RockOffsets[0], highlightColor);
                batch.DrawAssetCentered(AssetHelper.GetTexture("packscreen/novasystem"), new Vector2(1900, 740), GetButtonState(NOVA_BUTTON) == GameButtonState.ClickableNormal ? highlightColor : disabledColor);
                batch.DrawAssetCentered(AssetHelper.GetTexture("packscreen/rock2"), ROCK_POSITIONS[1] + RockOffsets[1], highlightColor);
                batch.DrawAssetCentered(AssetHelper.GetTexture("packscreen/rock3"), ROCK_POSITIONS[2] + RockOffsets[2], highlightColor);
            }
            else
            {
                batch.DrawAssetCentered(AssetHelper.GetTexture("packscreen/novasystem"), new Vector2(1900, 740), GetButtonState(NOVA_BUTTON) == GameButtonState.ClickableNormal ? highlightColor : disabledColor);
            }

            batch.DrawAssetCentered(AssetHelper.GetTexture("packscreen/cometkv42"), new Vector2(1500, 200), GetButtonState(COMET_BUTTON) == GameButtonState.ClickableNormal ? highlightColor : disabledColor);
            if (GetButtonState(PLANET_BUTTON) == GameButtonState.ClickableNormal)
            {
                DrawRingSparkles(gameTime);
            }

            batch.DrawAssetCentered(AssetHelper.GetTexture("packscreen/planetz"), new Vector2(710, 760), GetButtonState(PLANET_BUTTON) == GameButtonState.ClickableNormal ? highlightColor : disabledColor);

            // After this point coordinates are screen-space, so button centres must already
            // include currentPosition.
            batch.RestoreContext();

            // Pretty lines
            UpdateButtonPositions();

            // Draws full connector lines between each pair of consecutive packs already revealed
            // (0→1 … up to LastSeenPack).
            for (int i = 0; i < AppSettingsManager.AppSettings.LastSeenPack; ++i)
            {
                DrawLines(mainDraw.Buttons[i].Center, mainDraw.Buttons[i + 1].Center, highlightColor);
            }

            // Reveal animation: when a pack is unlocked but not yet seen, the next line grows over
            // DRAW_LINE_TIME. The button states above keep that pack grey until this branch
            // finishes.
            if (AppSettingsManager.AppSettings.LastSeenPack < AppSettingsManager.AppSettings.UnlockedPack - 1 && AppSettingsManager.AppSettings.LastSeenPack < 4)
            {
                drawTimer += gameTime.ElapsedGameTime;
                
                if (drawTimer < DRAW_LINE_TIME)
                {
                    DrawLines(mainDraw.Buttons[AppSettingsManager.AppSettings.LastSeenPack].Center, mainDraw.Buttons[AppSettingsManager.AppSettings.LastSeenPack + 1].Center, Color.LightGray, (float)(drawTimer.TotalSeconds / DRAW_LINE_TIME.TotalSeconds));
                }
                else
                {
                    // Marks the pack as seen, clamps it to 4 (the nova index) and saves it at
                    // once, so the animation does not replay and GetButtonState starts enabling
                    // the pack.
                    AppSettingsManager.AppSettings.LastSeenPack += 1;
                    AppSettingsManager.AppSettings.LastSeenPack = MathHelper.Clamp(AppSettingsManager.AppSettings.LastSeenPack, 0, 4);
                    AppSettingsManager.SaveSettings();
                    drawTimer = TimeSpan.Zero;
                }
            }

            // Star badges are drawn before each button so they appear beneath it, and only for
            // clickable pack buttons.
            for (int i = 0; i < DrawMode.Buttons.Length; ++i)
            {
                if (i < BACK_BUTTON && GetButtonState(i) == GameButtonState.ClickableNormal)
                {
                    float percent = (float)(game.TransitionTime.TotalSeconds / game.BaseTransitionTime.TotalSeconds);
                    // The badge starts at the button centre and slides right by half the button
                    // texture width plus 48, scaled by the transition time ratio.
                    Vector2 starDrawPosition = DrawMode.Buttons[i].Center + new Vector2(AssetHelper.GetTexture(DrawMode.Buttons[i].ButtonTex).Width / 2f + 48, 0) * percent;
                    batch.DrawAssetCentered(AssetHelper.GetTexture("packscreen/starinfo"), starDrawPosition, highlightColor);
                    batch.DrawFittedString(String.Format("{0} of 60", GetStarsForPack(i + 1)), starDrawPosition + new Vector2(98, -28), FontMode.RightJustify, 500, GameModelUI.LIGHT_FONT_COLOR, AssetHelper.GetFont("fonts/derza32"));
                }

                DrawButton(i, highlightColor);
            }
        }

        /// <summary>
        /// Sums StarCounter over PlayerInfo entries whose key text begins with the pack number. It
        /// returns 0 when none match, and the result is shown as "n of 60".
        /// </summary>
        public int GetStarsForPack(int pack)
        {
            return AppSettingsManager.AppSettings.PlayerInfo.Where(s =>
            {
                return s.Key.StartsWith(pack.ToString());
            }).Sum(st => st.Value.StarCounter);
        }

        /// <summary>
        /// Lays connector sprites from startPos toward endPos every 60 pixels, all rotated to face
        /// along the line. percent limits how far the line has grown.
        /// </summary>
        public void DrawLines(Vector2 startPos, Vector2 endPos, Color c, float percent = 1f)
        {
            float distance = Vector2.Distance(startPos, endPos);
            Vector2 direction = Vector2.Normalize(endPos - startPos);
            float lookAt = endPos.LookTo(startPos) - MathHelper.PiOver2;
            Vector2 crrPosition = startPos;

            Texture2D connector = AssetHelper.GetTexture("packscreen/connector");
            Vector2 origin = new Vector2(connector.Width / 2, connector.Height / 2);

            // The count is the smallest integer above distance × percent / 65. A 650-pixel line at
            // percent 1 gives 10 sprites at 0, 60 … 540 pixels, and at percent 0.5 it gives 5.
            // Coincident endpoints draw nothing.
            for (int i = 0; i < (distance * percent) / 65; ++i)
            {
                batch.Draw(connector, crrPosition, null, c, lookAt, origin, Vector2.One, SpriteEffects.None, 1f);
                crrPosition += direction * 60;
            }
        }

        /// <summary>
        /// Moves six sparkle sprites along the three planet-ring paths. Each sprite's distance is
        /// elapsed time × its own speed, and GetPointAt wraps that distance so the sparkles loop
        /// around their path.
        /// </summary>
        public void DrawRingSparkles(GameTime gameTime)
        {
            sparklesTimer += gameTime.ElapsedGameTime;
            Texture2D tex = AssetHelper.GetTexture("mainmenu/menustars");

            float stepDist = (float)(sparklesTimer.TotalSeconds * 200);
            batch.Draw(tex, GetPointAt(stepDist, PathOne, PathOneLengths), ParticleManager.STARS_SOURCES[4], Color.White, MathHelper.ToRadians(stepDist / 5), new Vector2(ParticleManager.STARS_SOURCES[4].Width, ParticleManager.STARS_SOURCES[4].Height) / 2, Vector2.One, SpriteEffects.None, 1f);

            stepDist = (float)(sparklesTimer.TotalSeconds * 150);
            // PathTwo carries three sparkles at 150, 175 and 220 pixels per second, so they spread
            // out along the same ring over time.
            batch.Draw(tex, GetPointAt(stepDist, PathTwo, PathTwoLengths), ParticleManager.STARS_SOURCES[2], Color.White, MathHelper.ToRadians(stepDist / 5), new Vector2(ParticleManager.STARS_SOURCES[2].Width, ParticleManager.STARS_SOURCES[2].Height) / 2, Vector2.One, SpriteEffects.None, 1f);

            stepDist = (float)(sparklesTimer.TotalSeconds * 175);
            batch.Draw(tex, GetPointAt(stepDist, PathTwo, PathTwoLengths), ParticleManager.STARS_SOURCES[2], Color.White, MathHelper.ToRadians(stepDist / 5), new Vector2(ParticleManager.STARS_SOURCES[2].Width, ParticleManager.STARS_SOURCES[2].Height) / 2, Vector2.One, SpriteEffects.None, 1f);

            stepDist = (float)(sparklesTimer.TotalSeconds * 220);
            batch.Draw(tex, GetPointAt(stepDist, PathTwo, PathTwoLengths), ParticleManager.STARS_SOURCES[2], Color.White, MathHelper.ToRadians(stepDist / 5), new Vector2(ParticleManager.STARS_SOURCES[2].Width, ParticleManager.STARS_SOURCES[2].Height) / 2, Vector2.One, SpriteEffects.None, 1f);

            stepDist = (float)(sparklesTimer.TotalSeconds * 150);
            // PathThree sparkles are drawn at half scale. Every sparkle spins at distance / 5
            // degrees, so faster ones spin faster.
            batch.Draw(tex, GetPointAt(stepDist, PathThree, PathThreeLengths), ParticleManager.STARS_SOURCES[3], Color.White, MathHelper.ToRadians(stepDist / 5), new Vector2(ParticleManager.STARS_SOURCES[3].Width, ParticleManager.STARS_SOURCES[3].Height) / 2, new Vector2(.5f, .5f), SpriteEffects.None, 1f);

            stepDist = (float)(sparklesTimer.TotalSeconds * 120);
            batch.Draw(tex, GetPointAt(stepDist, PathThree, PathThreeLengths), ParticleManager.STARS_SOURCES[3], Color.White, MathHelper.ToRadians(stepDist / 5), new Vector2(ParticleManager.STARS_SOURCES[3].Width, ParticleManager.STARS_SOURCES[3].Height) / 2, new Vector2(.5f, .5f), SpriteEffects.None, 1f);
        }


        /// <summary>
        /// Samples a Catmull-Rom curve through catmullDefinitions into points. Segment i runs from
        /// point i to point i + 1, using points i - 1 and i + 2 as tangent guides, so the first and
        /// last points only shape the curve.
        /// </summary>
        public List<Vector2> CreatePath(int step, params Vector2[] catmullDefinitions)
        {
            List<Vector2> path = new List<Vector2>();

            // With n points this builds n - 3 segments; six points give segments 1→2, 2→3 and 3→4.
            for (int i = 1; i < catmullDefinitions.Length - 2; i++)
            {
                // u advances twice per sample: by step over the squared length of control point i,
                // and by step over the length of the sampled point. Both lengths are measured from
                // the origin. With step 10 and points near 1000 pixels from the origin, the second
                // term is about 0.01, so roughly 100 samples per segment.
                for (float u = 0; u <= 1; u += step / catmullDefinitions[i].LengthSquared())
                {
                    Vector2 val1 = catmullDefinitions[i - 1];
                    Vector2 val2 = catmullDefinitions[i];
                    Vector2 val3 = catmullDefinitions[i + 1];
                    Vector2 val4 = catmullDefinitions[i + 2];
                    Vector2 result;
                    Vector2.CatmullRom(ref val1, ref val2, ref val3, ref val4, u, out  result);
                    path.Add(result);
                    Vector2 vel = Vector2.CatmullRom(val1, val2, val3, val4, u);
                    u += step / vel.Length();
                }
            }

            return path;
        }

        /// <summary>
        /// Builds a running total of distances between consecutive samples. The list always starts
        /// at 0 and has one entry per point, so its last value is the path length; an empty path
        /// yields just [0].
        /// </summary>
        public List<float> ComputeLength(List<Vector2> path)
        {
            List<float> lengths = new List<float>();
            float currentLength = 0;
            lengths.Add(currentLength);

            for (int i = 1; i < path.Count; i++)
            {
                currentLength += Vector2.Distance(path[i - 1], path[i]);
                lengths.Add(currentLength);
            }

            return lengths;
        }

        /// <summary>
        /// Returns the point at arc-length distance along a sampled path, wrapping distances longer
        /// than the path. It interpolates between samples with Catmull-Rom so motion stays smooth
        /// between them.
        /// </summary>
        public virtual Vector2 GetPointAt(float distance, List<Vector2> path, List<float> Lengths)
        {
            int count = path.Count;

            float totLength = Lengths[Lengths.Count - 1];

            // Wraps by whole path lengths through integer truncation; with a total of 1000, a
            // distance of 2350 becomes 350. A negative distance stays negative and matches no
            // segment below.
            float d = distance - (int)(distance / totLength) * totLength;

            // Step 1 - Find the path segment we are in.
            int i = -1;

            // Linear search for the sample interval containing d. Its cost grows with the number
            // of samples per call.
            for (int j = 0; j < Lengths.Count; j++)
            {
                if (d >= Lengths[j] && d < Lengths[j + 1])
                {
                    i = j;
                    break;
                }
            }

            // No matching interval (e.g. a negative distance) yields the origin.
            if (i == -1)
            {
                return Vector2.Zero;
            }

            // Step 2 - Find the offset we are at inside this segment.
            float length = Lengths[i + 1] - Lengths[i];
            // Fraction of the way through the interval, e.g. lengths 100 and 140 with d = 110 give
            // 0.25.
            float offset = (d - Lengths[i]) / length;

            // Step 3 - Calculate the positions of the 4 support points of the Catmull-Rom spline
            int p0 = ((i - 1) + count) % count;
            int p1 = (i) % count;
            int p2 = ((i + 1) + count) % count;
            int p3 = ((i + 2) + count) % count;

            // The four support indices wrap modulo count, so at interval 0 the previous point is
            // the last sample.
            return Vector2.CatmullRom(path[p0], path[p1], path[p2], path[p3], offset);
        }

        /// <summary>
        /// Returns the derivative of the Catmull-Rom curve with respect to t, per axis. At t = 0 it
        /// reduces to (p2 - p0) / 2, the tangent at p1, and at t = 1 to (p3 - p1) / 2, the tangent
        /// at p2.
        /// </summary>
        public Vector2 Derviative(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float t)
        {
            Vector2 d = new Vector2();

            d.X =
            (float)(
                    0.5f *
                    (
                        (-p0.X + p2.X)
                            + 2 * (2 * p0.X - 5 * p1.X + 4 * p2.X - p3.X) * t
                            + 3 * (-p0.X + 3 * p1.X - 3 * p2.X + p3.X) * t * t
                    )
              );
            d.Y =
                (float)(
                        0.5f *
                        (
                            (-p0.Y + p2.Y)
                                + 2 * (2 * p0.Y - 5 * p1.Y + 4 * p2.Y - p3.Y) * t
                                + 3 * (-p0.Y + 3 * p1.Y - 3 * p2.Y + p3.Y) * t * t
                        )
                );

            return d;
        }
    }
}
