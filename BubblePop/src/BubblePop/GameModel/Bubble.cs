/*
 * A sprite for one bubble, holding its X, Y, type and bonus; it centres its origin on its texture
 * when built.
 */
using System;
using Microsoft.Xna.Framework;
using BubblePop.Utils;
using Salad;


namespace BubblePop.GameModel
{
    public class Bubble : Sprite
    {
        public int X, Y;
        public bool IsPlaced = false;
        public BubbleType Type;
        public BubbleBonus BonusType;

        public Bubble(String name, int x, int y, BubbleType type) :
            base(name)
        {
            X = x;
            Y = y;
            Type = type;
            // Integer division: a 45-pixel-wide texture gives an origin X of 22.
            Origin.X = AssetHelper.GetTexture(name).Width / 2;
            Origin.Y = AssetHelper.GetTexture(name).Height / 2;
            BonusType = BubbleBonus.Default;
        }
    }
}
