/*
 * Runs a settings dialog that MainMenu opens with ChildFadeIn and that closes itself with
 * ChildPopOut, from either the on-screen or the hardware back button. Initialize builds two
 * layouts, registers a child high-score dialog and registers every texture the buttons swap
 * between. ButtonSelected maps each button index to a settings toggle, the more-games call, the
 * high-score dialog or closing. Each toggle flips one flag in AppSettingsManager, saves the
 * settings at once and calls RefreshButtons so the textures show the new value. RefreshButtons
 * also runs whenever the dialog becomes visible, so changes made elsewhere appear too.
 */
using System;
using Salad;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Android.Content;
using Android.Net;
using Microsoft.Xna.Framework.Input;
using BubblePop.GameModel;
using BubblePop.Utils;
using System.Resources;

namespace BubblePop.Screens
{
	/// <summary>
	/// Options dialog: toggles sound, music and colour-blind shapes, saving each change at once,
	/// and opens more games or high scores.
	/// </summary>
	class OptionsDialog : SaladGameComponent
	{
		/// <summary>
		/// Looks up the component stored under the "mainMenu" key on the game and casts it to
		/// MainMenu.
		/// </summary>
		public MainMenu MainMenu { get { return (MainMenu)game["mainMenu"]; } }

        /// <summary>
        /// Only the 1600x960 layout has buttons. The 320x768 snap layout has none, so in snap mode
        /// Draw only fills the screen with the tiled background.
        /// </summary>
        private DrawMode mainDraw = new DrawMode(1600, 960);
        private DrawMode snapDraw = new DrawMode(320, 768);
		
		/// <summary>
		/// These indices must match the order of the buttons passed to InitializeDrawMode for
		/// mainDraw.
		/// </summary>
		const int BACK_BUTTON = 0,
                  MORE_GAMES = 1,
                  COLOR_BLIND = 2,
                  SOUND_BUTTON = 3,
                  MUSIC_BUTTON = 4,
                  HIGHSCORE_BUTTON = 5;

        private HighScoreDialog highScores;

		public OptionsDialog(SaladGame game) : base(game)
		{

		}

		public override void Initialize()
		{
			base.Initialize();

			// The more-games and colour-blind buttons get their pressed textures from
			// RefreshButtons. Sound and music never get one, so they show their normal texture
			// while pressed.
			InitializeDrawMode(mainDraw,
				new GameButton(new Vector2(80, 80), "backbutton", "pressedbackbutton", null, null, null, false, "sounds/button"), // back button
                new GameButton(new Vector2(426, 280), "optionsdialog/moregames", null, null, null, null, false, "sounds/button"), // more games
				new GameButton(new Vector2(1070, 365), "optionsdialog/colorblindok", null, null, null, null, false, "sounds/button"), // color blind
                new GameButton(new Vector2(457, 700), "optionsdialog/sound", null, null, null, null, false, "sounds/button"), // sound button
                new GameButton(new Vector2(1130, 700), "optionsdialog/music", null, null, null, null, false, "sounds/button"), // music button
                new GameButton(new Vector2(426, 450), "optionsdialog/highscorebutton", "optionsdialog/highscorepressed", null, null, null, false, "sounds/button")
				);

            InitializeDrawMode(snapDraw
                );

            highScores = new HighScoreDialog(game);
            RegisterChild(highScores);

			// Both the on and off and the pressed textures are registered, because RefreshButtons
			// swaps between them at runtime.
			RegisterDemandAssets("optionsdialog/sound",
                                 "optionsdialog/soundon",
                                 "optionsdialog/music",
                                 "optionsdialog/musicon",
				                 "optionsdialog/colorblindok",
								 "optionsdialog/colorblindokpressed",
				                 "optionsdialog/colorblindno",
								 "optionsdialog/colorblindnopressed",
				                 "optionsdialog/moregames",
								 "optionsdialog/moregamespressed",
								 "optionsdialog/header",
                                 "optionsdialog/highscorebutton",
                                 "optionsdialog/highscorepressed");
		}

		/// <summary>
		/// Sync the button textures with the saved settings. Call it after any toggle and whenever
		/// the dialog becomes visible.
		/// </summary>
		public void RefreshButtons()
		{
            // This texture never changes, but it is set here rather than in Initialize, so it
            // applies only after the dialog has first been shown.
            mainDraw.Buttons[MORE_GAMES].PressedButtonTex = "optionsdialog/moregamespressed";
            // The "on" variant shows while the setting is enabled. For example, with MusicEnabled
            // true the button shows musicon; after a tap, ButtonSelected sets it to false and this
            // line picks "optionsdialog/music".
            mainDraw.Buttons[MUSIC_BUTTON].ButtonTex = AppSettingsManager.SaladSettings.MusicEnabled ? "optionsdialog/musicon" : "optionsdialog/music";
            mainDraw.Buttons[SOUND_BUTTON].ButtonTex = AppSettingsManager.SaladSettings.SFXEnabled ? "optionsdialog/soundon" : "optionsdialog/sound";
            
            // Both the normal and the pressed texture are swapped, so a press always shows the
            // pressed version of the current ok or no state.
            if (AppSettingsManager.AppSettings.ShowShapesInBubbles)
            {
                mainDraw.Buttons[COLOR_BLIND].ButtonTex = "optionsdialog/colorblindok";
                mainDraw.Buttons[COLOR_BLIND].PressedButtonTex = "optionsdialog/colorblindokpressed";
            }
            else
            {
                mainDraw.Buttons[COLOR_BLIND].ButtonTex = "optionsdialog/colorblindno";
                mainDraw.Buttons[COLOR_BLIND].PressedButtonTex = "optionsdialog/colorblindnopressed";
            }
		}

