using System.Collections.Generic;

using Microsoft.Xna.Framework;

namespace Salad
{
    // A screen layout in base units, scaled and centred into the window by SaladGame.SetupDrawMode
    public class DrawMode
    {

        // Size of the layout in base units
        public int BaseWidth, BaseHeight;

        // Fields, not properties: SetupDrawMode writes them member-wise
        public Vector2 Scale = Vector2.One;
        public Vector2 Translate;

        // Slide offset applied after scale and translate while screens transition
        public Matrix TransitionTransform = Matrix.Identity;

        // Buttons of this layout, and the same buttons grouped by GroupID
        public GameButton[] Buttons = new GameButton[] { };
        public Dictionary<int, List<GameButton>> ButtonGroupMapping;

        public DrawMode(int baseWidth, int baseHeight)
        {
            BaseWidth = baseWidth;
            BaseHeight = baseHeight;
        }

        // Base units to screen pixels: the inverse of SaladGame.GetRawTouchState's mapping
        public Matrix Transform
        {
            get { return Matrix.CreateScale(Scale.X, Scale.Y, 1) * Matrix.CreateTranslation(Translate.X, Translate.Y, 0) * TransitionTransform; }
        }

    }
}
