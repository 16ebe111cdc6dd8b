using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Salad
{
    // Represents interactable button on the GUI
    public class GameButton
    {

        // Sounds for buttom
        public const string BUTTON_SOUND = "sounds/button";

        // Default group for button
        public const int DEFAULT_GROUP = -1;

        // Position
        public Vector2 Center;
        /// <summary>
        /// Keeps the starting centre even if Center moves later.
        /// </summary>
        public Vector2 OrigCenter;

        // String objects
        public string ButtonTex;
        public string Caption;
        public string ButtonFont;
        public string PressedButtonTex;

        // Caption color
        public Color CaptionColor;

        // Does it use fancy cool multline text for caption)
        public bool CaptionMultiline;

        // Group of button
        public int GroupID;

        // Sounds
        public string Sound;

        // Transform
        public float Scale;

        // Constructor
        public GameButton(Vector2 position, string buttonTex, string pressedButtonTex = null, string caption = null, string font = null, Color? captionColor = null, bool captionMultiline = false, string sound = BUTTON_SOUND, float scale = 1.0f, int groupID = DEFAULT_GROUP)
        {
            Center = position;
            OrigCenter = Center;
            ButtonTex = buttonTex;
            Caption = caption;
            ButtonFont = font;
            // A caption without a colour is drawn white.
            CaptionColor = captionColor ?? Color.White;
            CaptionMultiline = captionMultiline;
            GroupID = groupID;
            PressedButtonTex = pressedButtonTex;
            Scale = scale;
            Sound = sound;

        }

        // Select if a point lies on the button
        public virtual bool Contains(Vector2 point)
        {

            // Bounds on scaled bounds
            Texture2D tex = AssetHelper.GetTexture(ButtonTex);
            // The hit box is the texture's size times Scale, centred on Center, with edges
            // inclusive, e.g. a 100x50 texture at scale 2 centred at (200,100) covers 100..300 by
            // 50..150.
            float left = Center.X - Scale * tex.Width / 2.0f;
            float top = Center.Y - Scale * tex.Height / 2.0f;
            return point.X >= left && point.X <= left + Scale * tex.Width && point.Y >= top && point.Y <= top + Scale * tex.Height;

        }

    }

}
