/*
 * Static helpers that draw random strings, numbers, colours, vectors and points from one shared
 * generator created when the class loads.
 */
using System;
using System.Text;
using BubblePop.GameModel;

namespace BubblePop.Utils
{
    public class RandomHelper
    {
        /// <summary>
        /// System.Random is not thread-safe, so using it from several threads at once can corrupt
        /// its state.
        /// </summary>
        static Random random = new Random();
        public static string RandomString(int size, bool lowerCase)
        {
            var builder = new StringBuilder(size);
            int offset = lowerCase ? 'a' : 'A';
            for (int i = 0; i < size; i++)
            {
                // NextDouble is below 1, so 26·x + offset truncates to offset through offset + 25:
                // only letters a–z or A–Z.
                builder.Append((char)((26 * random.NextDouble()) + offset));
            }
            return builder.ToString();
        }

        public static int RandomIntNumber(int Minimal, int Maximal)
        {
            // Maximal is exclusive, so (1, 6) yields 1 to 5, and Minimal above Maximal throws.
            return random.Next(Minimal, Maximal);
        }

        public static bool RandomBool()
        {
            // A draw of exactly 0.5 counts as false.
            return random.NextDouble()>0.5;
        }

        public static Microsoft.Xna.Framework.Color RandomColor()
        {
            return new Microsoft.Xna.Framework.Color(random.Next(256), random.Next(256), random.Next(256));
        }

        private static Random GenerateNewRandomGenerator()
        {
            // The cast keeps the low 32 bits of the tick count as the seed.
            RandomHelper.random = new Random((int)DateTime.Now.Ticks);
            return RandomHelper.random;
        }
        public static byte GetRandomByte(byte min, byte max)
        {
            // max is exclusive, so (0, 255) never yields 255.
            return (byte)random.Next(min, max);
        }

        public static double GetRandomDouble(double min, double max)
        {
            // The result lies in [min, max); with reversed bounds it falls in (max, min].
            return random.NextDouble() * (max - min) + min;
        }

        public static float GetRandomFloat(float min, float max)
        {
            return (float)random.NextDouble() * (max - min) + min;
        }

        public static Microsoft.Xna.Framework.Vector2 GetRandomVector2(float min, float max)
        {
            return new Microsoft.Xna.Framework.Vector2(GetRandomFloat(min, max), GetRandomFloat(min, max));
        }

        public static Microsoft.Xna.Framework.Point GetRandomPoint(int min, int max)
        {
            return new Microsoft.Xna.Framework.Point(RandomIntNumber(min, max), RandomIntNumber(min, max));
        }
    }
}
