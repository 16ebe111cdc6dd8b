/*
 * Runs the main menu screen: it lays out buttons for a wide draw mode and a narrow draw mode that
 * has no buttons, and shows or hides each button based on tutorial mode and whether a game is in
 * progress. Presses become screen transitions or open one of the registered child dialogs.
 * Becoming visible starts the menu music and builds the logo sparkle sprites on first use, and
 * becoming enabled may pop the congratulations or review dialog. Update keeps a corner ad view on
 * the Android root layout and advances the shine frame that Draw uses to highlight one button;
 * paths that open dialogs remove the ad, and Update brings it back later.
 */
using System;
using WombatLib;
using Wombat;
using Salad;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BubblePop.GameModel;
using BubblePop.Utils;
using BubblePop.Utils.Actions;
using BubblePop.Screens;
using Android.Content;
using Android.App;
using Android.Net;

namespace BubblePop
{
	public class MainMenu : SaladGameComponent
	{
		/// <summary>
		/// Looked up from the game's component table on every access and cast, so it throws if the
		/// "gameModel" entry is missing or is another type.
		/// </summary>
		private GameModelUI GameModel { get { return (GameModelUI)game["gameModel"]; } }

        /// <summary>
        /// Design-space size for the full layout; every button, title and sparkle position in this
        /// class is in these 1600x960 coordinates.
        /// </summary>
        private DrawMode landscapeDraw = new DrawMode(1600, 960);
        /// <summary>
        /// Narrow layout; it gets no buttons, and Draw paints only a tiled background when it is
        /// active.
        /// </summary>
        private DrawMode snapDraw = new DrawMode(320, 768);

        /// <summary>
        /// Button indices follow the order of the GameButton list passed to InitializeDrawMode for
        /// landscapeDraw; changing one means reordering that list too.
        /// </summary>
        public const int SMALL_LEVELS_BUTTON = 0;
        public const int LEVELS_BUTTON = 1;
        public const int SMALL_CLASSIC_BUTTON = 2;
        public const int CLASSIC_BUTTON = 3;
        public const int CONTINUE_BUTTON = 4;
        public const int HELP_BUTTON = 5;
        public const int OPTIONS_BUTTON = 6;
        public const int REVIEW_BUTTON = 7;

        /// <summary>
        /// Set after the store page has been launched once; later review presses do nothing while
        /// it is true, and nothing in this class clears it.
        /// </summary>
        public bool ShowingRateTask = false;
        public static Random rand = new Random();

        private InstructionsScreen instructionsDialog;
        private ReviewDialog reviewDialog;
        private DifficultyDialog difficultyDialog;
        private OptionsDialog optionsDialog;
        private CongratsDialog congratsDialog;

        /// <summary>
        /// Set from outside; the congratulations dialog opens on the next enable, taking priority
        /// over the review prompt.
        /// </summary>
        public bool NeedToShowCongrats = false;

		public MainMenu(SaladGame game) : base(game)
		{
		}

		public override void Initialize()
		{
			base.Initialize();

			// The order of these buttons fixes their indices, matching the constants above. Both
			// classic entries sit at the same spot, and GetButtonState shows at most one of them
			// at a time. The same applies to the two levels entries, where the small one at 700
			// appears only beside the continue button at 520.
			InitializeDrawMode(landscapeDraw,
				new GameButton(new Vector2(800, 700), "mainmenu/newgame", "mainmenu/newgamepressed", null, null, null, false, "sounds/button"), // small levels
                new GameButton(new Vector2(800, 580), "mainmenu/bignewgame", "mainmenu/bignewgamepressed", null, null, null, false, "sounds/button"), // levels
				new GameButton(new Vector2(800, 850), "mainmenu/classicgame", "mainmenu/classicgamepressed", null, null, null, false, "sounds/button"), // small classic
				new GameButton(new Vector2(800, 850), "mainmenu/classicgame", "mainmenu/classicgamepressed", null, null, null, false, "sounds/button"), // classic
				new GameButton(new Vector2(800, 520), "mainmenu/continue", "mainmenu/continuepressed", null, null, null, false, "sounds/button"), // continue
                new GameButton(new Vector2(1300, 850), "mainmenu/helpbutton", "mainmenu/helpbuttonpressed", null, null, null, false, "sounds/button"), // help
                new GameButton(new Vector2(1500, 850), "mainmenu/optionsbutton", "mainmenu/optionsbuttonpressed", null, null, null, false, "sounds/button"), // options
				new GameButton(new Vector2(210, 850), "mainmenu/reviewbutton", null, null, null, null, false, "sounds/button", 0.8f) // review
			    );

            InitializeDrawMode(snapDraw
                );


            // Each dialog is registered as a child so the base component can manage it;
            // ChildFadeIn is what later opens them.
            reviewDialog = new ReviewDialog(game);
            RegisterChild(reviewDialog);

            instructionsDialog = new InstructionsScreen(game);
            RegisterChild(instructionsDialog);

            difficultyDialog = new DifficultyDialog(game);
            RegisterChild(difficultyDialog);

            congratsDialog = new CongratsDialog(game);
            RegisterChild(congratsDialog);

            optionsDialog = new OptionsDialog(game);
            RegisterChild(optionsDialog);
		}

