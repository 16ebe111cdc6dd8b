/*
 * Shows the how-to-play text in a 1366x768 landscape layout with a single back button. The text is
 * not drawn by this component. Becoming visible hands the INSTRUCTIONS markup and the current draw
 * mode to MainActivity.Instance.ShowInstructions, and becoming hidden calls HideInstructions.
 * Back, from either the hardware key or the button, goes through OnBackButton and pops this
 * screen.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Salad;

namespace BubblePop.Screens
{
    public class InstructionsScreen : SaladGameComponent
    {
        /// <summary>
        /// Scales a 100-unit margin by the current layout's horizontal scale, for example 150 at a
        /// scale of 1.5.
        /// </summary>
        private double MARGIN
        {
            get
            {
                return 100 * DrawMode.Scale.X;
            }
        }

        private const int BACK_BUTTON = 0;

        private const int HEIGHT = 1300;

        /// <summary>
        /// HTML-style markup (h2, h3, p and b tags) with CRLF line breaks, passed as one string to
        /// ShowInstructions.
        /// </summary>
        private const string INSTRUCTIONS =
            "\r\n<h2>How to Play Bubble Pop Star</h2>\r\n\r\n" +
            "<h3>Gameplay</h3>\r\n<p>\r\n" +
            "    The object of the game is to pop the bubbles. Click or tap on any group of 2 or more bubbles to pop them and get points.\r\n" +
            "    You can press the red undo button to undo your last move. Hold down the red undo button to reset the level back to the beginning.                  \r\n" +
            "</p>\r\n\r\n" +
            "<h3>Scoring</h3>\r\n<p>\r\n" +
            "    You score points for popping bubbles, and for ending the game with as few bubbles on the board as possible.\r\n" +
            "    You get even more points if you pop larger groups of bubbles.\r\n" +
            "    Once you run out of moves, that level is over and you get a bonus based on how many bubbles are left unpoppable.\r\n" +
            "    The fewer bubbles left, the bigger the bonus.              \r\n" +
            "</p>\r\n\r\n" +
            "<h3>Levels Mode</h3>\r\n<p>\r\n" +
            "    If you click \"Play Levels\", you can play through a series of space themed bubble levels.\r\n" +
            "    On each level, you can get 1, 2, or 3 stars, depending on how well you solved it. \r\n" +
            "    It's possible to get all 3 stars on each level, can you do it?        \r\n" +
            "</p>\r\n\r\n" +
            "<h3>Classic Mode</h3>\r\n<p>\r\n" +
            "    You can also play \"Classic Mode\", where you simply have a large field of bubbles and you try to get the highest score you can.\r\n" +
            "    You can record your high score on the game over screen.     \r\n" +
            "</p>\r\n\r\n" +
            "<p>\r\nPlease email <b>support@popstudio.example</b> with any questions and feedback.\r\n</p>\r\n\r\n" +
            "<p>\r\n       Copyright © 2014 Pop Studio LLC\r\n</p>\r\n";

        private readonly DrawMode landscapeDraw = new DrawMode (1366, 768);

        public InstructionsScreen(SaladGame game)
            : base(game)
        {
            this.game = game;
        }

        public override void Initialize()
        {
            base.Initialize();

            // The only button: back, in the top-left corner at (45, 45) and drawn at half size.
            // Its index must stay equal to BACK_BUTTON.
            InitializeDrawMode(landscapeDraw, new GameButton[] { 
                    new GameButton(new Vector2(45, 45), "backbutton", null, null, null, null, false, "sounds/button", 0.5f, -1)});

            // Registers the title texture for on-demand loading.
            RegisterDemandAssets(new string[] {
                 "instructiontitle"
                });
        }

        internal override void OnBackButton()
        {
            RemoveTextControl();
            this.ChildPopOut();
        }

        protected override void OnVisibleChanged(object sender, EventArgs args)
        {
            base.OnVisibleChanged(sender, args);
            if (Visible)
            {
                // The text view follows the component's visibility. It receives whichever layout
                // is active at the moment the screen is shown.
                MainActivity.Instance.ShowInstructions(INSTRUCTIONS, DrawMode);
            }
            else
            {
                // Runs whenever the component stops being visible.
                MainActivity.Instance.HideInstructions();
            }
        }


        public void ShowTextControl()
        {
        }

        public void RemoveTextControl()
        {
        }

        public override void OnResize()
        {
            base.OnResize();

            if (DrawMode == landscapeDraw)
            {
                ShowTextControl();
            }
            else
            {
                RemoveTextControl();
            }
        }

        public override void ButtonSelected(int button)
        {
            if (button == BACK_BUTTON)
            {
                // Tapping back shares the hardware key's path, so both routes end in ChildPopOut.
                OnBackButton();
            }
        }

        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            // Only the back button is drawn here; the instructions text comes from the view shown
            // in OnVisibleChanged.
            DrawAllButtons();
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
        }

    }
}
