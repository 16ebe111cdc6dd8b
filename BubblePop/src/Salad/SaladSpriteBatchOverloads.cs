using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Media;


namespace Salad
{

    // Structure to capture an wrapped text API call, needed for font batching
    public struct WrappedTextCall
    {

        /// <summary>
        /// Captures one wrapped-text request so several can share a single scale in
        /// DrawWrappedString.
        /// </summary>
        public string str;
        public Rectangle rect;
        public FontMode hAlign;
        public VerticalAlign vAlign;
        public Color color;
        public bool multiline;

        public WrappedTextCall(string str, Rectangle rect, FontMode hAlign, VerticalAlign vAlign, Color color, bool multiline)
        {
            this.str = str; this.rect = rect; this.hAlign = hAlign; this.vAlign = vAlign; this.color = color; this.multiline = multiline;
        }
    }

    /// <summary>
    /// SpriteBatch that keeps its own transform stack and scissor state; every change ends and
    /// restarts the batch so it takes effect.
    /// </summary>
    public class SaladSpriteBatch : SpriteBatch
    {

        // List of contexts
        public Stack<Matrix> ContextList;

        // Context
        public Matrix Transform;

        // Clipping
        bool isClipping;
        /// <summary>
        /// Two prebuilt rasterizer states, chosen in Begin by isClipping.
        /// </summary>
        RasterizerState defaultRaster;
        RasterizerState scissorRaster;

        // Constructor
        public SaladSpriteBatch(GraphicsDevice device)
            : base(device)
        {

            ContextList = new Stack<Matrix>();
            Transform = Matrix.Identity;
            defaultRaster = new RasterizerState();
            scissorRaster = new RasterizerState();
            scissorRaster.ScissorTestEnable = true;

        }

        // Begin needs override for transform matrix
        public void Begin()
        {

            // Non-premultiplied blending with the current Transform; every context change calls
            // this again.
            Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, null, null, isClipping ? scissorRaster : defaultRaster, null, Transform);

        }

        // End should be called before overriding base
        public void End()
        {

            base.End();

        }

        // Pushes the context to control clipping window
        public void StartClipping(Rectangle baseRect)
        {

            // End current
            End();

            // Set base
            isClipping = true;

            // Get bounds
            Vector2 pos1 = Vector2.Transform(new Vector2(baseRect.Left, baseRect.Top), Transform);
            // The scissor rectangle is in screen space, so the corners go through Transform and
            // are rounded by adding 0.5; this assumes no rotation.
            Vector2 pos2 = Vector2.Transform(new Vector2(baseRect.Right, baseRect.Bottom), Transform);

            // Set clipping window
            GraphicsDevice.ScissorRectangle = new Rectangle((int)(pos1.X + 0.5f), (int)(pos1.Y + 0.5f), (int)(pos2.X - pos1.X + 0.5f), (int)(pos2.Y - pos1.Y + 0.5f));

            // Continue
            Begin();

        }

        // Stops clipping
        public void StopClipping()
        {

            // End current
            End();

            // Stop clipping
            isClipping = false;
            // The batch is restarted so the unclipped rasterizer state applies.
            Begin();

        }

        // Pushes the context to save current states (new context)
        public void SaveContext()
        {

            // Add to stack
            ContextList.Push(Transform);

        }

        // Pops to return last context (last saved)
        public void RestoreContext()
        {

            // Restore
            Transform = ContextList.Pop();
            // Ending and restarting makes the popped transform apply to later draws; Pop throws on
            // an empty stack.
            End();
            Begin();

        }

        // Translates the context to a new matrix
        public void TranslateContext(Vector2 trans)
        {

            // Multiply translated matrices
            End();
            // Prepending the translation means it is applied in the current local space before the
            // existing transform.
            Transform = Matrix.CreateTranslation(trans.X, trans.Y, 0.0f) * Transform;
            Begin();

        }

        // Scales the context
        public void ScaleContext(Vector2 scale)
        {

            // Scale
            End();
            // A zero Z scale is used because drawing is 2D.
            Transform = Matrix.CreateScale(scale.X, scale.Y, 0.0f) * Transform;
            Begin();

        }

