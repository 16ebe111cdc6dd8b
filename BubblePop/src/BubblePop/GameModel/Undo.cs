using System;
using System.Globalization;
using System.Linq;

namespace BubblePop.GameModel
{
    /// <summary>
    /// A snapshot of the board's colours and the score. Its text form is
    /// "width,height,score,colours" with one digit a cell, column by column; it never holds '~',
    /// which separates saved snapshots.
    /// </summary>
    public class Undo
    {
        public int Width;
        public int Height;
        public BubbleType[,] BubblesTypes;
        public int Score;

        public override string ToString()
        {
            var cells = new char[Width * Height];
            for (int i = 0; i < Width; i++)
                for (int j = 0; j < Height; j++)
                    cells[i * Height + j] = (char)('0' + (int)BubblesTypes[i, j]);
            return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", Width, Height, Score, new string(cells));
        }

        public static Undo FromString(string text)
        {
            string[] parts = text.Split(',');
            int[] numbers = parts.Take(3).Select(p => int.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            var undo = new Undo
            {
                Width = numbers[0],
                Height = numbers[1],
                Score = numbers[2],
                BubblesTypes = new BubbleType[numbers[0], numbers[1]]
            };
            for (int i = 0; i < undo.Width; i++)
                for (int j = 0; j < undo.Height; j++)
                    undo.BubblesTypes[i, j] = (BubbleType)(parts[3][i * undo.Height + j] - '0');
            return undo;
        }
    }
}