        protected override void OnVisibleChanged(object sender, EventArgs args)
        {
            base.OnVisibleChanged(sender, args);
            if (Visible)
            {
                // Restarting the shine at frame 0 means every return to the menu plays a full
                // highlight sweep first.
                ShineTime = TimeSpan.Zero;
                ShineFrame = 0;

                // The sparkles are built once, on the first time the menu becomes visible, and are
                // reused afterwards. Update and Draw touch them on every frame, so they must exist
                // before the first Update.
                if (LogoSpark1 == null)
                {
                    // mainmenu/menustars 0 149 96 106
                    LogoSpark1 = new Sprite("mainmenu/menustars");
                    LogoSpark1.Position = new Vector2(1126, 126);
                    LogoSpark1.Opacity = 0;
                    LogoSpark1.SourceRectangle = new Rectangle(0, 149, 96, 106);
                    // Centering the origin on the 96x106 cell (48,53) makes rotation and scaling
                    // happen around the star's middle.
                    LogoSpark1.Origin = new Vector2(LogoSpark1.SourceRectangle.Value.Width, LogoSpark1.SourceRectangle.Value.Height) / 2;
                    // One loop: grow, fade in and spin 720 degrees together, then spin again while
                    // fading and shrinking to nothing, then rest 8 seconds. Each rotation lasts 2
                    // seconds while the fades last 1, so the spin outlasts the fade.
                    LogoSpark1.AddAction(new EffectRepeater(new EffectCollection(
                            new EffectSpawn(new ScaleTo(TimeSpan.FromSeconds(1), Vector2.One),
                                            new FadeIn(TimeSpan.FromSeconds(1)),
                                            new RotateBy(TimeSpan.FromSeconds(2), MathHelper.ToRadians(720))),
                            new EffectSpawn(new RotateBy(TimeSpan.FromSeconds(2), MathHelper.ToRadians(720)),
                                            new FadeOut(TimeSpan.FromSeconds(1)),
                                            new ScaleTo(TimeSpan.FromSeconds(1), Vector2.Zero)),
                            new Delay(TimeSpan.FromSeconds(8))
                            )));


                    LogoSpark2 = new Sprite("mainmenu/menustars");
                    LogoSpark2.Position = new Vector2(731, 292);
                    LogoSpark2.Opacity = 0;
                    LogoSpark2.Scale = new Vector2(0.6f);
                    LogoSpark2.SourceRectangle = new Rectangle(0, 149, 96, 106);
                    LogoSpark2.Origin = new Vector2(LogoSpark2.SourceRectangle.Value.Width, LogoSpark2.SourceRectangle.Value.Height) / 2;
                    // Starts with a 4 second delay so this smaller star flashes out of step with
                    // the first; it fades and spins but never rescales, staying at 0.6.
                    LogoSpark2.AddAction(new EffectRepeater(new EffectCollection(
                            new Delay(TimeSpan.FromSeconds(4)),
                            new EffectSpawn(new FadeIn(TimeSpan.FromSeconds(1)),
                                            new RotateBy(TimeSpan.FromSeconds(2), MathHelper.ToRadians(540))),
                            new EffectSpawn(new RotateBy(TimeSpan.FromSeconds(2), MathHelper.ToRadians(540)),
                                            new FadeOut(TimeSpan.FromSeconds(1))),
                            new Delay(TimeSpan.FromSeconds(8))
                            )));


                    LogoSpark3 = new Sprite("mainmenu/menustars");
                    LogoSpark3.Position = new Vector2(1142, 284);
                    LogoSpark3.Opacity = 0;
                    LogoSpark3.Scale = new Vector2(0.75f);
                    LogoSpark3.SourceRectangle = new Rectangle(0, 149, 96, 106);
                    LogoSpark3.Origin = new Vector2(LogoSpark3.SourceRectangle.Value.Width, LogoSpark3.SourceRectangle.Value.Height) / 2;
                    // An 8 second lead-in staggers this star after the other two.
                    LogoSpark3.AddAction(new EffectRepeater(new EffectCollection(
                            new Delay(TimeSpan.FromSeconds(8)),
                            new EffectSpawn(new FadeIn(TimeSpan.FromSeconds(1)),
                                            new RotateBy(TimeSpan.FromSeconds(2), MathHelper.ToRadians(540))),
                            new EffectSpawn(new RotateBy(TimeSpan.FromSeconds(2), MathHelper.ToRadians(540)),
                                            new FadeOut(TimeSpan.FromSeconds(1))),
                            new Delay(TimeSpan.FromSeconds(8))
                            )));
                }

            }


            if (Visible)
            {
                // The music check runs before the menu song is requested on each show.
                game.SoundsEngine.CheckForMusic();
                game.SoundsEngine.PlaySong("sounds/menusong");
            }
        }

