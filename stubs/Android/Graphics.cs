// Stand-in for Xamarin.Android's Android.Graphics and Android.Graphics.Drawables: ARGB bitmaps,
// a small PNG decoder for the served ad images, and a canvas that copies pixels.
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;

namespace Android.Graphics
{
    public partial class Bitmap
    {
        public sealed class Config
        {
            public static readonly Config Argb8888 = new Config();
        }

        readonly int[] pixels;
        readonly Config config;

        Bitmap(int width, int height, Config config)
        {
            Width = width;
            Height = height;
            this.config = config;
            pixels = new int[width * height];
        }

        public int Width { get; }
        public int Height { get; }

        public static Bitmap CreateBitmap(int width, int height, Config config)
        {
            return new Bitmap(width, height, config);
        }

        public Config GetConfig()
        {
            return config;
        }

        public int GetPixel(int x, int y)
        {
            // Android throws for a coordinate outside the bitmap, but this stub only indexes the
            // flat array, so an x past the right edge reads the next row: x = Width, y = 0 gives
            // pixel (0, 1).
            return pixels[y * Width + x];
        }

        public void SetPixel(int x, int y, int color)
        {
            // Writing has the same missing bounds check as GetPixel.
            pixels[y * Width + x] = color;
        }

        public override string ToString()
        {
            return "bitmap " + Width + "x" + Height;
        }
    }

    public static class BitmapFactory
    {
        public static async Task<Bitmap> DecodeStreamAsync(Stream stream)
        {
            var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer);
            return DecodePng(buffer.ToArray());
        }

        /// <summary>
        /// Non-interlaced 8-bit grey, grey+alpha, RGB and RGBA PNGs; anything else gives null, as
        /// Android does for what it cannot decode.
        /// </summary>
        static Bitmap DecodePng(byte[] png)
        {
            if (png.Length < 8 || png[1] != 'P' || png[2] != 'N' || png[3] != 'G')
            {
                return null;
            }
            int width = 0, height = 0, channels = 0;
            var idat = new MemoryStream();
            for (int pos = 8; pos + 8 <= png.Length;)
            {
                int length = BigEndian(png, pos);
                string type = System.Text.Encoding.ASCII.GetString(png, pos + 4, 4);
                int data = pos + 8;
                if (type == "IHDR")
                {
                    width = BigEndian(png, data);
                    height = BigEndian(png, data + 4);
                    byte colorType = png[data + 9];
                    // Android also decodes palette, 16-bit and interlaced PNGs, as well as JPEG,
                    // GIF and WebP. This stub returns null for all of them.
                    channels = colorType == 0 ? 1 : colorType == 2 ? 3 : colorType == 4 ? 2 : colorType == 6 ? 4 : 0;
                    if (png[data + 8] != 8 || png[data + 12] != 0 || channels == 0)
                    {
                        return null;
                    }
                }
                else if (type == "IDAT")
                {
                    idat.Write(png, data, length);
                }
                else if (type == "IEND")
                {
                    break;
                }
                pos = data + length + 4;
            }
            if (channels == 0)
            {
                return null;
            }

            int stride = width * channels;
            byte[] raw = new byte[(stride + 1) * height];
            idat.Position = 0;
            using (var z = new ZLibStream(idat, CompressionMode.Decompress))
            {
                z.ReadExactly(raw);
            }

            // Undo each row's filter in place; a is the byte one pixel left, b the one above.
            for (int y = 0; y < height; y++)
            {
                int row = y * (stride + 1) + 1, up = row - stride - 1;
                byte filter = raw[row - 1];
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= channels ? raw[row + i - channels] : 0;
                    int b = y > 0 ? raw[up + i] : 0;
                    int c = i >= channels && y > 0 ? raw[up + i - channels] : 0;
                    int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                    int predictor = filter == 1 ? a : filter == 2 ? b : filter == 3 ? (a + b) / 2
                        : filter == 4 ? (pa <= pb && pa <= pc ? a : pb <= pc ? b : c) : 0;
                    raw[row + i] = (byte)(raw[row + i] + predictor);
                }
            }

            Bitmap bitmap = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = y * (stride + 1) + 1 + x * channels;
                    int r = raw[i], g = channels >= 3 ? raw[i + 1] : r, bl = channels >= 3 ? raw[i + 2] : r;
                    int alpha = channels == 4 ? raw[i + 3] : channels == 2 ? raw[i + 1] : 255;
                    bitmap.SetPixel(x, y, alpha << 24 | r << 16 | g << 8 | bl);
                }
            }
            return bitmap;
        }

        static int BigEndian(byte[] b, int i)
        {
            return b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3];
        }
    }

    public class Canvas
    {
        readonly Bitmap target;

        public Canvas(Bitmap bitmap)
        {
            target = bitmap;
        }

        /// <summary>
        /// Copies src's srcRect into dst, scaled to dst by nearest pixel and clipped to both bitmaps.
        /// </summary>
        public void DrawBitmap(Bitmap bitmap, Rect src, Rect dst, Paint paint)
        {
            // The paint and the target's existing pixels are ignored, so each source pixel, alpha
            // included, replaces the target's. Android draws source over destination and applies
            // the paint's alpha and filtering. A null src, which Android takes as the whole
            // bitmap, throws here.
            int dw = dst.Right - dst.Left, dh = dst.Bottom - dst.Top;
            for (int y = Math.Max(dst.Top, 0); y < Math.Min(dst.Bottom, target.Height); y++)
            {
                for (int x = Math.Max(dst.Left, 0); x < Math.Min(dst.Right, target.Width); x++)
                {
                    int sx = src.Left + (x - dst.Left) * (src.Right - src.Left) / dw;
                    int sy = src.Top + (y - dst.Top) * (src.Bottom - src.Top) / dh;
                    if (sx >= 0 && sy >= 0 && sx < bitmap.Width && sy < bitmap.Height)
                    {
                        target.SetPixel(x, y, bitmap.GetPixel(sx, sy));
                    }
                }
            }
        }
    }

    public class Rect
    {
        public int Left, Top, Right, Bottom;

        public Rect(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }
    }

    public class Paint
    {
    }

    public struct Color
    {
        readonly int argb;

        Color(int argb)
        {
            this.argb = argb;
        }

        public static Color White
        {
            get { return new Color(unchecked((int)0xFFFFFFFF)); }
        }

        public int ToArgb()
        {
            return argb;
        }
    }
}

namespace Android.Graphics.Drawables
{
    public abstract class Drawable
    {
    }

    public class BitmapDrawable : Drawable
    {
        public BitmapDrawable(Bitmap bitmap)
        {
            Bitmap = bitmap;
        }

        public Bitmap Bitmap { get; }

        public override string ToString()
        {
            return Bitmap.ToString();
        }
    }

    public class TransitionDrawable : Drawable
    {
        readonly Drawable[] layers;

        public TransitionDrawable(Drawable[] layers)
        {
            this.layers = layers;
        }

        public int NumberOfLayers
        {
            get { return layers.Length; }
        }

        /// <summary>
        /// The duration of the last StartTransition in milliseconds; null until one starts.
        /// </summary>
        public int? TransitionDuration { get; private set; }

        public Drawable GetDrawable(int index)
        {
            return layers[index];
        }

        public void StartTransition(int durationMillis)
        {
            // Only the duration is kept and nothing fades, unlike Android, which animates from the
            // first layer to the second over that time.
            TransitionDuration = durationMillis;
        }

        public override string ToString()
        {
            return "cross-fade from " + layers[0] + " to " + layers[layers.Length - 1];
        }
    }
}
