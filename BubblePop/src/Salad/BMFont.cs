/*
 * Reads a text-format bitmap-font descriptor line by line into a glyph table keyed by character
 * and a table of page textures keyed by page id, then lays out strings by walking their characters
 * with a pen. MeasureString and DrawString step the same way: a newline moves down one LineHeight
 * and back to x = 0, a character with no glyph is skipped, and any other character advances by its
 * xadvance.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Salad
{
    // Bitmap font from an AngelCode BMFont text descriptor (Content/<name>.fnt) and its page textures
    public class BMFont
    {

        // Line spacing and distance from the top of a line to the baseline
        public int LineHeight, Base;

        struct Glyph
        {
            public Rectangle Source;
            public Vector2 Offset;
            public int Advance, Page;
        }

        Dictionary<char, Glyph> glyphs = new Dictionary<char, Glyph>();
        Dictionary<int, Texture2D> pages = new Dictionary<int, Texture2D>();

        public BMFont(ContentManager content, string name)
        {
            // Page files are named relative to the descriptor's folder
            string folder = Path.GetDirectoryName(name);
            using (var reader = new StreamReader(TitleContainer.OpenStream(content.RootDirectory + "/" + name + ".fnt")))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var v = new Dictionary<string, string>();
                    // Gathers the line's key=value pairs; a quoted value may hold spaces and loses
                    // its quotes, so `page id=0 file="a b.png"` gives id "0" and file "a b.png".
                    foreach (Match m in Regex.Matches(line, "(\\w+)=(\"[^\"]*\"|\\S+)"))
                        v[m.Groups[1].Value] = m.Groups[2].Value.Trim('"');
                    // A missing key throws KeyNotFoundException and a non-integer value throws
                    // FormatException, so a bad descriptor line ends the constructor.
                    int I(string key) { return int.Parse(v[key]); }

                    // The tag is the first word; lines other than common, page and char are
                    // ignored.
                    string tag = line.Split(' ')[0];
                    if (tag == "common")
                    {
                        LineHeight = I("lineHeight");
                        Base = I("base");
                    }
                    else if (tag == "page")
                    {
                        // ContentManager loads by asset name without an extension, so the name is
                        // the page file's with its extension removed, under the descriptor's
                        // folder: name "fonts/menu" and file "menu_0.png" load "fonts/menu_0".
                        pages[I("id")] = content.Load<Texture2D>(Path.Combine(folder, Path.ChangeExtension(v["file"], null)).Replace('\\', '/'));
                    }
                    else if (tag == "char")
                    {
                        // If a character id appears twice, the later line wins.
                        glyphs[(char)I("id")] = new Glyph
                        {
                            Source = new Rectangle(I("x"), I("y"), I("width"), I("height")),
                            Offset = new Vector2(I("xoffset"), I("yoffset")),
                            Advance = I("xadvance"),
                            Page = I("page")
                        };
                    }
                }
            }
        }

        // Widest line by advances, times the number of lines
        public Vector2 MeasureString(string text)
        {
            float width = 0, x = 0;
            int lines = 1;
            foreach (char c in text)
            {
                Glyph g;
                if (c == '\n') { x = 0; lines++; }
                else if (glyphs.TryGetValue(c, out g)) { x += g.Advance; }
                // Taken after every character, so advances only: "ab\nc" with advances 10, 12 and
                // 9 gives width 22 and height 2 * LineHeight.
                width = MathHelper.Max(width, x);
            }
            return new Vector2(width, lines * LineHeight);
        }

        // Each glyph is drawn with the text's origin shifted by its place, so rotation and scale act on the whole string
        public void DrawString(SaladSpriteBatch batch, BMFont font, string text, Vector2 position, Color color, float rotation, Vector2 origin, Vector2 scale, SpriteEffects effects, float depth)
        {
            Vector2 pen = Vector2.Zero;
            foreach (char c in text)
            {
                Glyph g;
                if (c == '\n') { pen = new Vector2(0, pen.Y + LineHeight); }
                else if (glyphs.TryGetValue(c, out g))
                {
                    // SpriteBatch subtracts the origin from the draw point, so lowering it by pen
                    // and offset puts the glyph at pen + offset from the text's origin, and all
                    // glyphs share one pivot.
                    batch.Draw(pages[g.Page], position, g.Source, color, rotation, origin - pen - g.Offset, scale, effects, depth);
                    pen.X += g.Advance;
                }
            }
        }

    }
}
