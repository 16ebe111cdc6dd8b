/*
 * Draws solid rectangles, thick lines, a centred text box and textured buttons. The shapes come
 * from one shared 1x1 white texture, and the buttons use textures fetched through AssetHelper. The
 * constructor creates the white pixel on the given device, and each draw tints it with its colour
 * and stretches it to the needed rectangle. Callers pass a sprite batch that has already begun,
 * since none of these methods begins or ends it.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace Salad {

    public class GraphicsUtil
    {
        private Texture2D tex;

        public GraphicsUtil(GraphicsDevice device)
        {
            // An opaque white 1x1 texture: multiplied by a draw colour it yields that colour, and
            // stretched to any rectangle it fills it.
            tex = new Texture2D(device, 1, 1);

            //Creates a Texture, sets color
            Color[] data = new Color[1];

            data[0] = new Color(255, 255, 255, 255);

            //Puts pixel in tex
            tex.SetData<Color>(data);
        }

        public void DrawLine(SaladSpriteBatch batch, Point start, Point end, Color color, int width)
        {
            // Atan2 gives the line's angle from +X. Subtracting pi/2 turns the rectangle's height
            // axis, which points along +Y before rotation, onto the line. The rectangle's height
            // then becomes the line length and its width the thickness.
            double alpha = Math.Atan2(end.Y - start.Y, end.X - start.X) - MathHelper.PiOver2;

            // Make a vector perp. to the line, pointing away from the side the rotated width spans,
            // for any direction, horizontal lines included.
            float dy = end.Y - start.Y;
            float dx = end.X - start.X;

            // (-dy, dx), normalised and scaled to half the width, moves start half the thickness
            // opposite to where the rotated width spans, which centres the band on the line.
            // Example: (0,0) to (10,0) at width 4 gives alpha -pi/2, offset (0,2) and start (0,2),
            // and the band covers y from 2 down to -2.
            Vector2 offsetFromStart = new Vector2(-dy, dx);
            offsetFromStart.Normalize();
            offsetFromStart = offsetFromStart * (width / 2.0f);

            // Adding 0.5 before the int cast rounds non-negative offsets to the nearest integer;
            // negative ones are truncated toward zero.
            start.X += (int)(offsetFromStart.X + 0.5f);
            start.Y += (int)(offsetFromStart.Y + 0.5f);

            //Create rectangle out of this little vector.  node: rotation around top-left
            batch.Draw(tex, new Rectangle(start.X, start.Y, width, (int)(Math.Sqrt((start.X-end.X)*(start.X-end.X) + (start.Y-end.Y)*(start.Y-end.Y)) + 0.5f)), null, color, (float)alpha, new Vector2(0, 0), SpriteEffects.None, 0);  
        }

        public void DrawRectangle(SaladSpriteBatch batch, Rectangle rect, Color color)
        {
            batch.Draw(tex, rect, color);
        }

        public void DrawSimpleMessage(SaladSpriteBatch batch, int width, int height, Color borderColor, Color bodyColor, SpriteFont font, string text)
        {
            // The border rectangle is 2 larger in each dimension and shares the body's centre on
            // the viewport, so drawing the body over it leaves a 1-pixel border on each side.
            DrawRectangle(batch, new Rectangle((batch.GraphicsDevice.Viewport.Width - width - 2) / 2, (batch.GraphicsDevice.Viewport.Height - height - 2) / 2, width + 2, height + 2), borderColor);
            DrawRectangle(batch, new Rectangle((batch.GraphicsDevice.Viewport.Width - width) / 2, ((batch.GraphicsDevice.Viewport.Height - height) / 2), width, height), bodyColor);

            // The text is centred on the viewport by its measured size and is always drawn white,
            // whatever colours are passed.
            Vector2 size = font.MeasureString(text);
            batch.DrawString(font, text, new Vector2((batch.GraphicsDevice.Viewport.Width - size.X) / 2, (batch.GraphicsDevice.Viewport.Height - size.Y) / 2), Color.White);
        }

        /// <summary>
        /// Uses OrigCenter and the unscaled normal texture size, so the rectangle ignores Scale and
        /// the current Center.
        /// </summary>
        public Rectangle GetButtonRect(GameButton button)
        {
            Texture2D tex = AssetHelper.GetTexture(button.ButtonTex);
            return new Rectangle((int)button.OrigCenter.X - tex.Width / 2, (int)button.OrigCenter.Y - tex.Height / 2, tex.Width, tex.Height);
        }

        public void DrawButton(SaladSpriteBatch batch, GameButton button, bool selected, bool enabled=true, Color? baseColor=null, bool hover=false)
        {
            // The colour starts as white, is replaced by baseColor when one is given, and a
            // disabled button is drawn grey (100,100,100) even when baseColor is set.
            Color color = Color.White;

            if(baseColor!=null)
            {
                color = (Color)baseColor;
            }

            if(!enabled)
            {
                color = new Color(100, 100, 100, 255);
            }

            Texture2D tex = AssetHelper.GetTexture(button.ButtonTex);
            // The pressed texture is used only while selected and only when one is set; otherwise
            // the normal texture is used.
            if (selected && button.PressedButtonTex != null) tex = AssetHelper.GetTexture(button.PressedButtonTex);
            
            // Putting the origin at the texture centre makes button.Center the middle of the drawn
            // button and makes Scale grow it around that point.
            batch.Draw(tex, button.Center, null, color, 0.0f, new Vector2(tex.Width / 2, tex.Height / 2), button.Scale, SpriteEffects.None, 0.0f);
            // A selected button has the same texture drawn again over itself with a white tint of
            // alpha 135. A hovered, unselected, enabled button gets alpha 200 instead. Selection
            // takes precedence over hover.
            if (selected)
            {
                batch.Draw(tex, button.Center, null, new Color(255, 255, 255, 135), 0.0f, new Vector2(tex.Width / 2, tex.Height / 2), button.Scale, SpriteEffects.None, 0.0f);
            }
            else if (hover)
            {
                if (enabled)
                {
                    batch.Draw(tex, button.Center, null, new Color(255, 255, 255, 200), 0.0f, new Vector2(tex.Width / 2, tex.Height / 2), button.Scale, SpriteEffects.None, 0.0f);
                }
            }
        }
    }
}