        // Matrix context
        public void MatrixContext(Matrix matrix)
        {

            End();
            // Unlike translate and scale, this matrix is appended, so it applies after the current
            // transform.
            Transform = Transform * matrix;
            Begin();

        }


        /// GLOBAL API OVERRIDES TO SUPPORT ALTERING OPERATIONS MID WAY

        // Draws the string in the new context
        public void DrawString(BMFont font, string text, Vector2 position, Color color, float rotation, Vector2 origin, Vector2 scale, SpriteEffects effect, float depth)
        {

            // BMFont draws itself through this batch so it picks up the current transform.
            font.DrawString(this, font, text, position, color, rotation, origin, scale, effect, depth);

        }

        // Base call redirect
        public void DrawString(BMFont font, string text, Vector2 position, Color color, float rotation, Vector2 origin, float scale, SpriteEffects effect, float depth)
        {

            font.DrawString(this, font, text, position, color, rotation, origin, new Vector2(scale, scale), effect, depth);

        }

        // Base call redirect
        public void DrawString(BMFont font, string text, Vector2 position, Color color)
        {

            // The short form uses no rotation or origin, unit scale and depth 1.
            font.DrawString(this, font, text, position, color, 0.0f, Vector2.Zero, Vector2.One, SpriteEffects.None, 1.0f);

        }

