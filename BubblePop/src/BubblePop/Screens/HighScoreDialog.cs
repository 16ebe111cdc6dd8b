/*
 * Shows a high-score dialog with two five-row tables: a page of global scores fetched through the
 * game's HighScoreManager and the top local scores. Becoming visible resets the page to the top
 * and asks the manager for the first five global entries. Update then copies whatever the manager
 * holds for the current page into drawScores every frame, and Draw renders those rows. A find
 * button repeats the request with the player's id, a hidden rename area opens the keyboard to
 * change the stored player name, and back pops the dialog. A narrow snap layout shows only a
 * backdrop tile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Salad;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Input;

namespace BubblePop.Screens
{
    public class HighScoreDialog : SaladGameComponent
    {
        /// <summary>
        /// Looked up from the game on every access rather than cached, keyed by the game's name.
        /// </summary>
        public HighScoreManager ScoreManager { get { return game.GetScoreManager(game.GameName); } }

        private DrawMode mainDraw = new DrawMode(960, 1600);
        /// <summary>
        /// Narrow 320x768 layout. Draw shows only a backdrop tile in it, and it gets no buttons.
        /// </summary>
        private DrawMode snapDraw = new DrawMode(320, 768);

        /// <summary>
        /// Indices into the button array passed to InitializeDrawMode for mainDraw; the order of
        /// that array must match these values.
        /// </summary>
        private const int FIND_ME_BUTTON = 0;
        private const int RENAME_BUTTON = 1;
        private const int BACK_BUTTON = 2;

        /// <summary>
        /// Rows per table. This is also the count requested from the score manager and the cap on
        /// rows drawn.
        /// </summary>
        private const int NUM_DISP_SCORES = 5;
        private List<ScoreRecord> drawScores = new List<ScoreRecord>();
        /// <summary>
        /// Start of the global page being shown. It is reset to 0 whenever the dialog becomes
        /// visible, and replaced by the manager's global index whenever the two differ.
        /// </summary>
        private int topIndex;
        /// <summary>
        /// Message returned by the last GetGlobalScores call; while it is non-null the global table
        /// is left empty.
        /// </summary>
        private string scoreError;

        public HighScoreDialog(SaladGame game)
            : base(game)
        {
            this.game = game;
        }

        public override void Initialize()
        {
            base.Initialize();

            // The rename button at (480, 770) has no pressed texture and is drawn 1.5 times
            // larger. The find and back buttons sit along the bottom at y 1364 and 1360.
            InitializeDrawMode(mainDraw, new GameButton[] {
                new GameButton(new Vector2(250, 1364), 
                    "highscores/findbutton", 
                    "highscores/findbuttonpressed",
                    null, null, null, false, "sounds/button", 1f, -1),
                new GameButton(new Vector2(480, 770), 
                    "gameoverdialog/renameplayer", 
                    null, null, null, null, false, "sounds/button", 1.5f, -1),
                new GameButton(new Vector2(710, 1360), 
                    "backbutton", 
                    "pressedbackbutton", 
                    null, null, null, false, "sounds/button", 1f, -1),
            });

            InitializeDrawMode(snapDraw, null
            );

            // Textures registered with the component for on-demand loading.
            RegisterDemandAssets(new string[] {
                "gameoverdialog/dialog",
                "highscores/findbutton", 
                "highscores/findbuttonpressed",
                "gameoverdialog/highscoreoverlay",
                "gameoverdialog/renameplayer"
            });
        }

        internal override void OnBackButton()
        {
            // The hardware back key takes the same path as tapping the back button, so both end in
            // ChildPopOut.
            ButtonSelected(BACK_BUTTON);
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            // Copies the manager's current entries for topIndex into drawScores on every frame.
            UpdateDrawScores();

            // If the manager now reports a different page start, for example after a find request,
            // adopt it and refresh again so this frame already draws the new page.
            if (ScoreManager.GetGlobalIndex() != topIndex)
            {
                topIndex = ScoreManager.GetGlobalIndex(); 
                UpdateDrawScores();
            }
        }

        protected override void OnVisibleChanged(object sender, EventArgs args)
        {
            base.OnVisibleChanged(sender, args);

            if (Visible)
            {
                // Opening the dialog always starts at the top of the global table. The request is
                // skipped when the game returns no manager for this name.
                topIndex = 0;
                drawScores.Clear();
                if (ScoreManager != null) 
                {
                    ScoreManager.RequestGlobalScore(0, NUM_DISP_SCORES,
                        false, null);
                }
            }
        }

        public override void OnResize()
        {
            base.OnResize();
        }

        protected override GameButtonState GetButtonState(int button)
        {
            // Rename stays clickable, but its own button drawing is suppressed. Draw paints the
            // rename texture itself at the button's centre, with the player name over it.
            if(button == RENAME_BUTTON)
                return GameButtonState.ClickableInvisible;

            return base.GetButtonState(button);
        }

        public override void ButtonSelected(int button)
        {
            if (button == FIND_ME_BUTTON)
            {
                // Same five-row request as on open, but passing the player's id instead of null.
                // The old rows are cleared first.
                drawScores.Clear();
                ScoreManager.RequestGlobalScore(0, NUM_DISP_SCORES,
                    false, AppSettingsManager.SaladSettings.PlayerId);
            }
            else if (button == BACK_BUTTON)
            {
                ChildPopOut();
            }
            else if (button == RENAME_BUTTON)
            {
                // Opens the platform keyboard prefilled with the current name. The callback keeps
                // the old name if input was cancelled (null) or the cleaned name ends up empty.
                Guide.BeginShowKeyboardInput(PlayerIndex.One, "Rename player", "Enter your player name", AppSettingsManager.SaladSettings.PlayerName, x => {
                        String name = Guide.EndShowKeyboardInput(x);
                        if (name != null)
                        {
                            // Commas, pipes and semicolons are stripped. Characters with code 128
                            // or above are then dropped, and the result is cut to 12 characters;
                            // for example " ab|cdé " becomes "abcd".
                            name = name.Trim()
                                .Replace(",", "")
                                .Replace("|", "")
                                .Replace(";", "");
                            StringBuilder newName = new StringBuilder();
                            for (int i = 0; i < name.Length; i++)
                            {
                                if (name[i] < 128)
                                {
                                    newName.Append(name[i]);
                                }
                            }
                            name = newName.ToString();
                            if (name.Length > 12)
                                name = name.Substring(0, 12);
                            if (name.Length > 0)
                                AppSettingsManager.SaladSettings.PlayerName = name;
                        }
                    }, null);

            }
        }

        private void UpdateDrawScores()
        {
            int index;

            // A topIndex of -1 is replaced by the index the manager reports through
            // GlobalCorrectIndex, once that call succeeds. Until then the page is fetched with -1
            // as it stands.
            if (topIndex == -1 && ScoreManager.GlobalCorrectIndex(out index))
            {
                topIndex = index;
            }

            // Fills drawScores for the page and keeps the returned message; Draw treats null as
            // success.
            scoreError = ScoreManager.GetGlobalScores(topIndex, NUM_DISP_SCORES, drawScores);
        }

        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            // In snap layout the backdrop tile is scaled to the full layout width and centred
            // vertically, then nothing else is drawn. For example, a 640x1000 tile at width 320
            // scales by 0.5 to 500 high and starts at y (768 - 500) / 2 = 134.
            if (DrawMode == snapDraw)
            {
                GraphicsDevice.Clear(new Color(25, 54, 59));
                Texture2D snapTile = AssetHelper.GetTexture("snaptile");
                float scale = (float)DrawMode.BaseWidth / snapTile.Width;
                int snaphigh = (int)((scale * snapTile.Height) + .5f);
                batch.Draw(snapTile, new Rectangle(0, (DrawMode.BaseHeight - snaphigh) / 2, DrawMode.BaseWidth, snaphigh), Color.White);
                return;
            }

            batch.DrawAssetCentered(AssetHelper.GetTexture("gameoverdialog/dialog"), new Vector2(480, 800), Color.White);

            batch.DrawFittedString("High Scores", new Vector2(480, 185), FontMode.Center, 500, GameModel.GameModelUI.LIGHT_FONT_COLOR, AssetHelper.GetFont("fonts/derza56"));

            // Two overlay panels back the global (upper) and local (lower) tables.
            batch.DrawAssetCentered(AssetHelper.GetTexture("gameoverdialog/highscoreoverlay"), new Vector2(480, 460), Color.White);

            batch.DrawAssetCentered(AssetHelper.GetTexture("gameoverdialog/highscoreoverlay"), new Vector2(480, 1040), Color.White);

            batch.DrawFittedString("Global Scores", new Vector2(480, 335), FontMode.Center, 380, GameModel.GameModelUI.LIGHT_FONT_COLOR, AssetHelper.GetFont("fonts/derza32"));

            batch.DrawFittedString("Local Scores", new Vector2(480, 914), FontMode.Center, 380, GameModel.GameModelUI.LIGHT_FONT_COLOR, AssetHelper.GetFont("fonts/derza32"));

            // Global rows are drawn only after a fetch that succeeded with at least one record.
            if (drawScores != null && scoreError == null && drawScores.Count > 0)
            {
                for (int i = 0; i < Math.Min(NUM_DISP_SCORES, drawScores.Count); i++)
                {
                    ScoreRecord rec = drawScores[i];

                    String name = rec.Name;
                    int score = rec.Score;
                    // Global rows show the rank stored in the record, unlike the local table,
                    // which numbers rows by position.
                    int rank = rec.Rank;

                    Vector2 offset = new Vector2(0, 54);

                    Color color = Color.White;
                    if (rec.PlayerId.Equals(AppSettingsManager.SaladSettings.PlayerId))
                    {
                        color = Color.White;
                    }

                    // Row anchors are 54 pixels apart from y 393, so the fifth row is at y 609.
                    // Rank, name and score columns sit at x 200, 335 and right-aligned to 760.
                    Vector2 start = new Vector2(480, 393) + i * offset;

                    batch.DrawString(AssetHelper.GetFont("fonts/derza32"), rank.ToString(),
                        start + new Vector2(-280, -6), color);

                    batch.DrawFittedString(name, start + new Vector2(-145, -6), FontMode.LeftJustify, 300, color, AssetHelper.GetFont("fonts/derza32"));

                    batch.DrawRightJustifiedString(AssetHelper.GetFont("fonts/derza32"), score.ToString(),
                        start + new Vector2(280, -6), color);
                }
            }

            // Local scores are read into a fresh list on every draw. The table is skipped when
            // GetLocalScores returns false.
            List<ScoreRecord> localScores = new List<ScoreRecord>();

            if (game.GetScoreManager(game.GameName).GetLocalScores(0, NUM_DISP_SCORES, localScores))
            {
                for (int i = 0; i < Math.Min(NUM_DISP_SCORES, localScores.Count); i++)
                {

                    ScoreRecord rec = localScores[i];

                    String name = rec.Name;
                    int score = rec.Score;

                    // Local rank is just the row position, 1 to 5.
                    int rank = i + 1;


                    // Same column layout as the global table, starting at y 970, so the fifth row
                    // is at y 1186.
                    Vector2 start = new Vector2(480, 970) + i * new Vector2(0, 54);

                    Color color = Color.White;

                    batch.DrawString(AssetHelper.GetFont("fonts/derza32"), rank.ToString(),
                        start + new Vector2(-280, -6), color);

                    batch.DrawFittedString(name, start + new Vector2(-145, -6), FontMode.LeftJustify, 300, color, AssetHelper.GetFont("fonts/derza32"));

                    batch.DrawRightJustifiedString(AssetHelper.GetFont("fonts/derza32"), score.ToString(),
                        start + new Vector2(280, -6), color);
                }
            }

            // Drawn here because GetButtonState hides the rename button's own drawing; placed at
            // that button's centre in the active layout.
            batch.DrawAssetCentered(AssetHelper.GetTexture("gameoverdialog/renameplayer"), DrawMode.Buttons[RENAME_BUTTON].Center, Color.White);

            // The player name sits just above the rename texture's centre and is fitted to 380
            // pixels, with both the larger and the smaller font passed.
            batch.DrawFittedString(AppSettingsManager.SaladSettings.PlayerName, new Vector2(480 + 0, 742),
                FontMode.Center, 380, GameModel.GameModelUI.LIGHT_FONT_COLOR, AssetHelper.GetFont("fonts/derza56"),
                AssetHelper.GetFont("fonts/derza32"));

            // Buttons are drawn last, above the panels and tables.
            DrawAllButtons();
        }
    }

}