		protected override void OnEnabledChanged(object sender, EventArgs args)
		{
            base.OnEnabledChanged(sender, args);

            // At most one dialog opens per enable. For example, when GamesPlayed is 10 and the
            // game has not been reviewed, the review prompt appears unless a congratulations
            // dialog is pending. The prompt comes back at 15, 20 and so on.
            if (Enabled && NeedToShowCongrats)
            {
                NeedToShowCongrats = false;
                congratsDialog.ChildFadeIn();
            }
            else if (Enabled && !AppSettingsManager.AppSettings.ReviewedGameAlready && AppSettingsManager.AppSettings.GamesPlayed > 4
                     && AppSettingsManager.AppSettings.GamesPlayed % 5 == 0)
            {
                reviewDialog.ChildFadeIn();
            }

            if (!Enabled)
            {
                // Disabling drops the ad view so the native view does not stay over whatever
                // covers the menu.
                RemoveAdvertising();
            }
		}

        private WombatAdView cornerAdView;

        private Sprite LogoSpark1;
        private Sprite LogoSpark2;
        private Sprite LogoSpark3;

        public int ShineFrame = 0;
        public const int SHINE_FRAMES = 16;
        public const int TOTAL_SHINE_FRAMES = 24;
        public readonly TimeSpan SHINE_TIME = TimeSpan.FromMilliseconds(90);
        public TimeSpan ShineTime = TimeSpan.Zero;
        public const int SHINE_DIM = 4;

        /// <summary>
        /// Any existing ad is removed first, so repeated calls never stack views. The size scales
        /// with the draw mode: with Scale.X at 0.5, scale is 0.75, and the rounded size is 158 by
        /// 210 pixels, pinned top-left with a 40 pixel left margin.
        /// </summary>
        public void SetupAdvertising()
        {
            RemoveAdvertising();

            float scale = DrawMode.Scale.X * 1.5f;
            cornerAdView = new WombatAdView(MainActivity.Instance);
            var frameLayout = new global::Android.Widget.RelativeLayout.LayoutParams((int)(210f * scale + 0.5f), (int)(280f * scale + 0.5f));
            frameLayout.AddRule(global::Android.Widget.LayoutRules.AlignParentTop);
            frameLayout.AddRule(global::Android.Widget.LayoutRules.AlignParentLeft);
            frameLayout.SetMargins(40, 0, 0, 0);
            cornerAdView.WombatAdType = Wombat.WombatAdType.Win8LargeFlag210x280;
            cornerAdView.WombatAppKey = "YOUR_WOMBAT_APP_KEY";
            MainActivity.Instance.RootLayout.AddView(cornerAdView, frameLayout);
        }

        /// <summary>
        /// Safe to call repeatedly; the null check plus clearing the field makes the second call a
        /// no-op.
        /// </summary>
        public void RemoveAdvertising()
        {
            if (cornerAdView != null)
            {
                MainActivity.Instance.RootLayout.RemoveView(cornerAdView);
                cornerAdView = null;
            }
        }

        internal override void OnBackButton()
        {
            base.OnBackButton();
        }

