/*
 * Level-select screen for the current pack: a 5x4 grid of twenty level buttons plus a back button,
 * in a 1600x960 landscape layout. Each button maps to a global level number, (PackId - 1) * 20 +
 * index + 1. Comparing that number with UnlockedLevel decides three things: the button's texture
 * when the screen becomes visible, whether the button can be clicked, and whether its number is
 * drawn. Choosing an unlocked level stores its position in the pack as LevelId, starts the game
 * model and transitions to it; back returns to the pack screen. A narrow snap layout shows only a
 * backdrop tile.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Salad;

namespace BubblePop.Screens
{
    public class LevelsScreen : SaladGameComponent
    {
        private DrawMode landscapeDraw = new DrawMode(1600, 960);
        private DrawMode snapDraw = new DrawMode(320, 768);
        private static readonly Color FONT_COLOR = new Color(44, 65, 74);
        /// <summary>
        /// Index of the back button in the button array. It is also used as the number of levels
        /// per pack and the count of level buttons.
        /// </summary>
        private const int BACK_BUTTON = 20;

        public LevelsScreen(SaladGame game)
            : base(game)
        {
        }

        public override void Initialize()
        {
            base.Initialize();
            // Twenty grid buttons at indices 0 to 19, followed by the back button at index 20.
            GameButton[] levGameButtons = new GameButton[21];

            
            Vector2 upperLeft = new Vector2(270, 240);

            Vector2 spacing = new Vector2(265, 190);

            int numCols = 5;
            int numRows = 4;

            int p = 0;
            for (int r = 0; r < numRows; r++)
            {
                for (int c = 0; c < numCols; c++)
                {
                    // Button p at row r, column c sits at (270 + 265c, 240 + 190r). For example, p
                    // = 7 is row 1, column 2 at (800, 430), and p = 19 is at (1330, 810). All
                    // start with the disabled texture until OnVisibleChanged restyles them.
                    levGameButtons[p] = new GameButton(new Vector2(c * spacing.X, r * spacing.Y) + upperLeft, "levelscreen/disabledlevelbutton", null, null, null, null, false, "sounds/button", 1, -1);
                    p++;
                }
            }

            // Fills the last slot with the back button near the top-left corner.
            levGameButtons[levGameButtons.Length - 1] = new GameButton(new Vector2(80, 80), "backbutton", "pressedbackbutton", null, null, null, false, "sounds/button", 1, -1);


            InitializeDrawMode(landscapeDraw, levGameButtons);
            // The snap layout has no buttons.
            InitializeDrawMode(snapDraw, null);
        }

        protected override void OnVisibleChanged(object sender, EventArgs args)
        {
            base.OnVisibleChanged(sender, args);

            if (Visible)
            {
                for (int i = 0; i < BACK_BUTTON; i++)
                {
                    // Global level number: for example, pack 2 and button index 4 give (2 - 1) *
                    // 20 + 4 + 1 = 25.
                    int packNum = AppSettingsManager.AppSettings.PackId - 1;

                    int level = (packNum) * BACK_BUTTON + i + 1;
                    if (level <= AppSettingsManager.AppSettings.UnlockedLevel)
                    {

                        // PlayerInfo key is pack and level within the pack joined by "x", for
                        // example "2x5".
                        string inStr = string.Format("{0}x{1}", AppSettingsManager.AppSettings.PackId, i + 1);

                        // Unlocked levels start with the enabled texture. It is replaced by the
                        // one-, two- or three-star texture when PlayerInfo has an entry with a
                        // StarCounter of 1 to 3; any other count keeps the enabled texture.
                        DrawMode.Buttons[i].ButtonTex = string.Format("levelscreen/enabledlevelbutton");

                        if (AppSettingsManager.AppSettings.PlayerInfo.ContainsKey(inStr))
                        {
                            if (AppSettingsManager.AppSettings.PlayerInfo[inStr].StarCounter == 1)
                            {
                                DrawMode.Buttons[i].ButtonTex = string.Format("levelscreen/onestar");
                            }
                            if (AppSettingsManager.AppSettings.PlayerInfo[inStr].StarCounter == 2)
                            {
                                DrawMode.Buttons[i].ButtonTex = string.Format("levelscreen/twostar");
                            }
                            if (AppSettingsManager.AppSettings.PlayerInfo[inStr].StarCounter == 3)
                            {
                                DrawMode.Buttons[i].ButtonTex = string.Format("levelscreen/threestar");

                            }
                        }
                    }
                    else
                    {
                        // Reset each time the screen is shown, since the same button objects are
                        // reused across visits.
                        DrawMode.Buttons[i].ButtonTex = string.Format("levelscreen/disabledlevelbutton");
                    }
                }
            }
        }

        internal override void OnBackButton()
        {
            // The back key also goes through ButtonSelected, ending in the transition to the pack
            // screen.
            base.OnBackButton();
            ButtonSelected(BACK_BUTTON);
        }

        public override void ButtonSelected(int button)
        {
            if (button == BACK_BUTTON)
            {
                game.StartTransition("packScreen");
            }
            else
            {
                // LevelId is the 1-based position within the pack (button 4 gives 5), not the
                // global level number. StartGame runs before the transition to the game model.
                AppSettingsManager.AppSettings.LevelId = button + 1;
                (game["gameModel"] as GameModel.GameModelUI).StartGame();
                game.StartTransition("gameModel");
            }
        }

        protected override GameButtonState GetButtonState(int button)
        {
            if (button < BACK_BUTTON)
            {
                // Locked levels are never clickable; tutorial mode only changes their look from
                // normal to grey.
                if (AppSettingsManager.AppSettings.TutorialMode)
                {
                    // In tutorial mode locked levels are greyed out.
                    if ((AppSettingsManager.AppSettings.PackId - 1) * BACK_BUTTON + button + 1 <= AppSettingsManager.AppSettings.UnlockedLevel)
                    {
                        return GameButtonState.ClickableNormal;
                    }
                    else
                    {
                        return GameButtonState.NonClickableGrey;
                    }
                }
                else
                {
                    if ((AppSettingsManager.AppSettings.PackId - 1) * BACK_BUTTON + button + 1 <= AppSettingsManager.AppSettings.UnlockedLevel)
                    {
                        return GameButtonState.ClickableNormal;
                    }
                    else
                    {
                        return GameButtonState.NonClickableNormal;
                    }
                }
            }
            else
            {
                // The back button keeps the base behaviour.
                return base.GetButtonState(button);
            }
        }

        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            // Snap layout draws only the backdrop tile, fitted to the layout width and centred
            // vertically, then returns before any buttons.
            if (DrawMode == snapDraw)
            {
                GraphicsDevice.Clear(new Color(25, 54, 59));
                Texture2D snapTile = AssetHelper.GetTexture("snaptile");
                float scale = (float)DrawMode.BaseWidth / snapTile.Width;
                int snaphigh = (int)((scale * snapTile.Height) + .5f);
                batch.Draw(snapTile, new Rectangle(0, (DrawMode.BaseHeight - snaphigh) / 2, DrawMode.BaseWidth, snaphigh), Color.White);
                return;
            }

            // Background and header are centred on the 1600-wide layout, with the header near the
            // top at y 73.
            batch.DrawAssetCentered(AssetHelper.GetTexture("levelscreen/levelscreen"), new Vector2(800, 480), Color.White);

            batch.DrawAssetCentered(AssetHelper.GetTexture("levelscreen/header"), new Vector2(800, 73), Color.White);

            DrawAllButtons();

            // Numbers are drawn after the buttons so they sit on top, and only on unlocked
            // buttons. They use the larger font at each button's centre in the landscape layout.
            for (int i = 0; i < BACK_BUTTON; i++)
            {
                if ((AppSettingsManager.AppSettings.PackId - 1) * BACK_BUTTON + i + 1 <= AppSettingsManager.AppSettings.UnlockedLevel)
                {
                    batch.DrawCenteredString(AssetHelper.GetFont("fonts/derza56"), (i + 1).ToString(), landscapeDraw.Buttons[i].Center, FONT_COLOR);
                }
            }
        }
    }
}
