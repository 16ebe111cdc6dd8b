/*
 * File and JSON helpers plus Vector2 extensions. Reads go through TitleContainer, which opens
 * packaged content, while writes go through File.Create on the given path. JSON uses Newtonsoft
 * with default settings, adding a KeyValuePair converter when reading. The vector helpers cover
 * conversions, angles, a segment-versus-rectangle test built on a segment intersection test,
 * spherical interpolation between directions, and a facing angle.
 */
using System;
using System.IO;
using System.Linq;
using BubblePop.GameModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using Salad;
using Newtonsoft.Json;

namespace BubblePop.Utils
{
    public class Utils
    {
        public static string PlayerPackDataPath = "";
        public static string LevelsPath = "Content\\levels\\";

        public static void WriteFile(string path, string content)
        {
            // TitleContainer opens packaged content for reading only, so writes go to a file
            // stream.
            using (Stream stream = File.Create(path))
            {
                using (StreamWriter writer = new StreamWriter(stream))
                {
                    // File.Create replaces any existing file, so the stored text is exactly the
                    // given content.
                    writer.Write(content);
                    writer.Flush();
                }
            }
        }

        public static string ReadLocalData(string path)
        {
            using (Stream stream = TitleContainer.OpenStream(path))
            {
                string result;
                using (StreamReader reader = new StreamReader(stream))
                {
                    result = reader.ReadToEnd();
                }
                return result;
            }
        }

        public static string ReadTextFromFile(string path)
        {
            using (Stream stream = TitleContainer.OpenStream(path))
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public static void WriteTextToFile(string path, string content)
        {
            using (Stream stream = File.Create(path))
            {
                using (StreamWriter writer = new StreamWriter(stream))
                {
                    writer.Write(content);

                    writer.Flush();
                }
            }
        }

        /// <summary>
        /// Runs synchronously, opening and reading the whole file; it returns false on any
        /// exception, including a missing file or a read error.
        /// </summary>
        public static bool FileExistAsync(string path)
        {
            try
            {
                using (Stream stream = TitleContainer.OpenStream(path))
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        reader.ReadToEnd();
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }
        }


        public static string JsonSerializer<T>(T t)
        {
            return JsonConvert.SerializeObject(t);
        }

        public static T JsonDeserializer<T>(string content) 
        {
            // The converter reads KeyValuePair values from JSON objects that have Key and Value
            // properties.
            return JsonConvert.DeserializeObject<T>(content, new Newtonsoft.Json.JsonConverter[]
				{
					new Newtonsoft.Json.Converters.KeyValuePairConverter()
				});
        }
    }
    public static class VectorExtensions
    {
        /// <summary>
        /// A quarter turn from the X axis toward Y: (1,0) becomes (0,1).
        /// </summary>
        public static Vector2 Perpendicular(this Vector2 vector)
        {
            return new Vector2(-vector.Y, vector.X);
        }

        public static Vector2 ToVector2(this Vector3 vector)
        {
            return new Vector2(vector.X, vector.Y);
        }

        public static Vector3 ToVector3(this Vector2 vector)
        {
            return new Vector3(vector.X, vector.Y, 0);
        }

        public static Point ToPoint(this Vector2 vector)
        {
            // Casting truncates toward zero, so (2.7, −1.5) becomes (2, −1).
            return new Point((int)vector.X, (int)vector.Y);
        }

        public static float ToAngle(this Vector2 vector)
        {
            // Radians in (−π, π], measured from the positive X axis.
            return (float)Math.Atan2(vector.Y, vector.X);
        }

        /// <summary>
        /// True when the segment crosses any of the four edges or lies wholly inside; the final
        /// check catches segments that touch no edge.
        /// </summary>
        public static bool LineCrossRectangle(Point p1, Point p2, Rectangle r)
        {
            return LineIntersectsLine(p1, p2, new Point(r.X, r.Y), new Point(r.X + r.Width, r.Y)) ||
                   LineIntersectsLine(p1, p2, new Point(r.X + r.Width, r.Y),
                                      new Point(r.X + r.Width, r.Y + r.Height)) ||
                   LineIntersectsLine(p1, p2, new Point(r.X + r.Width, r.Y + r.Height),
                                      new Point(r.X, r.Y + r.Height)) ||
                   LineIntersectsLine(p1, p2, new Point(r.X, r.Y + r.Height), new Point(r.X, r.Y)) ||
                   (r.Contains(p1) && r.Contains(p2));
        }

        private static bool LineIntersectsLine(Point l1p1, Point l1p2, Point l2p1, Point l2p2)
        {
            // q and d come from cross products of the two directions; r and s are the positions
            // along the first and second segments where the lines meet.
            float q = (l1p1.Y - l2p1.Y) * (l2p2.X - l2p1.X) - (l1p1.X - l2p1.X) * (l2p2.Y - l2p1.Y);
            float d = (l1p2.X - l1p1.X) * (l2p2.Y - l2p1.Y) - (l1p2.Y - l1p1.Y) * (l2p2.X - l2p1.X);

            // d is zero for parallel, collinear or zero-length segments, and those count as not
            // crossing.
            if (d == 0)
            {
                return false;
            }

            float r = q / d;

            q = (l1p1.Y - l2p1.Y) * (l1p2.X - l1p1.X) - (l1p1.X - l2p1.X) * (l1p2.Y - l1p1.Y);
            float s = q / d;

            // (0,0)-(2,2) against (0,2)-(2,0) gives d = −8 and r = s = 0.5, so they meet at the
            // midpoint; values of exactly 0 or 1 pass, so touching endpoints count as crossing.
            if (r < 0 || r > 1 || s < 0 || s > 1)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Turns from toward to along the arc between them; omega equals their angle only when both
        /// are unit length.
        /// </summary>
        public static Vector2 Slerp(Vector2 from, Vector2 to, float step)
        {
            if (step == 0)
                return from;
            if (from == to || step == 1)
                return to;

            // Rounding can put the dot product just outside [-1, 1], where Acos returns NaN, so it
            // is clamped.
            double omega = Math.Acos(MathHelper.Clamp(Vector2.Dot(from, to), -1f, 1f));

            if (omega == 0d) { return to; }

            double sinOmega = Math.Sin(omega);

            // Opposite directions have no single plane to turn in and sin(pi) is about zero, so
            // the turn goes through the perpendicular of from.
            if (sinOmega < 1e-6)
            {
                return (float)Math.Cos(step * omega) * from + (float)Math.Sin(step * omega) * from.Perpendicular();
            }

            // from (1,0), to (0,1), step 0.5: omega is π/2, both weights are sin(π/4), and the
            // result is about (0.707, 0.707).
            return (float)(Math.Sin((1 - step) * omega) / sinOmega) * from + (float)(Math.Sin(step * omega) / sinOmega) * to;
        }

        public static float LookTo(this Vector2 from, Vector2 target)
        {
            Vector2 delta = target - from;
            // Adding 90° makes 0 point toward negative Y: a target straight above at (0,−1) gives
            // 0, and a target to the right gives π/2.
            return (float)Math.Atan2(delta.Y, delta.X) + MathHelper.ToRadians(90);
        }
    }
}
