/*
 * Shows a congratulations dialog with two choices. Home just closes it. Classic closes it and then
 * replays the main menu's classic-game press. The main menu is looked up by key from the game on
 * every access and cast to MainMenu. There is a 1600x960 layout with the two buttons and a 320x768
 * snap layout that draws only a tiled background.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;

using BubblePop.GameModel;
using Salad;

namespace BubblePop.Screens
{
    class CongratsDialog: SaladGameComponent
    {
    	/// <summary>
    	/// Indices into the button array built in Initialize: classic at x 890 is first and home at
    	/// x 590 second, so the order there must match.
    	/// </summary>
    	private const int CLASSIC_BUTTON = 0;
        private const int HOME_BUTTON = 1;

        /// <summary>
        /// The cast throws if the component stored under "mainMenu" is of another type.
        /// </summary>
        MainMenu Menu
        {
            get
            {
                return (MainMenu)game["mainMenu"];
            }
        }

        private DrawMode mainDraw = new DrawMode(1600, 960);
        private DrawMode snapDraw = new DrawMode(320, 768);

        public CongratsDialog(SaladGame game):
            base(game)
        {
        }

        public override void Initialize()
        {
            base.Initialize();

            InitializeDrawMode(mainDraw, new GameButton[] { 
                new GameButton(new Vector2(890, 630), "mainmenu/classicgame", null, null, null, null, false),
                new GameButton(new Vector2(590, 630), "gamemodel/homebutton", null, null, null, null, false)
                });
            // The snap layout has no buttons, so neither choice can be made in it.
            InitializeDrawMode(snapDraw, null);

            mainDraw.Buttons[CLASSIC_BUTTON].PressedButtonTex = "mainmenu/classicgamepressed";

            mainDraw.Buttons[HOME_BUTTON].PressedButtonTex = "gamemodel/homebuttonpressed";
            

            // Only the dialog image is registered here; the button textures are named in
            // Initialize but are not part of this list.
            RegisterDemandAssets(new string[] { "packscreen/congratsdialog" });
        }

        /// <summary>
        /// Every index returns ClickableNormal, so both buttons are always enabled.
        /// </summary>
        protected override GameButtonState GetButtonState(int button)
        {
            return GameButtonState.ClickableNormal;
        }

        public override void ButtonSelected(int button)
        {
        	// Home returns at once and never reaches the classic branch; any index other than 0 or
        	// 1 does nothing.
        	if (button == HOME_BUTTON)
            {
                ChildPopOut();
                return;
            }

        	if (button == CLASSIC_BUTTON)
            {
            	// Dialog closes first so the menu handles the press as the active screen.
            	ChildPopOut();
                // The press is forwarded using MainMenu's own constant, so it behaves like the
                // menu's classic button.
                Menu.ButtonSelected(MainMenu.CLASSIC_BUTTON);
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
                // The tile fills the layout width and is centred vertically; a 640x400 texture
                // would give scale 0.5, height 200 and top 284.
                float scale = (float)DrawMode.BaseWidth / tex.Width;
                int height = (int)(scale * tex.Height + 0.5f);

                batch.Draw(tex, new Rectangle(0, (DrawMode.BaseHeight - height) / 2, DrawMode.BaseWidth, height), Color.White);
            }
            else
            {
                // The dialog image is centred at (800, 480), the middle of the 1600x960 layout,
                // and the buttons are drawn over it.
                batch.DrawAssetCentered(AssetHelper.GetTexture("packscreen/congratsdialog"), new Vector2(800, 480), Color.White);
                
                DrawAllButtons();
            }
        }
    }
}
