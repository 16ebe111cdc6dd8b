/*
 * Holds one level's grid size, star score thresholds and bubble layout grid.
 */
using Microsoft.Xna.Framework;

namespace BubblePop.GameModel
{
    public class LevelData
    {
        public int Width;
        public int Height;
        public int OneStar;
        public int TwoStar;
        public int ThreeStar;
        public int[,] BubbleGrid = new int[0, 0];
    }
}
