using System;
using System.Text;
using BubblePop.GameModel;

namespace BubblePop.Utils
{
    public class RandomHelper
    {
        /// <summary>
        /// One shared generator, so calls in quick succession give different values.
        /// </summary>
        static Random randomSeed = new Random();
        public static string RandomString(int size, bool lowerCase)
        {
            var builder = new StringBuilder(size);
            int offset = lowerCase ? 'a' : 'A';
            for (int i = 0; i < size; i++)
            {
                // Scales a value in [0, 1) to 26 letters from the offset.
                builder.Append((char)((26 * randomSeed.NextDouble()) + offset));
            }
            return builder.ToString();
        }

        public static int RandomIntNumber(int Minimal, int Maximal)
        {
            // The maximum is exclusive, as with Random.Next.
            return randomSeed.Next(Minimal, Maximal);
        }

        public static bool RandomBool()
        {
            // Gives true slightly less than half the time, since 0.5 itself counts as false.
            return randomSeed.NextDouble()>0.5;
        }

        public static Microsoft.Xna.Framework.Color RandomColor()
        {
            // Next(256) gives 0 to 255 for each channel; alpha stays opaque.
            return new Microsoft.Xna.Framework.Color(randomSeed.Next(256), randomSeed.Next(256), randomSeed.Next(256));
        }

        private static Random GenerateNewRandomGenerator()
        {
            // Replaces the shared generator, with its seed taken from the clock.
            RandomHelper.randomSeed = new Random((int)DateTime.Now.Ticks);
            return RandomHelper.randomSeed;
        }
        public static byte GetRandomByte(byte min, byte max)
        {
            // The maximum is exclusive, so 255 can never come back.
            return (byte)randomSeed.Next(min, max);
        }

        public static double GetRandomDouble(double min, double max)
        {
            // Uniform in [min, max); if min > max it runs downward instead.
            return randomSeed.NextDouble() * (max - min) + min;
        }

        public static float GetRandomFloat(float min, float max)
        {
            return (float)randomSeed.NextDouble() * (max - min) + min;
        }

        public static Microsoft.Xna.Framework.Vector2 GetRandomVector2(float min, float max)
        {
            return new Microsoft.Xna.Framework.Vector2(GetRandomFloat(min, max), GetRandomFloat(min, max));
        }

        public static Microsoft.Xna.Framework.Point GetRandomPoint(int min, int max)
        {
            // Both coordinates use the same range, with an exclusive upper bound.
            return new Microsoft.Xna.Framework.Point(RandomIntNumber(min, max), RandomIntNumber(min, max));
        }
    }
}