        protected override void OnVisibleChanged(object sender, EventArgs args)
        {
            base.OnVisibleChanged(sender, args);

            if (Visible)
            {
                RefreshButtons();
            }
        }

        protected override void OnEnabledChanged(object sender, EventArgs args)
        {
            base.OnEnabledChanged(sender, args);
        }

        internal override void OnBackButton()
        {
            // The hardware back button acts like the on-screen back button.
            ButtonSelected(BACK_BUTTON);
        }

        /// <summary>
        /// Every button is always clickable and visible here, unlike the tutorial and in-progress
        /// rules in MainMenu.GetButtonState.
        /// </summary>
        protected override GameButtonState GetButtonState(int button)
        {
            return GameButtonState.ClickableNormal;
        }

        public override void ButtonSelected(int button)
        {
            if (button == BACK_BUTTON)
            {
                // Nothing needs saving on close, because each toggle has already saved its change.
                ChildPopOut();
            }
            else if (button == MORE_GAMES)
            {
                MainActivity.Instance.ShowMoreGames();
            }
            else if (button == COLOR_BLIND)
            {
                // The flag is saved straight after the flip, so the choice is kept even if the app
                // closes while the dialog is open.
                AppSettingsManager.AppSettings.ShowShapesInBubbles = !AppSettingsManager.AppSettings.ShowShapesInBubbles;
                AppSettingsManager.SaveSettings();
                RefreshButtons();
            }
            else if (button == SOUND_BUTTON)
            {
                // For sound only the flag changes. Unlike the music branch, no sound engine call
                // is made.
                AppSettingsManager.SaladSettings.SFXEnabled = !AppSettingsManager.SaladSettings.SFXEnabled;
                AppSettingsManager.SaveSettings();
                RefreshButtons();
            }
            else if (button == MUSIC_BUTTON)
            {

                // The music change takes effect at once: pause when it is turned off, or restart
                // the menu song when it is turned on, before saving.
                AppSettingsManager.SaladSettings.MusicEnabled = !AppSettingsManager.SaladSettings.MusicEnabled;
                if (!AppSettingsManager.SaladSettings.MusicEnabled)
                {
                    game.SoundsEngine.PauseCurrentSong();
                }
                else
                {
                    // CheckForMusic runs before PlaySong, the same order MainMenu uses when it
                    // becomes visible, and the menu song is the one restarted.
                    game.SoundsEngine.CheckForMusic();
                    game.SoundsEngine.PlaySong("sounds/menusong");
                }
                AppSettingsManager.SaveSettings();
                RefreshButtons();
            }
            else if (button == HIGHSCORE_BUTTON)
            {
                // The high-score dialog opens as a child of this one, so this dialog stays
                // underneath it.
                highScores.ChildFadeIn();
            }
        }

		public override void Update(GameTime gameTime)
		{
			base.Update(gameTime);
		}

		public override void Draw(GameTime gameTime)
		{
            base.Draw(gameTime);


            // This is the same snap background as MainMenu. For example, a 640x1000 tile gives a
            // scale of 320/640 = 0.5 and a height of 500, drawn at y = (768 - 500) / 2 = 134.
            if (DrawMode == snapDraw)
            {
                GraphicsDevice.Clear(new Color(25, 54, 59));

                var tex = AssetHelper.GetTexture("snaptile");

                float newScale = (float)DrawMode.BaseWidth / tex.Width;
                int newHeight = (int)(newScale * tex.Height + 0.5f);
                batch.Draw(tex, new Rectangle(0, (DrawMode.BaseHeight - newHeight) / 2, DrawMode.BaseWidth, newHeight), Color.White);
            }
            else
            {

                // The level-screen panel is reused as the dialog backdrop, centred at (800, 480),
                // the middle of the 1600x960 layout.
                Texture2D ePanel = AssetHelper.GetTexture("levelscreen/levelscreen");

                // Panel and header are drawn before the buttons so that the buttons sit on top.
                batch.DrawAssetCentered(ePanel, new Vector2(800, 480), Color.White);


                Texture2D headerTex = AssetHelper.GetTexture("optionsdialog/header");
                batch.DrawAssetCentered(headerTex, new Vector2(800, 73), Color.White);

                DrawAllButtons();
            }
		}
	}
}
