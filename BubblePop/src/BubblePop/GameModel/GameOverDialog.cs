/*
 * Shows the end-of-round dialog in either level mode or classic mode, and the two modes share one
 * set of counters and timers. Each time the dialog becomes visible, OnVisibleChanged resets all
 * animation state. In level mode it also records stars and the high score in the settings, then
 * saves them. Update advances the counting, shine, sound and classic-phase state, and Draw renders
 * from that state. In level mode Draw calls DrawLevelProgress, which sets the burst flags that
 * later frames use for star color and sway. The button index constants must match the array order
 * passed to InitializeDrawMode.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;


using Salad;

using BubblePop.GameModel.Particles;

namespace BubblePop.GameModel
{
    public class GameOverDialog : SaladGameComponent
    {
        /// <summary>
        /// Star centres in the dialog's layout. Stars are drawn inside the context shifted by
        /// TRANSLATE_Y, but particles are not, so particle positions subtract 50 in Y: FIRST_STAR
        /// becomes (240, 476).
        /// </summary>
        private static readonly Vector2 FIRST_STAR = new Vector2(240, 526);
        private static readonly Vector2 SECOND_STAR = new Vector2(480, 460);
        private static readonly Vector2 THIRD_STAR = new Vector2(720, 526);
        
        /// <summary>
        /// Indices into the button array built in Initialize; changing the array order requires
        /// changing these.
        /// </summary>
        private const int MAIN_MENU = 0;
        private const int REPLAY_BUTTON = 1;
        private const int NEXT_LEVEL = 2;
        private const int NAME_BUTTON = 3;
        private const int CLASSIC_REPLAY_BUTTON = 4;

        /// <summary>
        /// Number of high-score rows drawn; it also splits SCORE_ENTRY_TIME into per-row fade slots
        /// of 2000 / 5 = 400 ms.
        /// </summary>
        private const int NUM_DISP_SCORES = 5;

        /// <summary>
        /// Applied to all dialog content between SaveContext and RestoreContext; buttons and the
        /// shine are drawn after the restore and are not shifted.
        /// </summary>
        private const int TRANSLATE_Y = -50;

        // Shining thing
        private const int SHINE_FRAMES = 16;
        /// <summary>
        /// ShineFrame cycles 0..23 but only frames 0..15 are drawn, so frames 16..23 act as a pause
        /// of about 8 shine ticks between sweeps.
        /// </summary>
        private const int TOTAL_SHINE_FRAMES = 24;
        /// <summary>
        /// The shine sheet is a 4 by 4 grid of frames, which gives the 16 drawn frames.
        /// </summary>
        private const int SHINE_DIM = 4;

        // Levels
        private int progressScore;
        /// <summary>
        /// Running count of Model.Score, filled during step 0.
        /// </summary>
        private int firstScoreProgress;
        /// <summary>
        /// Running count of Model.BonusScore, filled during step 1.
        /// </summary>
        private int secondScoreProgress;
        /// <summary>
        /// Counting phase from 0 to 3; phase 2 adds nothing, and at 3 progressScore stops changing.
        /// </summary>
        private int currentStep;
        private TimeSpan currentTime;
        private TimeSpan bonusDelayTime;
        /// <summary>
        /// Each phase counts up over 1.5 s, then waits a further BONUS_DELAY before the next phase
        /// begins.
        /// </summary>
        private readonly TimeSpan STEP_TIME = TimeSpan.FromMilliseconds(1500);
        public readonly TimeSpan BONUS_DELAY = TimeSpan.FromMilliseconds(1000);
        /// <summary>
        /// Fraction 0..1 of STEP_TIME elapsed in the current phase.
        /// </summary>
        private float currentProgress;

        // Classic
        public const float SCORE_EMA = 0.1f;

        /// <summary>
        /// Classic-mode phase, advanced ShowScore, ShowBumpersAndMissions, ShowHighScores, Done by
        /// Update.
        /// </summary>
        public AnimState CurrentAnimState;
        /// <summary>
        /// Full 960x1600 layout that carries the buttons.
        /// </summary>
        private DrawMode mainDraw = new DrawMode (960, 1600);

        /// <summary>
        /// 320x768 layout with no buttons; Draw only tiles a pattern in it.
        /// </summary>
        private DrawMode snapDraw = new DrawMode(320, 768);
        public float DisplayScore;
        public TimeSpan AnimTime;
        public static TimeSpan BUMPER_TIME = TimeSpan.FromMilliseconds(800);

        public static TimeSpan SCORE_ENTRY_TIME = TimeSpan.FromMilliseconds(2000);

        public readonly TimeSpan SHINE_TIME = TimeSpan.FromMilliseconds(90);
        private readonly Vector2 SCORE_POS = new Vector2(480, 750);
        private readonly Vector2 CLASSIC_MODE_OFFSET = new Vector2(0, 250);
        /// <summary>
        /// One-shot latches for the particle burst of each star, set in DrawLevelProgress; once
        /// set, that star is drawn yellow and sways.
        /// </summary>
        private bool firstExplo = false;
        private bool secondExplo = false;
        private bool thirdExplo = false;
        /// <summary>
        /// One-shot latches so each star sound plays once per showing; set in Update.
        /// </summary>
        private bool firstSound = false;
        private bool secondSound = false;
        private bool thirdSound = false;
        
        /// <summary>
        /// Star thresholds copied from Model.CurrentLevel when the dialog is shown in level mode.
        /// </summary>
        private int OneStar;
        private int TwoStar;
        private int ThreeStar;

        public int ShineFrame;

        public TimeSpan ShineTime;

        private GameModelUI Model
        {
            get
            {
                // Looks the model up by key on each access rather than caching it.
                return (GameModelUI)game["gameModel"];
            }
        }

        public GameOverDialog(SaladGame game) : base(game)
        {
        }

        public override void Initialize()
        {
            base.Initialize();
            // Array order gives each button its index constant: home, replay, next level, rename,
            // classic replay.
            InitializeDrawMode(mainDraw, new GameButton[]
            {
                new GameButton(new Vector2(220, 1340), "gamemodel/homebutton"
                    , "gamemodel/homebuttonpress", null, null, null, false, "sounds/button", 1f, -1), 
                new GameButton(new Vector2(450, 1340), "backbutton"
                    , "pressedbackbutton", null, null, null, false, "sounds/button", 1f, -1),
                new GameButton(new Vector2(690, 1340), "gameoverdialog/nextlevel", "gameoverdialog/nextlevelpressed", null, null, null, false, "sounds/button", 1f, -1),
                new GameButton(new Vector2(480, 850), "gameoverdialog/renameplayer", null, null, null, null, false, "sounds/button", 1f, -1),
                new GameButton(new Vector2(650, 1372), "gameoverdialog/nextlevel", "gameoverdialog/nextlevelpressed", null, null, null, false, "sounds/button", 1f, -1),
            });

            InitializeDrawMode(snapDraw, null);
            
            RegisterDemandAssets(new string[] 
            {
                "gameoverdialog/dialog",
                "gameoverdialog/nextlevel",
                "gameoverdialog/nextlevelpressed",
                "gameoverdialog/scoreoverlay",
                "gameoverdialog/brownstar",
                "gameoverdialog/yellowstar",
                "gameoverdialog/starforeground",
                "gameoverdialog/starbackground",
                "gameoverdialog/nextlevelshine",
                "gameoverdialog/highscoreoverlay",
                "gameoverdialog/renameplayer"
            });
        }

        protected override void OnVisibleChanged(object sender, EventArgs args)
        {
            base.OnVisibleChanged(sender, args);
            // Resets only when the dialog becomes visible, so each showing starts the counting and
            // shine from zero.
            if (Visible)
            {
                ShineTime = TimeSpan.Zero;
                ShineFrame = 0;

                currentStep = progressScore = 0;
                currentTime = bonusDelayTime = TimeSpan.Zero;
                firstScoreProgress = secondScoreProgress = 0;

                firstExplo = secondExplo = thirdExplo = false;
                firstSound = secondSound = thirdSound = false;

                if (Model.IsLevelMode)
                {
                    // Stars and high score are written before SaveSettings so the results persist.
                    CalculateStars();
                    AppSettingsManager.SaveSettings();
                    // The home button sits at a different spot in each mode, so it is moved on
                    // every showing.
                    DrawMode.Buttons[MAIN_MENU].Center = new Vector2(220, 1340);
                    OneStar = Model.CurrentLevel.OneStar;
                    TwoStar = Model.CurrentLevel.TwoStar;
                    ThreeStar = Model.CurrentLevel.ThreeStar;
                }
                else
                {
                    // Classic mode starts by easing DisplayScore up from 0.
                    CurrentAnimState = AnimState.ShowScore;
                    DisplayScore = 0.0f;
                    AnimTime = TimeSpan.Zero;
                    DrawMode.Buttons[MAIN_MENU].Center = new Vector2(270, 1374);
                }

                // Clears effects left over from gameplay so only the star bursts appear.
                ParticleRenderer.Instance.ClearParticles();
            }
        }

        /// <summary>
        /// Writes progress under the key "{PackId}x{LevelId}", e.g. pack 2, level 7 gives "2x7".
        /// StarCounter is only ever raised: with a stored 2 and a score that meets only OneStar, it
        /// stays 2. HighScore is replaced only by a strictly greater Score + BonusScore.
        /// </summary>
        public void CalculateStars()
        {
            string levelString = String.Format("{0}x{1}", AppSettingsManager.AppSettings.PackId, AppSettingsManager.AppSettings.LevelId);

            int score = Model.Score + Model.BonusScore;
            if (score >= Model.CurrentLevel.OneStar && AppSettingsManager.AppSettings.PlayerInfo[levelString].StarCounter < 1)
            {
                AppSettingsManager.AppSettings.PlayerInfo[levelString].StarCounter = 1;
            }
            if (score >= Model.CurrentLevel.TwoStar && AppSettingsManager.AppSettings.PlayerInfo[levelString].StarCounter < 2)
            {
                AppSettingsManager.AppSettings.PlayerInfo[levelString].StarCounter = 2;
            }
            if (score >= Model.CurrentLevel.ThreeStar && AppSettingsManager.AppSettings.PlayerInfo[levelString].StarCounter < 3)
            {
                AppSettingsManager.AppSettings.PlayerInfo[levelString].StarCounter = 3;
            }
            if (score > AppSettingsManager.AppSettings.PlayerInfo[levelString].HighScore)
            {
                AppSettingsManager.AppSettings.PlayerInfo[levelString].HighScore = score;
            }
        }

        public override void ButtonSelected(int button)
        {
            switch (button)
            {
                // Replays the same level, since LevelId is unchanged.
                case REPLAY_BUTTON:
                    ChildPopOut();
                    Model.StartGame();
                    break;    
                // In classic mode the score is saved before the next round starts.
                case CLASSIC_REPLAY_BUTTON:
                    if (!Model.IsLevelMode)
                    {
                        Model.SaveScore();
                    }
                    ChildPopOut();
                    Model.StartGame();
                    break;
                // Leaving to the main menu ends the game, starts the transition, saves the classic
                // score, then closes the dialog.
                case MAIN_MENU:
                    Model.GameInProgress = false;
                    game.StartTransition("mainMenu");

                    if (!Model.IsLevelMode)
                    {
                        Model.SaveScore();
                    }

                    ChildPopOut();
                    break;
                // Advances within the pack while LevelId + 1 fits LEVELS_PER_PACK. After a pack's
                // last level it opens the pack screen if another pack exists; otherwise it flags
                // the main menu's congratulations. If PackId already exceeds LEVEL_PACKS, the
                // button does nothing.
                case NEXT_LEVEL:
                    if (AppSettingsManager.AppSettings.PackId <= GameModel.LEVEL_PACKS)
                    {
                        if (AppSettingsManager.AppSettings.LevelId + 1 <= GameModel.LEVELS_PER_PACK)
                        {
                            AppSettingsManager.AppSettings.LevelId++;
                            ChildPopOut();
                            Model.StartGame();
                        }
                        else
                        {
                            if (AppSettingsManager.AppSettings.PackId + 1 <= GameModel.LEVEL_PACKS)
                            {
                                game.SoundsEngine.PlaySong("sounds/menusong");
                                game.StartTransition("packScreen");
                                ChildPopOut();
                            }
                            else
                            {
                                (game["mainMenu"] as MainMenu).NeedToShowCongrats = true;
                                game.StartTransition("mainMenu");
                                ChildPopOut();
                            }
                        }
                    }
                    break;
                case NAME_BUTTON:
                    // Keyboard input is asynchronous; the callback runs after the user finishes,
                    // and a null result (cancel) leaves the name unchanged.
                    Guide.BeginShowKeyboardInput(PlayerIndex.One, "Rename player", "Enter your player name", AppSettingsManager.SaladSettings.PlayerName, (IAsyncResult x) =>
                    {
                        string s = Guide.EndShowKeyboardInput(x);

                        if (s == null)
                        {
                            return;
                        }

                        s = s.Trim();
                        // Removes commas, pipes and semicolons from the entered name.
                        s = s.Replace(",", "").Replace("|", "").Replace(";", "");

                        StringBuilder builder = new StringBuilder();
                        // Keeps only characters below 128, dropping any non-ASCII input.
                        for (int i = 0; i < s.Length; i++)
                        {
                            if (s[i] < 128)
                            {
                                builder.Append(s[i]);
                            }
                        }

                        s = builder.ToString();

                        // Caps the name at 12 characters. If filtering leaves an empty string, the
                        // old name is kept.
                        if (s.Length > 12)
                        {
                            s = s.Substring(0, 12);
                        }

                        if (s.Length > 0)
                        {
                            AppSettingsManager.SaladSettings.PlayerName = s;
                        }

                    }, null);
                    break;
            }
        }

        /// <summary>
        /// Level mode shows replay and next level; classic mode shows classic replay instead. In
        /// classic mode the rename button is clickable but invisible, because Draw paints its
        /// graphic itself; in level mode it is hidden.
        /// </summary>
        protected override GameButtonState GetButtonState(int button)
        {
            if (button == NEXT_LEVEL && !Model.IsLevelMode)
            {
                return GameButtonState.NonClickableInvisible;
            }
            else if (button == CLASSIC_REPLAY_BUTTON && Model.IsLevelMode)
            {
                return GameButtonState.NonClickableInvisible;
            }
            else if (button == REPLAY_BUTTON && !Model.IsLevelMode)
            {
                return GameButtonState.NonClickableInvisible;
            }
            else if(button == NAME_BUTTON)
            {
                if (!Model.IsLevelMode)
                {
                    return GameButtonState.ClickableInvisible;
                }
                else
                {
                    return GameButtonState.NonClickableInvisible;
                }
            }
            else
            {
                return base.GetButtonState(button);
            }
        }

        /// <summary>
        /// The back button behaves exactly like the home button.
        /// </summary>
        internal override void OnBackButton()
        {
            ButtonSelected(MAIN_MENU);
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
            ParticleRenderer.Instance.Update(gameTime);

            if (Model.IsLevelMode)
            {
                // Each star sound fires once, the first frame the counted score reaches that
                // threshold.
                if (progressScore >= OneStar && !firstSound)
                {
                    game.SoundsEngine.PlaySoundEffect("sounds/star");
                    firstSound = true;
                }

                if (progressScore >= TwoStar && !secondSound)
                {
                    game.SoundsEngine.PlaySoundEffect("sounds/star");
                    secondSound = true;
                }

                if (progressScore >= ThreeStar && !thirdSound)
                {
                    game.SoundsEngine.PlaySoundEffect("sounds/star");
                    thirdSound = true;
                }
            }

            // Advances the shine one frame each time more than 90 ms has built up, wrapping at 24.
            ShineTime += gameTime.ElapsedGameTime;

            if (ShineTime > SHINE_TIME)
            {
                ShineTime = TimeSpan.Zero;
                ShineFrame++;
                ShineFrame %= TOTAL_SHINE_FRAMES;
            }

            //process stars
            currentTime += gameTime.ElapsedGameTime;
            // E.g. 0.75 s into a phase gives 0.75 / 1.5 = 0.5, so step 0 shows half of
            // Model.Score.
            currentProgress = MathHelper.Clamp((float)(currentTime.TotalSeconds / STEP_TIME.TotalSeconds), 0, 1);
            // The counting runs in both modes; classic mode also draws these counters.
            switch (currentStep)
            {
                case 0:
                    {
                        firstScoreProgress = (int)(Model.Score * currentProgress);
                        break;
                    }
                case 1:
                    {
                        secondScoreProgress = (int)(Model.BonusScore * currentProgress);
                        break;
                    }
                case 2:
                    {
                        break;
                    }
            }

            // Once a phase has run its full STEP_TIME, bonusDelayTime builds up. After more than
            // BONUS_DELAY the next phase starts with both timers reset, so three phases take about
            // 3 × 2.5 s.
            if (currentStep < 3)
            {
                if (currentTime >= STEP_TIME)
                {
                    bonusDelayTime += gameTime.ElapsedGameTime;

                    if (bonusDelayTime > BONUS_DELAY)
                    {
                        currentStep++;
                        currentTime = bonusDelayTime = TimeSpan.Zero;
                    }
                }

                // Updated only while currentStep < 3, so the total freezes after the last phase.
                progressScore = firstScoreProgress + secondScoreProgress;
            }

            //process classic
            if (!Model.IsLevelMode && !IsTransitioning)
            {
                switch (CurrentAnimState)
                {
                    case AnimState.ShowScore:
                        // Score easing waits until the game-wide transition finishes.
                        if (game.IsTransitioning)
                        {
                            break;
                        }

                        // E.g. for Score 1000, DisplayScore goes 0, 100, 190, 271 and so on, then
                        // snaps to 1000 once within 5.
                        if (Math.Abs(DisplayScore - Model.Score) > 5.0f)
                        {
                            DisplayScore += SCORE_EMA * (Model.Score - DisplayScore);
                        }
                        else
                        {
                            DisplayScore = Model.Score;
                            CurrentAnimState = AnimState.ShowBumpersAndMissions;
                        }
                        break;
                    // Holds this phase for 800 ms before the high scores begin.
                    case AnimState.ShowBumpersAndMissions:
                        AnimTime += gameTime.ElapsedGameTime;
                        if (AnimTime > BUMPER_TIME)
                        {
                            AnimTime = TimeSpan.Zero;
                            CurrentAnimState = AnimState.ShowHighScores;
                        }
                        break;
                    // The high-score rows fade in during these 2000 ms, and the state then rests
                    // at Done.
                    case AnimState.ShowHighScores:
                        AnimTime += gameTime.ElapsedGameTime;
                        if (AnimTime > SCORE_ENTRY_TIME)
                        {
                            AnimTime = TimeSpan.Zero;
                            CurrentAnimState = AnimState.Done;
                        }
                        break;
                    case AnimState.Done:
                        break;
                }
            }
        }

        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            // Snapped view: the pattern is scaled to fill the width and centred vertically. E.g. a
            // 160x100 tile at width 320 scales by 2 to height 200 and is placed at y = (768 - 200)
            // / 2 = 284; the + 0.5 rounds the height.
            if (DrawMode == snapDraw)
            {
                GraphicsDevice.Clear(new Color(25, 54, 59));
                Texture2D SnapPattern = AssetHelper.GetTexture("snaptile");
                float Xscale = (float)DrawMode.BaseWidth / SnapPattern.Width;
                int scaledHeight = (int)(Xscale * SnapPattern.Height + 0.5);
                batch.Draw(SnapPattern,
                    new Rectangle(0, (DrawMode.BaseHeight - scaledHeight) / 2, DrawMode.BaseWidth, scaledHeight),
                    Color.White);
            }
            else
            {
                batch.DrawAssetCentered(AssetHelper.GetTexture("gameoverdialog/dialog"), new Vector2(480, 800), Color.White);

                batch.SaveContext();
                batch.TranslateContext(new Vector2(0f, TRANSLATE_Y));

                batch.DrawFittedString("Level Complete", new Vector2(480, 230), FontMode.Center, 500, GameModelUI.LIGHT_FONT_COLOR,AssetHelper.GetFont("fonts/derza56"));

                if (Model.IsLevelMode)
                {
                    batch.DrawAssetCentered(AssetHelper.GetTexture("gameoverdialog/scoreoverlay"), new Vector2(480, 980), Color.White);
                    batch.DrawFittedString(progressScore.ToString(), SCORE_POS + new Vector2(0, 180), FontMode.Center, 600, GameModelUI.LIGHT_FONT_COLOR, AssetHelper.GetFont("fonts/derza76"));
                   

                    if (currentStep >= 0)
                    {
                        batch.DrawFittedString(firstScoreProgress.ToString(), new Vector2(480, 1005), FontMode.LeftJustify, 300, GameModelUI.LIGHT_FONT_COLOR, AssetHelper.GetFont("fonts/derza56"));                       
                    }

                    // The bonus figure appears only once phase 1 has begun.
                    if (currentStep >= 1)
                    {
                        batch.DrawFittedString(secondScoreProgress.ToString(), new Vector2(480, 1140), FontMode.LeftJustify, 300, GameModelUI.LIGHT_FONT_COLOR, AssetHelper.GetFont("fonts/derza56"));
                    }

                    DrawLevelProgress(gameTime);
                }
                else
                {
                    batch.DrawAssetCentered(AssetHelper.GetTexture("gameoverdialog/scoreoverlay"), new Vector2(480, 550), Color.White);

                    batch.DrawAssetCentered(AssetHelper.GetTexture("gameoverdialog/highscoreoverlay"), new Vector2(480, 1150), Color.White);

                    batch.DrawFittedString("High Scores", new Vector2(480, 1022), FontMode.Center, 380, GameModelUI.LIGHT_FONT_COLOR, AssetHelper.GetFont("fonts/derza32"));

                    // In classic mode the total sits 250 px higher, at (480, 500).
                    batch.DrawCenteredString(AssetHelper.GetFont("fonts/derza76"), progressScore.ToString(), SCORE_POS - CLASSIC_MODE_OFFSET, GameModelUI.LIGHT_FONT_COLOR);

                    if (currentStep >= 0)
                    {
                        batch.DrawFittedString(firstScoreProgress.ToString(), new Vector2(480, 825) - CLASSIC_MODE_OFFSET, FontMode.LeftJustify, 300, 
                            GameModelUI.LIGHT_FONT_COLOR, AssetHelper.GetFont("fonts/derza56"));
                    }

                    if (currentStep >= 1)
                    {
                        batch.DrawFittedString(secondScoreProgress.ToString(), new Vector2(480, 960) - CLASSIC_MODE_OFFSET, FontMode.LeftJustify, 300, GameModelUI.LIGHT_FONT_COLOR, AssetHelper.GetFont("fonts/derza56"));
                    }

                    // The table appears only from ShowHighScores on, after the score easing and
                    // bumper pause.
                    if (CurrentAnimState == AnimState.ShowHighScores || CurrentAnimState == AnimState.Done)
                    {
                        List<ScoreRecord> records = new List<ScoreRecord>();
                        // Fetches up to five local records and draws the table only when the fetch
                        // returns true.
                        if (game.GetScoreManager(game.GameName).GetLocalScores(0, NUM_DISP_SCORES, records) == true)
                        {
                            // The player's entry may have been bumped off the chart!!!
                            int IndexOffset = 0;
                            bool PlayerScorePresent = false;

                            // Merges the current total into the stored list. At the first row
                            // where it strictly beats the record, the player's entry is drawn and
                            // IndexOffset is not advanced, pushing later records down one row.
                            // E.g. records 900, 700, 500, 300, 100 and a total of 600 give 900,
                            // 700, 600 (player), 500, 300. A tie does not insert.
                            for (int i = 0; i < NUM_DISP_SCORES; i++)
                            {
                                float alpha = 1.0f;
                                if ((CurrentAnimState == AnimState.ShowHighScores) &&
                                        (AnimTime.TotalMilliseconds < (i + 1) * SCORE_ENTRY_TIME.TotalMilliseconds / NUM_DISP_SCORES))
                                {
                                    // Row i fades in over its own 400 ms slot with a cubic curve:
                                    // row 1 at AnimTime 600 gives ((600 - 400) / 400)^3 = 0.125.
                                    alpha = (float)Math.Min(Math.Pow((AnimTime.TotalMilliseconds - (i * SCORE_ENTRY_TIME.TotalMilliseconds / NUM_DISP_SCORES)) / (SCORE_ENTRY_TIME.TotalMilliseconds / NUM_DISP_SCORES), 3), 1.0);
                                }

                                ScoreRecord record = records[IndexOffset];
                                String name = record.Name;
                                Int64 score = record.Score;
                                Microsoft.Xna.Framework.Color color = GameModelUI.LIGHT_FONT_COLOR;

                                int IntegerScore = (Model.Score + Model.BonusScore);

                                if (IntegerScore > record.Score && PlayerScorePresent == false)
                                {
                                    name = AppSettingsManager.SaladSettings.PlayerName;
                                    score = IntegerScore;
                                    color = Microsoft.Xna.Framework.Color.White;
                                    PlayerScorePresent = true;
                                }
                                else
                                {
                                    IndexOffset++;
                                }

                                // Rows are 54 px apart, starting at y 1080.
                                Vector2 pos = new Vector2(480, 1080) + i * new Vector2(0, 54);

                                batch.DrawString(AssetHelper.GetFont("fonts/derza32"), (i + 1).ToString(), pos + new Vector2(-280, -6), color * alpha);
                                batch.DrawFittedString(name, pos + new Vector2(-145, -6), FontMode.LeftJustify, 300, color * alpha, AssetHelper.GetFont("fonts/derza32"));
                                batch.DrawRightJustifiedString(AssetHelper.GetFont("fonts/derza32"), score.ToString(), pos + new Vector2(280, -6), color * alpha);                             
                            }
                        }

                        // The rename graphic is drawn 50 px below the invisible rename button's
                        // centre.
                        batch.DrawAssetCentered(AssetHelper.GetTexture("gameoverdialog/renameplayer"), this.DrawMode.Buttons[NAME_BUTTON].Center + new Vector2(0, 50), Color.White);
                        batch.DrawFittedString(AppSettingsManager.SaladSettings.PlayerName, new Vector2(480, 870), FontMode.Center, 580, GameModelUI.LIGHT_FONT_COLOR, AssetHelper.GetFont("fonts/derza56"), AssetHelper.GetFont("fonts/derza32"));
                    }


                }
                
                // Restores before the buttons and shine so they are not shifted by TRANSLATE_Y.
                batch.RestoreContext();

                DrawAllButtons();

                // Isn't actually drawn in snapshots. This is good.
                if (ShineFrame < SHINE_FRAMES)
                {
                    // Shines next level in level mode and classic replay in classic mode.
                    Texture2D shineAsset = AssetHelper.GetTexture("gameoverdialog/nextlevelshine");
                    Texture2D nextLevel = AssetHelper.GetTexture("gameoverdialog/nextlevel");
       
                    // Maps the frame index to a cell of the 4 by 4 sheet: frame 6 gives column 2,
                    // row 1.
                    int frameX = ShineFrame % SHINE_DIM;
                    int frameY = ShineFrame / SHINE_DIM;

                    int frameWidth = shineAsset.Width / SHINE_DIM;
                    int frameHeight = shineAsset.Height / SHINE_DIM;

                    int buttonToShine = -1;
                    if (Model.IsLevelMode)
                    {
                        buttonToShine = NEXT_LEVEL;
                    }
                    else
                    {
                        buttonToShine = CLASSIC_REPLAY_BUTTON;
                    }

                    if (buttonToShine != -1)
                    {
                        // Places the frame's top-left at the button centre minus half the
                        // nextlevel texture size, aligning it with that texture's extent.
                        batch.Draw(shineAsset, DrawMode.Buttons[buttonToShine].Center - new Vector2(nextLevel.Width, nextLevel.Height) / 2,
                                        new Rectangle(frameX * frameWidth, frameY * frameHeight, frameWidth, frameHeight),
                                        Color.White);
                    }
                }
            }

       
            // Particles use mainDraw's transform directly and are skipped while the game
            // transitions.
            if (!game.IsTransitioning)
            {
                ParticleRenderer.Instance.Draw(batch, mainDraw.Transform);
            }
        }

        /// <summary>
        /// Draws the three level-mode stars in this order: brown base, then the partial fill or a
        /// yellow star, then the starbackground layer. It also triggers each star's particle burst
        /// once, when progressScore reaches its threshold.
        /// </summary>
        public void DrawLevelProgress(GameTime gameTime)
        {
            // Setting the flag here also switches the star to yellow and enables its sway from
            // this call on.
            if (progressScore >= OneStar && !firstExplo)
            {
                ParticleRenderer.Instance.TriggerEffectInstance(FIRST_STAR - new Vector2(0, -TRANSLATE_Y), "stardust", 0);
                firstExplo = true;
            }

            if (progressScore >= TwoStar && !secondExplo)
            {
                ParticleRenderer.Instance.TriggerEffectInstance(SECOND_STAR - new Vector2(0, -TRANSLATE_Y), "stardust", 0);
                secondExplo = true;              
            }

            if (progressScore >= ThreeStar && !thirdExplo)
            {
                ParticleRenderer.Instance.TriggerEffectInstance(THIRD_STAR - new Vector2(0, -TRANSLATE_Y), "stardust", 0);
                thirdExplo = true;
            }

            // Sway angle is sin(total seconds) × 0.2, i.e. within ±0.2 rad; the clamp keeps it in
            // that range.
            double totalSeconds = gameTime.TotalGameTime.TotalSeconds;
            float value = (float)Math.Sin(totalSeconds);
            float starRotation = MathHelper.Clamp(value * 0.2f, -0.2f, 0.2f);

            Texture2D tex = AssetHelper.GetTexture("gameoverdialog/brownstar");
            Vector2 origin = new Vector2(tex.Width, tex.Height) / 2f;

            batch.Draw(tex, FIRST_STAR, null, Color.White, firstExplo ? starRotation : 0f, origin, 1f, SpriteEffects.None, 0f);
            batch.Draw(tex, SECOND_STAR, null, Color.White, secondExplo ? starRotation : 0f, origin, 1f, SpriteEffects.None, 0f);
            batch.Draw(tex, THIRD_STAR, null, Color.White, thirdExplo ? starRotation : 0f, origin, 1f, SpriteEffects.None, 0f);

            Rectangle bounds = AssetHelper.GetTexture("gameoverdialog/starforeground").Bounds;
            Vector2 origin2 = new Vector2(bounds.Width, bounds.Height) / 2f;

            // Each star fills over its own score band, clamped to 0..1. E.g. thresholds
            // 1000/2000/3000 with 1500 counted give 1, 0.5 and 0.
            float percentageFirstStar = MathHelper.Clamp((float)progressScore / OneStar, 0, 1);
            // Model turns the fraction into the source rectangle drawn for an unfilled star.
            Rectangle firstStarBounds = Model.CalculateStarProgress(bounds, percentageFirstStar);

            float percentageSecondStar = MathHelper.Clamp((float)(progressScore - OneStar) / (TwoStar - OneStar), 0, 1);
            Rectangle secondStarBounds = Model.CalculateStarProgress(bounds, percentageSecondStar);

            float percentageThirdStar = MathHelper.Clamp((float)(progressScore - TwoStar) / (ThreeStar - TwoStar), 0, 1);
            Rectangle thirdStarBounds = Model.CalculateStarProgress(bounds, percentageThirdStar);

            if (firstExplo)
            {            
                batch.Draw(AssetHelper.GetTexture("gameoverdialog/yellowstar"), FIRST_STAR, bounds, Color.White, firstExplo ? starRotation : 0f, origin2, 1f, SpriteEffects.None, 0f);
            }
            else
            {
                // An unfilled star is drawn from the partial rectangle with origin Y at the
                // rectangle's height, so its bottom edge sits on the star's bottom edge whatever
                // height it has.
                batch.Draw(AssetHelper.GetTexture("gameoverdialog/starforeground"), FIRST_STAR + new Vector2(-50, origin2.Y), firstStarBounds, Color.White, 0f, new Vector2(53, firstStarBounds.Height), 1f, SpriteEffects.None, 0f);
            }

            if (secondExplo)
            {       
                batch.Draw(AssetHelper.GetTexture("gameoverdialog/yellowstar"), SECOND_STAR, bounds, Color.White, firstExplo ? starRotation : 0f, origin2, 1f, SpriteEffects.None, 0f);
            }
            else
            {
                batch.Draw(AssetHelper.GetTexture("gameoverdialog/starforeground"), SECOND_STAR + new Vector2(-50, origin2.Y), secondStarBounds, Color.White, 0f, new Vector2(53, secondStarBounds.Height), 1f, SpriteEffects.None, 0f);
            }

            if (thirdExplo)
            {
                batch.Draw(AssetHelper.GetTexture("gameoverdialog/yellowstar"), THIRD_STAR, bounds, Color.White, firstExplo ? starRotation : 0f, origin2, 1f, SpriteEffects.None, 0f);
            }
            else
            {
                batch.Draw(AssetHelper.GetTexture("gameoverdialog/starforeground"), THIRD_STAR + new Vector2(-50, origin2.Y), thirdStarBounds, Color.White, 0f, new Vector2(53, thirdStarBounds.Height), 1f, SpriteEffects.None, 0f);
            }

            // Drawn after the fills, with the same centre and sway as the brown base.
            tex = AssetHelper.GetTexture("gameoverdialog/starbackground");
            origin = new Vector2(tex.Width, tex.Height) / 2f;

            batch.Draw(tex, FIRST_STAR, null, Color.White, firstExplo ? starRotation : 0f, origin, 1f, SpriteEffects.None, 0f);
            batch.Draw(tex, SECOND_STAR, null, Color.White, secondExplo ? starRotation : 0f, origin, 1f, SpriteEffects.None, 0f);
            batch.Draw(tex, THIRD_STAR, null, Color.White, thirdExplo ? starRotation : 0f, origin, 1f, SpriteEffects.None, 0f);
        }
    }
}
