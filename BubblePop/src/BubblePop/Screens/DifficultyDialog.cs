/*
 * Picks a game difficulty from a portrait dialog. Initialize builds a full layout with four
 * buttons and a snapped layout with none, and the button constants index that button array.
 * ButtonSelected sets the chosen difficulty on the component registered as "gameModel", starts the
 * game, begins the transition to that screen and closes the dialog. The hardware back key goes
 * through ButtonSelected, and Draw shows either the snapped filler tile or the scaled background,
 * title and buttons.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;

using BubblePop.GameModel;
using Salad;

namespace BubblePop.Screens
{
    /// <summary>
    /// Difficulty picker in a portrait 960x1600 layout; each choice starts a game and switches to
    /// the game screen.
    /// </summary>
    class DifficultyDialog: SaladGameComponent
    {
        /// <summary>
        /// Fetched from the game by the key "mainMenu" and cast on every access, so it follows
        /// whatever component is registered under that key.
        /// </summary>
        public MainMenu MainMenu
        {
            get
            {
                return (MainMenu)game["mainMenu"];
            }
        }

        /// <summary>
        /// Portrait base size, unlike the landscape 1600x960 of the other dialogs.
        /// </summary>
        private DrawMode mainDraw = new DrawMode(960, 1600);
        /// <summary>
        /// Snapped layout gets no buttons; Draw shows only a centred filler tile in it.
        /// </summary>
        private DrawMode snapDraw = new DrawMode(320, 768);

        /// <summary>
        /// These values are indices into mainDraw.Buttons, so they must stay in step with the array
        /// order in Initialize.
        /// </summary>
        private const int EASY_BUTTON = 0;
        private const int NORMAL_BUTTON = 1;
        private const int HARD_BUTTON = 2;
        private const int BACK_BUTTON = 3;

        public DifficultyDialog(SaladGame game):
            base(game)
        {
        }

        public override void Initialize()
        {
            base.Initialize();

            // Order must match EASY, NORMAL, HARD and BACK; only the back button gets its pressed
            // texture here.
            InitializeDrawMode(mainDraw, new GameButton[] { new GameButton(new Vector2(480, 500), "mainmenu/easy", null, null, null, null, false), 
                new GameButton(new Vector2(480, 750), "mainmenu/normal", null, null, null, null, false),
                new GameButton(new Vector2(480, 1000), "mainmenu/hard", null, null, null, null, false),
                new GameButton(new Vector2(680, 1220), "backbutton", "pressedbackbutton", null, null, null, false) });
            InitializeDrawMode(snapDraw, null);

            // Pressed textures are set on the registered buttons, read back by index through
            // mainDraw.Buttons.
            mainDraw.Buttons[EASY_BUTTON].PressedButtonTex = "mainmenu/easypress";
            mainDraw.Buttons[NORMAL_BUTTON].PressedButtonTex = "mainmenu/normalpress";
            mainDraw.Buttons[HARD_BUTTON].PressedButtonTex = "mainmenu/hardpress";
            
            // Reuses the game-over dialog art as the background.
            RegisterDemandAssets(new string[] { "gameoverdialog/dialog" });
        }

        protected override void OnVisibleChanged(object sender, EventArgs args)
        {
            base.OnVisibleChanged(sender, args);
        }

        protected override void OnEnabledChanged(object sender, EventArgs args)
        {
            base.OnEnabledChanged(sender, args);
        }

        internal override void OnBackButton()
        {
            // Hardware back behaves like the on-screen back button.
            ButtonSelected(BACK_BUTTON);
        }

        /// <summary>
        /// No button is ever disabled or greyed here, whatever the game state.
        /// </summary>
        protected override GameButtonState GetButtonState(int button)
        {
            return GameButtonState.ClickableNormal;
        }

        public override void ButtonSelected(int button)
        {
            // The three difficulty branches differ only in the GameDifficulty value they assign.
            if (button == EASY_BUTTON)
            {
                (game["gameModel"] as GameModelUI).GameDifficulty = GameDifficulty.Easy;
                (game["gameModel"] as GameModelUI).StartGame();
                // Difficulty is set before StartGame so the new game uses it; the dialog is closed
                // after the transition starts.
                game.StartTransition("gameModel");
                ChildPopOut();
                return;
            }
            if (button == NORMAL_BUTTON)
            {
                (game["gameModel"] as GameModelUI).GameDifficulty = GameDifficulty.Normal;
                (game["gameModel"] as GameModelUI).StartGame();
                game.StartTransition("gameModel");
                ChildPopOut();
                return;
            }
            if (button == HARD_BUTTON)
            {
                (game["gameModel"] as GameModelUI).GameDifficulty = GameDifficulty.Hard;
                (game["gameModel"] as GameModelUI).StartGame();
                game.StartTransition("gameModel");
                ChildPopOut();
                return;
            }
            // Back starts no game and only closes the dialog, returning to whatever lies beneath
            // it.
            if (button == BACK_BUTTON)
            {
                ChildPopOut();
                return;
            }
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
        }

        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            if (DrawMode == snapDraw)
            {
                // Clearing first fills the area above and below the tile, which covers only part
                // of the height.
                GraphicsDevice.Clear(new Color(25, 54, 59));

                Texture2D tex = AssetHelper.GetTexture("snaptile");
                float scale = (float)DrawMode.BaseWidth / tex.Width;
                // E.g. a 640x1000 tile gives scale 0.5 and height 500, so it is drawn at y = (768
                // - 500) / 2 = 134.
                int height = (int)(scale * tex.Height + 0.5f);
                
                batch.Draw(tex, new Rectangle(0, (DrawMode.BaseHeight - height) / 2, DrawMode.BaseWidth, height), Color.White);
            }
            else
            {
                Texture2D dialog = AssetHelper.GetTexture("gameoverdialog/dialog");
                // Origin at the texture centre so the 0.8 scale shrinks it around the point
                // 480,800.
                Vector2 origCenter = new Vector2(dialog.Bounds.Width, dialog.Bounds.Height) / 2;
                // The sprite is drawn at 80% of its texture size, centred on 480,800.
                batch.Draw(dialog, new Vector2(480, 800), null, Color.White, 0.0f, origCenter, new Vector2(0.8f), SpriteEffects.None, 0);
                // Title is centred on x 480, the same column as the difficulty buttons, and fitted
                // to a width of 500.
                batch.DrawFittedString("New Game", new Vector2(480, 310), FontMode.Center, 500, GameModelUI.LIGHT_FONT_COLOR, AssetHelper.GetFont("fonts/derza56"));
                // Buttons are drawn last so they appear on top of the background art.
                DrawAllButtons();
            }
        }
    }
}