		/// <summary>
		/// Checks run in order, and the first match wins. Tutorial mode hides continue, both
		/// classic buttons, the small levels button and review, but leaves the large levels button
		/// clickable. Outside tutorial, the large classic and levels buttons show only with no game
		/// in progress, and their small counterparts show only alongside continue.
		/// </summary>
		protected override GameButtonState GetButtonState(int button)
		{
			if (button == CONTINUE_BUTTON && (!GameModel.GameInProgress || AppSettingsManager.AppSettings.TutorialMode))
				return GameButtonState.NonClickableInvisible;
			else if ((button == CLASSIC_BUTTON || button == SMALL_CLASSIC_BUTTON) && AppSettingsManager.AppSettings.TutorialMode)
				return GameButtonState.NonClickableInvisible;
            else if (button == CLASSIC_BUTTON && GameModel.GameInProgress)
                return GameButtonState.NonClickableInvisible;
            else if (button == SMALL_CLASSIC_BUTTON && !GameModel.GameInProgress)
                return GameButtonState.NonClickableInvisible;
            else if ((button == LEVELS_BUTTON || button == SMALL_LEVELS_BUTTON) && AppSettingsManager.AppSettings.TutorialMode)
            {
                // The large levels button matches this branch but returns nothing here, so it
                // falls through to ClickableNormal.
                if (button == SMALL_LEVELS_BUTTON)
                    return GameButtonState.NonClickableInvisible;
            }
            else if (button == LEVELS_BUTTON && GameModel.GameInProgress)
                return GameButtonState.NonClickableInvisible;
            else if (button == SMALL_LEVELS_BUTTON && !GameModel.GameInProgress)
                return GameButtonState.NonClickableInvisible;
            else if (button == REVIEW_BUTTON && AppSettingsManager.AppSettings.TutorialMode)
                return GameButtonState.NonClickableInvisible;
			return GameButtonState.ClickableNormal;
		}

		public override void ButtonSelected(int button)
		{
            if (button == LEVELS_BUTTON || button == SMALL_LEVELS_BUTTON)
            {
                AppSettingsManager.AppSettings.ClassicMode = false;
                // In tutorial mode with a game underway, the game resumes directly. Otherwise the
                // current game is dropped before the pack screen opens.
                if (AppSettingsManager.AppSettings.TutorialMode && GameModel.GameInProgress)
                {
                    game.StartTransition("gameModel");
                }
                else
                {
                    GameModel.GameInProgress = false;
                    game.StartTransition("packScreen");
                }
            }
            else if (button == CONTINUE_BUTTON)
            {
                game.StartTransition("gameModel");
            }
            else if (button == HELP_BUTTON)
            {
                RemoveAdvertising();
                instructionsDialog.ChildFadeIn();
            }
            else if (button == REVIEW_BUTTON)
            {
                if (!ShowingRateTask)
                {
                    // The reviewed flag is set before the launch attempt, so it stays set even
                    // when no installed app handles the store link.
                    AppSettingsManager.AppSettings.ReviewedGameAlready = true;

                    Intent intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse("market://details?id=" + Application.Context.PackageName));
                    // NewTask is needed because the activity is started from the application
                    // context, not from an activity.
                    intent.AddFlags(ActivityFlags.NewTask);
                    try
                    {
                        Application.Context.StartActivity(intent);
                    }
                    catch (ActivityNotFoundException)
                    {
                        // No installed app handles the store link.
                    }

                    ShowingRateTask = true;
                }
            }
            else if (button == SMALL_CLASSIC_BUTTON || button == CLASSIC_BUTTON)
            {
                // Classic mode is chosen here, before the difficulty dialog decides the rest.
                AppSettingsManager.AppSettings.ClassicMode = true;
                RemoveAdvertising();
                difficultyDialog.ChildFadeIn();
            }
            else if (button == OPTIONS_BUTTON)
            {
                RemoveAdvertising();
                optionsDialog.ChildFadeIn();
            }
		}

        public override void OnResize()
        {
            base.OnResize();

            // The ad is only flagged here; Update rebuilds it at the new scale once no dialog or
            // transition is active.
            needToResetAd = true;
        }

        bool needToResetAd = false;

