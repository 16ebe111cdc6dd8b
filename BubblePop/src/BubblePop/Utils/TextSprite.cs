/*
 * Sprite that draws a text string in a named font. With Center alignment the text is centred on
 * Position with rotation and scale; other alignments go through the batch's fitted-string drawing.
 * Opacity scales the colour, and a hidden sprite draws nothing.
 */
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Graphics;

namespace BubblePop.Utils
{
    using Actions;
    using Microsoft.Xna.Framework;
    using Salad;

    public class TextSprite : Sprite
    {
        public string Font { get; set; }

        public string Text { set; get; }

        public FontMode FontMode { get; set; }

        public TextSprite(string font) : base(font)
        {
            Font = font;
            Text = "";
            Scale = new Vector2(1, 1);
            Opacity = 1;
            FontMode = FontMode.Center;
        }

        public override void Draw(SaladSpriteBatch batch)
        {
            if (!Visible)
                return;
            
            
            if (FontMode==FontMode.Center)
            {
                // Setting the origin to half the measured size puts the text's centre on Position
                // and makes rotation and scale pivot there.
                batch.DrawString(AssetHelper.GetFont(Font), Text, Position, Color*Opacity, Rotation,
                                 AssetHelper.GetFont(Font).MeasureString(Text)/2, Scale, SpriteEffects.None, 0);
            }
            else
            {
                // Rotation and Scale are not passed on this path.
                batch.DrawFittedString(Text, Position, FontMode, 270, Color*Opacity, AssetHelper.GetFont(Font));
            }
            
        }
    }
}
