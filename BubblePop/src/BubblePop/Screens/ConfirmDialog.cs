/*
 * Asks the player to confirm a restart and, on Yes, rebuilds the game state through the shared
 * game model before closing itself. The model is looked up by key from the game on every access,
 * so the dialog holds no game state of its own. It has two layouts: a 1600x960 one with Yes and No
 * buttons over a dialog image, and a 320x768 snap one that draws only a tiled background and has
 * no buttons. Both buttons end by calling ChildPopOut.
 */
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;

using BubblePop.GameModel;
using Salad;

namespace BubblePop.Screens
{
    class ConfirmDialog: SaladGameComponent
    {
        private DrawMode mainDraw = new DrawMode(1600, 960);
        private DrawMode snapDraw = new DrawMode(320, 768);

        /// <summary>
        /// Indices into the button array passed to InitializeDrawMode, so they must match its
        /// order: Yes is first at x 1000, No second at x 600.
        /// </summary>
        private const int YES_BUTTON = 0;
        private const int NO_BUTTON = 1;


        private GameModelUI Model
        {
            get
            {
                return (GameModelUI)game["gameModel"];
            }
        }

        public ConfirmDialog(SaladGame game):
            base(game)
        {
        }

        public override void Initialize()
        {
            base.Initialize();

            InitializeDrawMode(mainDraw, new GameButton[] { new GameButton(new Vector2(1000, 630), "yesbutton", null, null, null, null, false),
                new GameButton(new Vector2(600, 630), "nobutton", null, null, null, null, false) });

            // The snap layout gets no buttons, so Yes and No exist only in the main layout.
            InitializeDrawMode(snapDraw, null);

            mainDraw.Buttons[YES_BUTTON].PressedButtonTex = "pressedyesbutton";
            mainDraw.Buttons[NO_BUTTON].PressedButtonTex = "pressednobutton";

            RegisterDemandAssets(new string[] { "confirmdialog/dialog", "yesbutton", "pressedyesbutton", "nobutton", "pressednobutton" });
        }

        /// <summary>
        /// Every index reports ClickableNormal, so both buttons stay enabled whatever the game
        /// state.
        /// </summary>
        protected override GameButtonState GetButtonState(int button)
        {
            return GameButtonState.ClickableNormal;
        }

        public override void ButtonSelected(int button)
        {
            if (button == YES_BUTTON)
            {
            	// Level mode resets variables and then reloads the current level; otherwise the
            	// board is rebuilt from an undo entry and the variables are reset afterwards.
            	if (Model.IsLevelMode) 
            	{
            		Model.ResetVariables();
                    Model.LoadLevel(Model.CurrentLevel);
            	}
            	else 
            	{
	                // Last() is read before Clear() so the entry survives the clear; Last() throws
	                // on an empty UndoStack, so this branch needs at least one entry.
	                Undo undo = Model.UndoStack.Last();
	                Model.UndoStack.Clear();
	                Model.BoardFromUndo(undo);
	                Model.ResetVariables();
				}

                ChildPopOut();
            }
            else if (button == NO_BUTTON)
            {
                ChildPopOut();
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
                GraphicsDevice.Clear(new Color(25, 54, 59));

                Texture2D tex = AssetHelper.GetTexture("snaptile");
                // The tile is scaled to the full layout width and centred vertically; for example,
                // a 640x400 texture gives scale 0.5, height 200 and top (768 - 200) / 2 = 284.
                float scale = (float)DrawMode.BaseWidth / tex.Width;
                int height = (int)(scale * tex.Height + 0.5f);

                batch.Draw(tex, new Rectangle(0, (DrawMode.BaseHeight - height) / 2, DrawMode.BaseWidth, height), Color.White);
            }
            else
            {
                // The dialog is centred at (800, 480), the middle of the 1600x960 layout, and each
                // text line is fitted into 800 units of width.
                batch.DrawAssetCentered(AssetHelper.GetTexture("confirmdialog/dialog"), new Vector2(800, 480), Color.White);
                batch.DrawFittedString("Do you want to", new Vector2(800, 340), FontMode.Center, 800, GameModelUI.LIGHT_FONT_COLOR, AssetHelper.GetFont("fonts/derza76"));
                batch.DrawFittedString("restart this level?", new Vector2(800, 470), FontMode.Center, 800, GameModelUI.LIGHT_FONT_COLOR, AssetHelper.GetFont("fonts/derza76"));
                DrawAllButtons();
            }
        }
    }
}