		public override void Update(GameTime gameTime)
		{
			base.Update(gameTime);

            // The ad is recreated only while no child dialog is active and no transition runs.
            // This is how it returns after a dialog that removed it closes.
            if (ActiveChild == null && !game.IsTransitioning && (cornerAdView == null || needToResetAd))
            {
                SetupAdvertising();
                needToResetAd = false;
            }

            ParticleManager.Instance.Update(gameTime);

            ShineTime += gameTime.ElapsedGameTime;
            // The frame advances once more than 90 ms have built up, and the leftover time is
            // dropped. It cycles 0 to 23; frames 16 to 23 draw nothing and act as a pause of about
            // 0.7 seconds between sweeps.
            if (ShineTime > SHINE_TIME)
            {
                ShineTime = TimeSpan.Zero;
                ShineFrame = (ShineFrame + 1) % TOTAL_SHINE_FRAMES;
            }

            LogoSpark1.Update(gameTime.ElapsedGameTime);
            LogoSpark2.Update(gameTime.ElapsedGameTime);
            LogoSpark3.Update(gameTime.ElapsedGameTime);
		}

		public override void Draw(GameTime gameTime)
		{
			base.Draw(gameTime);

            if (DrawMode == snapDraw)
            {
                GraphicsDevice.Clear(new Color(25, 54, 59));

                var tex = AssetHelper.GetTexture("snaptile");

                // The tile is stretched to the full base width and centered vertically. For
                // example, a 640x1000 texture with a base width of 320 gets a scale of 0.5 and a
                // height of 500, and is drawn at y = (BaseHeight - 500) / 2.
                float newScale = (float)DrawMode.BaseWidth / tex.Width;
                int newHeight = (int)(newScale * tex.Height + 0.5f);
                batch.Draw(tex, new Rectangle(0, (DrawMode.BaseHeight - newHeight) / 2, DrawMode.BaseWidth, newHeight), Color.White);
            }
            else
            {
                Texture2D titleTex = AssetHelper.GetTexture("title");
                batch.DrawAssetCentered(titleTex, new Vector2(800, 325), Color.White);

                ParticleManager.Instance.Draw(batch);

                LogoSpark1.Draw(batch);
                LogoSpark2.Draw(batch);
                LogoSpark3.Draw(batch);

                

                DrawAllButtons();
                // Only one button shines. Continue comes first. Next, when no game has been played
                // but pack 5 or higher is unlocked, the visible classic button gets the small
                // shine texture. Otherwise the large levels button shines. In the classic case, if
                // neither classic button is visible, nothing shines, because the levels branch is
                // never reached.
                if (ShineFrame < SHINE_FRAMES)
                {
                    int buttonToShine = -1;
                    Texture2D tex = AssetHelper.GetTexture("largebuttonshine");
                    var buttonTex = AssetHelper.GetTexture("mainmenu/continue");
                    if (GetButtonState(CONTINUE_BUTTON) == GameButtonState.ClickableNormal)
                        buttonToShine = CONTINUE_BUTTON;
                    else if (AppSettingsManager.AppSettings.GamesPlayed == 0 && AppSettingsManager.AppSettings.UnlockedPack >= 5)
                    {
                        if (GetButtonState(CLASSIC_BUTTON) == GameButtonState.ClickableNormal)
                            buttonToShine = CLASSIC_BUTTON;
                        else if (GetButtonState(SMALL_CLASSIC_BUTTON) == GameButtonState.ClickableNormal)
                            buttonToShine = SMALL_CLASSIC_BUTTON;

                        if (buttonToShine != -1)
                        {
                            tex = AssetHelper.GetTexture("smallbuttonshine");
                            buttonTex = AssetHelper.GetTexture("mainmenu/classicgame");
                        }
                    }
                    else if (GetButtonState(LEVELS_BUTTON) == GameButtonState.ClickableNormal)
                        buttonToShine = LEVELS_BUTTON;

                    if (buttonToShine != -1)
                    {
                        // The shine sheet is a 4x4 grid read row by row. For frame 6, x = 2 and y
                        // = 1, so with a 512 pixel wide texture the source cell is (256, 128, 128,
                        // 128).
                        int x = ShineFrame % SHINE_DIM;
                        int y = ShineFrame / SHINE_DIM;
                        int w = tex.Width / SHINE_DIM;
                        int h = tex.Height / SHINE_DIM;
                        // The cell is placed at the button center minus half the chosen button
                        // texture's size, which lines it up with that button's top-left corner.
                        batch.Draw(tex, DrawMode.Buttons[buttonToShine].Center - new Vector2(buttonTex.Width, buttonTex.Height) / 2,
                            new Rectangle(x * w, y * h, w, h), Color.White);
                    }
                }
            }
		}
	}
}