        // Texture draw without effects and depth, which SpriteBatch has no overload for
        public void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color, float rotation, Vector2 origin, Vector2 scale)
        {

            Draw(texture, position, sourceRectangle, color, rotation, origin, scale, SpriteEffects.None, 0f);

        }





        /// NEW API WOWZERS!!

        // Draws a string that cannot overrun a width, if it would it will add ...
        // Returns true if resizing was neccessary
        public bool DrawFittedString(string str, Vector2 pos, FontMode mode, int width, Color color, params BMFont[] fonts)
        {

            // Empty call
            if (str == null || fonts == null || fonts.Length < 1)
            {
                return false;
            }

            // Select the longest font that will fit
            BMFont font = fonts[0];
            // Fonts go from first to last; the first one narrower than width wins. If none fit,
            // the last is cut down.
            bool resized = false;
            for (int i = 0; i < fonts.Length; i++)
            {

                // Set the font and measure string
                font = fonts[i];
                Vector2 top = font.MeasureString(str);

                // Break appropriately
                if (top.X < width) { break; }
                else if (i == fonts.Length - 1)
                {

                    // Adjust by adding ... and removing a character
                    string prev = str;
                    // Three dots are appended, and each pass drops one character before them, e.g.
                    // "Hello" becomes "Hell...", then "Hel...", until it fits or only one
                    // character and the dots remain.
                    str += "...";
                    do
                    {

                        // Remove last char to save
                        str = str.Substring(0, str.Length - 1 - 3) + "...";

                        // Measure
                        top = font.MeasureString(str);

                    } while (str.Length > 4 && top.X > width);
                    resized = true;

                }

            }

            // Draw according to mode
            if (mode == FontMode.LeftJustify)
            {
                // A mode not listed here draws nothing, but resized is still returned.
                DrawString(font, str, pos, color);
            }
            else if (mode == FontMode.Center)
            {
                DrawCenteredString(font, str, pos, color);
            }
            else if (mode == FontMode.RightJustify)
            {
                DrawRightJustifiedString(font, str, pos, color);
            }

            // Return true if alteration was done to string
            return resized;

        }

        // Draws a font centered at position
        public void DrawCenteredString(BMFont spriteFont, string text, Vector2 position, Color color)
        {

            // Null check
            if (text == null) { return; }

            // Base the position off of an offset and measurement
            Vector2 offset = spriteFont.MeasureString(text);
            // Both axes are shifted by half the measured size, so position is the text's centre.
            DrawString(spriteFont, text, position - offset / 2.0f, color);

        }

        // Center font on the x value
        public void DrawXCenteredString(BMFont spriteFont, string text, Vector2 position, Color color)
        {

            // Null check
            if (text == null) { return; }

            // Offset
            Vector2 offset = spriteFont.MeasureString(text);
            // Only X is centred; position.Y stays the top.
            offset.Y = 0;
            DrawString(spriteFont, text, position - offset / 2.0f, color);

        }

        // Center font on the y value
        public void DrawYCenteredString(BMFont spriteFont, string text, Vector2 position, Color color)
        {

            // Null check
            if (text == null) { return; }

            // Offset
            Vector2 offset = spriteFont.MeasureString(text);
            // Only Y is centred; position.X stays the left edge.
            offset.X = 0;
            DrawString(spriteFont, text, position - offset / 2.0f, color);

        }

        // Draws using the position as an ending position instead
        public void DrawRightJustifiedString(BMFont spriteFont, string text, Vector2 position, Color color)
        {

            // Null check
            if (text == null) { return; }

            // Use measurement
            Vector2 offset = spriteFont.MeasureString(text);
            // position is the right end of the text; Y stays the top.
            offset.Y = 0;
            DrawString(spriteFont, text, position - offset, color);

        }

        // XNA SpriteFonts
        public bool DrawFittedString(string str, Vector2 pos, FontMode mode, int width, Color color, params SpriteFont[] fonts)
        {

            // Empty call
            if (str == null || fonts == null || fonts.Length < 1)
            {
                return false;
            }

            // Select the longest font that will fit
            SpriteFont font = fonts[0];
            // Same fitting as the BMFont version, using SpriteFont measurement.
            bool resized = false;
            for (int i = 0; i < fonts.Length; i++)
            {

                // Set the font and measure string
                font = fonts[i];
                Vector2 top = font.MeasureString(str);

                // Break appropriately
                if (top.X < width) { break; }
                else if (i == fonts.Length - 1)
                {

                    // Adjust by adding ... and removing a character
                    string prev = str;
                    str += "...";
                    do
                    {

                        // Remove last char to save
                        str = str.Substring(0, str.Length - 1 - 3) + "...";

                        // Measure
                        top = font.MeasureString(str);

                    } while (str.Length > 4 && top.X > width);
                    resized = true;

                }

            }

            // Draw according to mode
            if (mode == FontMode.LeftJustify)
            {
                DrawString(font, str, pos, color);
            }
            else if (mode == FontMode.Center)
            {
                DrawCenteredString(font, str, pos, color);
            }
            else if (mode == FontMode.RightJustify)
            {
                DrawRightJustifiedString(font, str, pos, color);
            }

            // Return true if alteration was done to string
            return resized;

        }



        // Wraps text into lines (scale given so measurements match drawing)
        private List<String> WrapText(string text, int width, BMFont font, float scale)
        {

            // No wrapping
            List<String> lines = new List<String>();
            // Null or empty text gives no lines.
            if (String.IsNullOrEmpty(text))
            {
                return lines;
            }

            // Do iteritively until all is good
            bool wrap = true;
            // nextIdx is the start of the current line and endIdx the last index it accepts;
            // endIdxPrev is the candidate end.
            int nextIdx = 0;
            int endIdx = -1;
            int endIdxPrev = -1;

            while (wrap)
            {

                // Save prev
                endIdx = endIdxPrev;

                // No string left to break, add the rest
                if (endIdx == text.Length - 1)
                {
                    // The whole text has been consumed, so the final line is added below and the
                    // loop ends.
                    wrap = false;
                }
                else
                {

                    // Add next word and continue until greater than max width
                    endIdxPrev = text.IndexOf(' ', endIdx + 1);
                    // With no more spaces the candidate runs to the end of the text.
                    if (endIdxPrev == -1) { endIdxPrev = text.Length - 1; }

                    // Measure width if added
                    float width1 = font.MeasureString(text.Substring(nextIdx, endIdxPrev - nextIdx + 1).TrimEnd()).X * scale;
                    // If the line with the next word still fits, keep extending; otherwise emit up
                    // to the previous break. A single word wider than width becomes its own line.
                    if (!(width1 > width))
                    {
                        continue;
                    }

                }

                // Add previous string, start at next string
                string sttr = text.Substring(nextIdx, endIdx - nextIdx + 1).Trim();

                // Prevent adding an empty string
                if (sttr.Length > 0)
                {
                    // Trimming can leave nothing, e.g. for runs of spaces, so those pieces are
                    // skipped.
                    lines.Add(sttr);
                }
                nextIdx = endIdx + 1;

            }

            // Return
            return lines;

        }

        // Standard SpriteFont Wrapped Text Call
        public void DrawWrappedString(BMFont font, params WrappedTextCall[] callItems)
        {

            // Empty call
            if (font == null || callItems == null || callItems.Length < 1)
            {
                return;
            }

            // Find best scaling for all strings (cap at 1, no need to pixelate them for no reason)

            float scale = 1.0f;
            foreach (WrappedTextCall item in callItems)
            {
                // One scale, capped at 1, is shared by every item so they all render at the same
                // size.
                scale = Math.Min(scale, getScale(item.str, item.rect, item.multiline, font));
            }

            // Draw each string at an offset
            foreach (WrappedTextCall item in callItems)
            {
                if (item.multiline)
                {

                    // Break into shorter strings
                    List<string> breaks = WrapText(item.str, item.rect.Width, font, scale);

                    // Create new vector based off of hAlign
                    Vector2 pos = new Vector2(0.0f, 0.0f);
                    // For Center and RightJustify, X is set per line below.
                    if (item.hAlign == FontMode.LeftJustify) { pos.X = item.rect.X; }

                    // Set according to vAlign
                    if (item.vAlign == VerticalAlign.Top) { pos.Y = item.rect.Y; }
                    else if (item.vAlign == VerticalAlign.Center) { pos.Y = item.rect.Y + item.rect.Height / 2 - ((breaks.Count * font.LineHeight) / 2f * scale); }
                    else if (item.vAlign == VerticalAlign.Bottom) { pos.Y = item.rect.Y + item.rect.Height - ((breaks.Count * font.LineHeight - font.LineHeight + font.Base) * scale); }

                    // Draw
                    foreach (string s in breaks)
                    {
                        if (item.hAlign == FontMode.Center) { pos.X = item.rect.X + (item.rect.Width / 2) - (font.MeasureString(s).X / 2 * scale); }
                        else if (item.hAlign == FontMode.RightJustify) { pos.X = item.rect.X + item.rect.Width - (font.MeasureString(s).X * scale); }
                        DrawString(font, s, pos, item.color, 0.0f, Vector2.Zero, scale, SpriteEffects.None, 1.0f);
                        pos.Y += font.LineHeight * scale;
                    }

                }
                else
                {

                    // Create position vector, measure size of string
                    Vector2 pos = new Vector2(item.rect.X, item.rect.Y);
                    Vector2 size = font.MeasureString(item.str) * scale;

                    // Set attributes
                    if (item.vAlign == VerticalAlign.Center) { pos.Y += (item.rect.Height - size.Y) / 2; }
                    else if (item.vAlign == VerticalAlign.Bottom)
                    {
                        // The LineHeight - Base term moves the baseline, not the glyph box, onto
                        // the bottom edge.
                        pos.Y += (item.rect.Height - size.Y) + scale * (font.LineHeight - font.Base);
                    }
                    if (item.hAlign == FontMode.Center) { pos.X += (item.rect.Width - size.X) / 2; }
                    else if (item.hAlign == FontMode.RightJustify) { pos.X += (item.rect.Width - size.X); }

                    // Draw
                    DrawString(font, item.str, pos, item.color, 0.0f, Vector2.Zero, scale, SpriteEffects.None, 1.0f);

                }

            }

        }

        // Draws a wrapped string into a rectangle area
        public void DrawWrappedString(string str, Rectangle rect, FontMode hAlign, VerticalAlign vAlign, Color color, bool multiline, params BMFont[] fonts)
        {

            // Empty call
            if (str == null || fonts == null || fonts.Length < 1)
            {
                return;
            }

            // Either wrapping, or forcing it
            if (multiline)
            {

                // Get a new font
                BMFont font = fonts[0];

                // Start at a large scale (1.0)
                float scale = 1.0f;
                // Multiline: try each font at full size; only the last font is shrunk in 10% steps
                // until it fits.
                List<String> breaks = null;

                // Break out of the loop once we have found a best fit
                for (int i = 0; i < fonts.Length; i++)
                {

                    // Swap fonts
                    if (fonts[i] != font)
                    {
                        // Scale resets only when the font changes, so retrying the last font keeps
                        // shrinking.
                        scale = 1.0f;
                        font = fonts[i];
                    }

                    // Break into shorter strings
                    breaks = WrapText(str, rect.Width, font, scale);
                    bool decrease = false;

                    // Check each string for being wider than we want it to be, decrease if not
                    foreach (string s in breaks)
                    {
                        float stringLength = font.MeasureString(s).X * scale;
                        if (stringLength > rect.Width)
                        {

                            // Very blunt, reduce by a lot
                            decrease = true;
                            if (i != fonts.Length - 1)
                            {

                                // Break for loop
                                break;

                            }
                            else
                            {

                                // Reduce scale and go again
                                scale *= 0.9f;
                                // i-- retries the last font at the smaller scale; earlier fonts
                                // move on to the next font.
                                i--;

                                // Break for loop
                                break;

                            }

                        }
                    }

                    // Check to see if over the maximum height, allow proper overflow if wrong
                    float height = breaks.Count * font.LineHeight * scale;
                    // Height is checked only once every line fits the width.
                    if (!decrease && height > rect.Height)
                    {
                        decrease = true;
                        if (i == fonts.Length - 1)
                        {
                            scale *= 0.9f;
                            i--;
                        }
                    }

                    // Found a fit
                    if (!decrease)
                    {
                        break;
                    }

                }

                // Create new vector based off of hAlign
                Vector2 pos = new Vector2(0.0f, 0.0f);
                if (hAlign == FontMode.LeftJustify) { pos.X = rect.X; }

                // Set according to vAlign
                if (vAlign == VerticalAlign.Top) { pos.Y = rect.Y; }
                else if (vAlign == VerticalAlign.Center) { pos.Y = rect.Y + rect.Height / 2 - ((breaks.Count * font.LineHeight) / 2f * scale); }
                else if (vAlign == VerticalAlign.Bottom) { pos.Y = rect.Y + rect.Height - ((breaks.Count * font.LineHeight - font.LineHeight + font.Base) * scale); }

                // Draw
                foreach (string s in breaks)
                {
                    if (hAlign == FontMode.Center) { pos.X = rect.X + (rect.Width / 2) - (font.MeasureString(s).X / 2 * scale); }
                    else if (hAlign == FontMode.RightJustify) { pos.X = rect.X + rect.Width - (font.MeasureString(s).X * scale); }
                    DrawString(font, s, pos, color, 0.0f, Vector2.Zero, scale, SpriteEffects.None, 1.0f);
                    pos.Y += font.LineHeight * scale;
                }

            }
            else
            {

                // Allow down to scaling if neccessary
                BMFont font = fonts[0];

                // Break when satisfied
                Vector2 size = Vector2.Zero;
                // Single line: use the first font that fits both ways; otherwise the last font is
                // scaled below.
                for (int i = 0; i < fonts.Length; i++)
                {

                    // New font
                    font = fonts[i];
                    size = font.MeasureString(str);

                    // Break if fine or final font
                    if (size.X < rect.Width && size.Y < rect.Height)
                    {

                        // Generally good
                        break;

                    }

                }

                // Create position vector
                Vector2 pos = new Vector2(rect.X, rect.Y);

                // Calculate scaling to fit in rectangle if over
                float scale = 1.0f;
                if (size.X > rect.Width || size.Y > rect.Height)
                {
                    // The tighter of the two ratios, e.g. a 200x40 string in a 100x30 rectangle
                    // gives min(0.5, 0.75) = 0.5.
                    scale = Math.Min(rect.Width / size.X, rect.Height / size.Y);
                }
                size *= scale;

                // Set position based on alignment
                if (vAlign == VerticalAlign.Center) { pos.Y += (rect.Height - size.Y) / 2; }
                else if (vAlign == VerticalAlign.Bottom)
                {
                    pos.Y += (rect.Height - size.Y) + scale * (font.LineHeight - font.Base);
                }
                if (hAlign == FontMode.Center) { pos.X += (rect.Width - size.X) / 2; }
                else if (hAlign == FontMode.RightJustify) { pos.X += (rect.Width - size.X); }

                // Draw
                DrawString(font, str, pos, color, 0.0f, Vector2.Zero, scale, SpriteEffects.None, 1.0f);

            }

        }

        // Finds a scale factor that fits the string in the rectangle
        private float getScale(string str, Rectangle rect, bool multiline, BMFont font)
        {

            // Wrap text if multiline
            float scale = 1.0f;
            // Shrinks by 10% until every line fits the width and the lines fit the height;
            // starting at 1 keeps the result no larger than 1.
            if (multiline)
            {

                // Start at scale of 1
                List<String> breaks = null;
                bool decrease = false;
                do
                {

                    // Reset
                    decrease = false;

                    // Wrap text at new scale
                    breaks = WrapText(str, rect.Width, font, scale);

                    // Check each string for being wider than we want it to be, decrease if not
                    foreach (string s in breaks)
                    {
                        float stringLength = font.MeasureString(s).X * scale;
                        if (stringLength > rect.Width)
                        {
                            decrease = true;
                            scale *= 0.9f;
                            break;
                        }
                    }

                    // Check to see if over the maximum height, allow proper overflow if wrong
                    float height = breaks.Count * font.LineHeight * scale;
                    if (!decrease && height > rect.Height)
                    {
                        decrease = true;
                        scale *= 0.9f;
                    }

                } while (decrease);

            }
            else
            {

                // Single line font
                Vector2 size = font.MeasureString(str);
                // Only a string that overflows is scaled; a smaller one keeps scale 1.
                if (size.X > rect.Width || size.Y > rect.Height)
                {
                    scale = Math.Min(rect.Width / size.X, rect.Height / size.Y);
                }

            }

            // Return
            return scale;

        }




        /// XNA API OVERRIDES TO SUPPORT ALTERING

        // Draws a centered string at position, using measurement
        public void DrawCenteredString(SpriteFont spriteFont, string text, Vector2 position, Color color)
        {

            // Null check
            if (text == null) { return; }

            // Base the position off of an offset and measurement
            Vector2 offset = spriteFont.MeasureString(text);
            // These SpriteFont versions draw through the base SpriteBatch directly.
            base.DrawString(spriteFont, text, position - offset / 2.0f, color);

        }

        // Center font on the x value
        public void DrawXCenteredString(SpriteFont spriteFont, string text, Vector2 position, Color color)
        {

            // Null check
            if (text == null) { return; }

            // Offset
            Vector2 offset = spriteFont.MeasureString(text);
            offset.Y = 0;
            base.DrawString(spriteFont, text, position - offset / 2.0f, color);

        }

        // Center font on the y value
        public void DrawYCenteredString(SpriteFont spriteFont, string text, Vector2 position, Color color)
        {

            // Null check
            if (text == null) { return; }

            // Offset
            Vector2 offset = spriteFont.MeasureString(text);
            offset.X = 0;
            base.DrawString(spriteFont, text, position - offset / 2.0f, color);

        }

        // Draws using the position as an ending position instead
        public void DrawRightJustifiedString(SpriteFont spriteFont, string text, Vector2 position, Color color)
        {

            // Null check
            if (text == null) { return; }

            // Use measurement
            Vector2 offset = spriteFont.MeasureString(text);
            offset.Y = 0;
            base.DrawString(spriteFont, text, position - offset, color);

        }

        // Draws an asset centered, using its automatic measurements
        public void DrawAssetCentered(Texture2D asset, Vector2 position, Color color)
        {

            // Base off of the measurements of the asset
            base.Draw(asset, position - new Vector2(asset.Width, asset.Height) / 2.0f, color);

        }

    }
}
