/*
 * Adds a Vector2-to-Point conversion that truncates each component toward zero, so (2.7, -1.5)
 * becomes (2, -1).
 */
using BubblePop.GameModel.Particles;

using System.Xml.Serialization;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace BubblePop
{
    public static class Extensions
    {
        public static Point ToPoint(this Vector2 vector)
        {
            return new Point((int)vector.X, (int)vector.Y);
        }
    }
}
