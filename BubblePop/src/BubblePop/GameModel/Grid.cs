
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BubblePop.GameModel
{
    /// <summary>
    /// A fixed-size grid of square cells. It is anchored so that its bottom edge sits at
    /// BotomPosition.
    /// </summary>
    public class Grid
    {
        // The Top Left corner of the grid area
        public Vector2 Position;
        // The bottom corner
        public Vector2 BotomPosition = new Vector2(45, 903);
        // How many bubbles can fit in a row
        public int Width;
        // How many bubbles can fit in a column
        public int Height;
        // How big each cell is in pixels
        public float CellSize;

        /// <summary>
        /// Cached cell centres, indexed [x, y]. They must be rebuilt with Refresh after Position or
        /// CellSize changes.
        /// </summary>
        public Vector2[,] CellsPosition;

        public Grid(int width, int height, float cellSize)
        {
            CellsPosition = new Vector2[width, height];
            Width = width;
            Height = height;

            CellSize = cellSize;
            Refresh();
        }

        /// <summary>
        /// makes the bubble grid fit at the bottom of the screen. to be called if you change windows sizes
        /// </summary>
        public void Refresh()
        {
            // Top edge = bottom − CellSize × Height. With 40 px cells and 10 rows, Position.Y is
            // 903 − 400 = 503.
            Position = BotomPosition - new Vector2(0,CellSize * Height);
            for (int x = 0; x < Width; x++)
            {
                for (int y = 0; y < Height; y++)
                {
                    CellsPosition[x, y] = this.GetPositionAt(x, y);
                }
            }
        }

        public Vector2 GetPositionAt(int x, int y)
        {
            // Gives the cell centre, not its corner. Cell (0,0) with 40 px cells is at Position +
            // (20,20).
            return new Vector2(x * CellSize + CellSize / 2 + Position.X, y * CellSize + CellSize / 2 + Position.Y);
        }

        //Get the x y cordinates of a grid
        public Point GetCoordinatesAt(Vector2 position)
        {
            // Flooring happens by truncation, so points just above or left of the grid still give
            // 0. There is no bounds check.
            position -= Position;
            return new Point((int)(position.X / CellSize), (int)(position.Y / CellSize));
        }    
    }
}
