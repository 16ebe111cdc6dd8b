/*
 * Draws the loading screen in a 960x1600 portrait layout: the title texture centred at (480, 800)
 * and, below it, a progress bar whose white fill grows with AssetHelper.PercentLoaded.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Salad;

namespace BubblePop
{
    public class LoadingScreen : SaladGameComponent
    {
        private DrawMode portraitDraw = new DrawMode(960, 1600);
        public LoadingScreen(SaladGame game)
            : base(game)
        {
        }

        public override void Initialize()
        {
            base.Initialize();
            
            InitializeDrawMode(portraitDraw, null);
        }

        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            batch.DrawAssetCentered(AssetHelper.GetTexture("title"), new Vector2(480, 800), Color.White);
            int xpos = 480;
            int ypos = 1200;
            int width = 800;
            int height = 80;
                // The bar is 800x80 centred on (480, 1200), so its top-left is (80, 1160). It is
                // drawn as a white box, a black inset over it, then a white fill 800 *
                // PercentLoaded / 100 wide, for example 400 pixels at 50 percent.
                game.Util.DrawRectangle(batch, new Rectangle(xpos-width/2, ypos-height/2, width, height), Color.White);
                game.Util.DrawRectangle(batch, new Rectangle(xpos - width / 2 + 1, ypos - height / 2 + 1, width-4, height-4), Color.Black);
                game.Util.DrawRectangle(batch, new Rectangle(xpos - width/2, ypos-height/2, (int)(width * AssetHelper.PercentLoaded/100f), height), Color.White);
        }
    }
}
