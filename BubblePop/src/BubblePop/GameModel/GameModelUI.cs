/*
 * Runs the in-game screen of a tap-to-pop bubble board. It turns touches into group removals,
 * bonus effects, score gains and undo snapshots, animates bubbles as they explode, fall and slide,
 * and decides when no move is left. Update handles input, board compaction, game-over timing,
 * power-up spawning and every sprite and particle update. Draw paints either the full 1600x960
 * layout (board, glows, star progress, tutorial overlay, effects and buttons) or only a background
 * tile in the narrow layout. The removal methods set checkBoard and fill bubblesToRemove and
 * animations, and Update compacts the board only after those animations end and every bubble
 * reports IsPlaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Newtonsoft.Json;
using BubblePop.GameModel.Particles;
using BubblePop.Utils;
using BubblePop.Utils.Actions;
using Salad;
using BubblePop.Screens;
using Wombat;
using WombatLib;

namespace BubblePop.GameModel
{
    public class GameModelUI : GameModel
    {
        /// <summary>
        /// Indexes that ButtonSelected, GetButtonState and the inherited buttonSelected array use
        /// for the two game buttons.
        /// </summary>
        private const int BACK_BUTTON = 0;
        private const int UNDO_BUTTON = 1;
        /// <summary>
        /// Grid-cell regions, one per tutorial step of level 1, tested by TutorialClick and redrawn
        /// above the overlay in Draw. Bounds are inclusive on both ends, so (6, 0, 4, 4) accepts
        /// columns 6 to 10 and rows 0 to 4. Update only gates taps on entries 0 and 1.
        /// </summary>
        public Rectangle[] FirstTutorialBubbles = new[]
                                                  {
                                                      new Rectangle(6, 0, 4, 4),
                                                      new Rectangle(2, 0, 4, 4),
                                                      new Rectangle(0, 4, 3, 4),
                                                      new Rectangle(0, 4, 3, 4),
                                                      new Rectangle(0, 4, 3, 4)
                                                  };

        /// <summary>
        /// Regions for tutorialStep 0 to 2 on level 2, with the same inclusive bounds, so (0, 9,
        /// 17, 5) covers columns 0 to 17 and rows 9 to 14.
        /// </summary>
        public Rectangle[] SecondTutorialBubbles = new[]
                                                   {
                                                       new Rectangle(12, 0, 2, 14),
                                                       new Rectangle(5, 0, 2, 14),
                                                       new Rectangle(0, 9, 17, 5)
                                                   };

        /// <summary>
        /// Display names indexed by PackId - 1 in Draw, so PackId 1 shows the first entry and
        /// PackId must lie from 1 to 5 in level mode.
        /// </summary>
        public string[] PACK_NAMES = new[] {"Asteroid Mine", "Star Station Beta", "Planet Z", "Comet KV42", "Nova System"};

        /// <summary>
        /// Eleven 134x134 frames taken along one strip of the explosion texture, spaced 135 pixels
        /// apart starting at x = 135, and played at 0.04 s per frame.
        /// </summary>
        private readonly Rectangle[] EXPLOSION_RECTANGLES =
            new Rectangle[]
            {
                new Rectangle(135, 0, 134, 134),
                new Rectangle(270, 0, 134, 134),
                new Rectangle(405, 0, 134, 134),
                new Rectangle(540, 0, 134, 134),
                new Rectangle(675, 0, 134, 134),
                new Rectangle(810, 0, 134, 134),
                new Rectangle(945, 0, 134, 134),
                new Rectangle(1080, 0, 134, 134),
                new Rectangle(1215, 0, 134, 134),
                new Rectangle(1350, 0, 134, 134),
                new Rectangle(1485, 0, 134, 134)
            };

        /// <summary>
        /// The last five frames of EXPLOSION_RECTANGLES. FastFalling plays these for bubbles more
        /// than three cells from the tap, so distant bursts finish sooner.
        /// </summary>
        private readonly Rectangle[] SHORT_RECTANGLES =
            new Rectangle[]
            {
                new Rectangle(945, 0, 134, 134),
                new Rectangle(1080, 0, 134, 134),
                new Rectangle(1215, 0, 134, 134),
                new Rectangle(1350, 0, 134, 134),
                new Rectangle(1485, 0, 134, 134)
            };

        /// <summary>
        /// Source regions in the "gamemodel/text" texture, keyed by the names SpawnInfoEffect
        /// receives. A key that is not listed here makes the dictionary lookup throw
        /// KeyNotFoundException.
        /// </summary>
        private Dictionary<string, Rectangle> TEXT_RECTANGLES = new Dictionary<string, Rectangle>
                                                                {
                                                                    {"awesome", new Rectangle(0, 101, 400, 100)},
                                                                    {"greatjob", new Rectangle(0, 202, 400, 100)},
                                                                    {"nice", new Rectangle(401, 101, 400, 100)},
                                                                    {"outofword", new Rectangle(0, 0, 912, 100)},
                                                                    {"stellar", new Rectangle(401, 202, 400, 100)}
                                                                };

        /// <summary>
        /// Glow tint for each bubble type, read as BUBBLES_COLOR[(int)Type - 1]. Type 1 therefore
        /// takes the first colour, and types must lie from 1 to 8.
        /// </summary>
        public readonly Color[] BUBBLES_COLOR =
            new Color[]
            {
                new Color(100, 184, 231),
                new Color(115, 230, 0),
                new Color(179, 0, 36),
                new Color(161, 0, 169),
                new Color(255, 255, 255),
                new Color(230, 211, 0),
                new Color(6, 216, 212),
                new Color(255, 63, 5)
            };

        /// <summary>
        /// POWER_UP_SPAWN is the interval between bonus rolls in ControlPowerUps. GAME_OVER_TIME is
        /// the pause before the game-over dialog or the next tutorial level. UNDO_TIME is how long
        /// the undo selection must last before the confirm dialog opens.
        /// </summary>
        private readonly TimeSpan POWER_UP_SPAWN = TimeSpan.FromSeconds(5),
                                  GAME_OVER_TIME = TimeSpan.FromSeconds(1.5),
                                  UNDO_TIME = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Positions in the 1600x960 base layout of MainDraw. The three star positions are the
        /// centres that DrawLevelProgress rotates and fills around.
        /// </summary>
        private static readonly Vector2 SCORE_POSITION = new Vector2(1310, 327);
        private static readonly Vector2 LEVEL_INFO_POSITION = new Vector2(1235, 212);
        private static readonly Vector2 FIRST_STAR = new Vector2(1250, 513);
        private static readonly Vector2 SECOND_STAR = new Vector2(1375, 513);
        private static readonly Vector2 THIRD_STAR = new Vector2(1500, 513);
        public static readonly Color DARK_FONT_COLOR = new Color(19, 32, 69),
                                     LIGHT_FONT_COLOR = new Color(200, 234, 236);

        /// <summary>
        /// Timers driven by elapsed game time. ResetVariables replaces the 120-second starting
        /// value of powerUpSpwanTimer with zero, so each game waits one full POWER_UP_SPAWN before
        /// its first bonus roll. tutorialFadeTimer grows in Draw and drives the overlay fade-in.
        /// </summary>
        private TimeSpan powerUpSpwanTimer = TimeSpan.FromSeconds(120),
                         gameOverTimer = TimeSpan.Zero,
                         undoTimer = TimeSpan.Zero,
                         tutorialFadeTimer = TimeSpan.Zero;

        /// <summary>
        /// Chance of throwing away a rolled bonus of each kind in ControlPowerUps. A random draw
        /// below the value turns the roll back to Default, so a larger value makes that bonus
        /// rarer.
        /// </summary>
        private float DeleteColorChance = 0.75f;
        private float DeletRadiusChance = 0.70f;
        private float DeleteRowChance = 0.65f;
        private float DeleteColumnChance = 0.65f;

        /// <summary>
        /// MainDraw is the full 1600x960 layout with the board, scoreboard, buttons and ad.
        /// snapDraw is a 320x768 layout in which Draw paints only a background tile and
        /// SetupAdvertising attaches no ad.
        /// </summary>
        public DrawMode MainDraw = new DrawMode(1600, 960);
        private DrawMode snapDraw = new DrawMode(320, 768);

        /// <summary>
        /// Bubbles already cleared from the grid but still fading. Update and Draw keep processing
        /// them, and the fades created in PrototypeFalling remove them from this list when they
        /// finish.
        /// </summary>
        private List<Bubble> bubblesToRemove = new List<Bubble>();
        private List<TextSprite> TextSprites = new List<TextSprite>();
        public GameOverDialog gameOverDialog;
        /// <summary>
        /// Explosion sprites. Each one removes itself when its frames finish, and the board waits
        /// for this list to empty before it accepts taps, compacts or ends the game.
        /// </summary>
        private IList<Sprite> animations;
        public List<Sprite> comboInfo = new List<Sprite>();
        /// <summary>
        /// CurrentComboInfo is the combo text currently rising; its own callback sets it back to
        /// null. The game-over dialog waits while it is set. CurrentComboInfoTrail is a particle
        /// trail that follows that text, or rises alone after a tutorial level ends.
        /// </summary>
        public Sprite CurrentComboInfo = null;
        public Trigger CurrentComboInfoTrail = null;
        /// <summary>
        /// True only after animations has been created and every explosion sprite has removed
        /// itself. Before the first ResetVariables the list is null, so taps, compaction and the
        /// game-over check all wait.
        /// </summary>
        private bool NoAnimationOnBoard
        {
            get
            {
                return animations != null && animations.Count == 0;
            }
        }

        #region // Advertising

        /// <summary>
        /// The single ad view attached to the Android root layout, or null. needToResetAd tells
        /// Update to rebuild the view after a resize.
        /// </summary>
        private WombatAdView wombatAdView = null;
        private bool needToResetAd = false;

        #endregion

        /// <summary>
        /// Undo is possible while at least one snapshot is on the stack. GetButtonState and
        /// LoadSettings both depend on this.
        /// </summary>
        internal bool CanUndo
        {
            get { return UndoStack.Count > 0; }
        }

        /// <summary>
        /// Stars unlock on EMAScore, the eased display score, rather than Score. A star therefore
        /// lights only when the counting number reaches its threshold, and it can go dark again if
        /// an undo drops the display score.
        /// </summary>
        public bool FirstStarCanPulsate { get { return EMAScore >= CurrentLevel.OneStar; } }
        public bool SecondStarCanPulsate { get { return EMAScore >= CurrentLevel.TwoStar; } }
        public bool ThirdStarCanPulsate { get { return EMAScore >= CurrentLevel.ThreeStar; } }

        /// <summary>
        /// PrototypeFalling and FastFalling set checkBoard, and Update clears it once the board has
        /// been compacted. TapCount counts every press, including those off the board or blocked by
        /// the tutorial. The three effect flags make each star's particle burst fire once per
        /// stage. tutorialStep counts accepted taps.
        /// </summary>
        public bool checkBoard = false;
        public int TapCount;
        private bool firstEffect;
        private bool secondEffect;
        private bool thirdEffect;
        private int tutorialStep;
        private ConfirmDialog confirmDialog;

        public GameModelUI(SaladGame game)
            : base(game)
        {
        }

        /// <summary>
        /// Builds both draw modes: the main layout gets two buttons with fixed positions, textures
        /// and the button sound, and the narrow layout gets none. Both dialogs are then created and
        /// registered as children of this screen.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            InitializeDrawMode(MainDraw, new GameButton(new Vector2(1475, 118), "gamemodel/homebutton", "gamemodel/homebuttonpress", null, null, null, false, "sounds/button", 1, -1),
                new GameButton(new Vector2(1278, 118), "backbutton", "pressedbackbutton", null, null, null, false, "sounds/button", 1, -1));
            InitializeDrawMode(snapDraw, null);

            gameOverDialog = new GameOverDialog(game);
            RegisterChild(gameOverDialog);
            confirmDialog = new ConfirmDialog(game);
            RegisterChild(confirmDialog);
        }

        internal override void OnBackButton()
        {
            ButtonSelected(BACK_BUTTON);
        }

        /// <summary>
        /// Disabling the screen detaches the ad view, because the view lives on the Android root
        /// layout and would otherwise stay over whatever screen comes next.
        /// </summary>
        protected override void OnEnabledChanged(object sender, EventArgs args)
        {
            base.OnEnabledChanged(sender, args);

            if (!Enabled)
            {
                RemoveAdvertising();
            }
        }

        /// <summary>
        /// A resize changes DrawMode.Transform and Scale, which GetAndroidAdLocation depends on.
        /// The flag makes the next Update rebuild the ad at its new device position.
        /// </summary>
        public override void OnResize()
        {
            base.OnResize();
            needToResetAd = true;
        }

        /// <summary>
        /// When the screen becomes visible, it rescales the bubbles to the grid size, refreshes
        /// their shapes and snaps every bubble into its cell before the game song starts. Particles
        /// are cleared on both show and hide so no effect carries across.
        /// </summary>
        protected override void OnVisibleChanged(object sender, EventArgs args)
        {
            if (Visible)
            {
                RefreshBubblesScale(BoardGrid.Width, BoardGrid.Height);
                RefreshBubblesShape();
                FastBoardRefresh();

                game.SoundsEngine.CheckForMusic();
                game.SoundsEngine.PlaySong("sounds/gamesong");
            }

            ParticleRenderer.Instance.ClearParticles();

            base.OnVisibleChanged(sender, args);
        }

        /// <summary>
        /// Back starts the transition to the main menu. Undo pops the latest snapshot and rebuilds
        /// the board from it. While older snapshots remain, MoveDown and MoveLeft compact the
        /// restored board. FastBoardRefresh then snaps every bubble into its cell and cancels any
        /// move or fade still running.
        /// </summary>
        public override void ButtonSelected(int button)
        {
            if (button == BACK_BUTTON)
            {
                game.StartTransition("mainMenu");
            }

            if (button == UNDO_BUTTON)
            {
                if (UndoStack.Any())
                {
                    Undo undoInfo = UndoStack.Pop();
                    BoardFromUndo(undoInfo);
                    if (UndoStack.Count > 0)
                    {
                        MoveDown();
                        MoveLeft();
                    }
                    FastBoardRefresh();
                }
            }
        }

        /// <summary>
        /// Undo is greyed out when the stack is empty, after game over and in tutorial mode. Every
        /// other button, and undo outside those cases, stays clickable.
        /// </summary>
        protected override GameButtonState GetButtonState(int button)
        {
            if (button == UNDO_BUTTON)
            {
                if (!CanUndo || GameOver ||AppSettingsManager.AppSettings.TutorialMode)
                {
                    return GameButtonState.NonClickableGrey;
                }
            }

            return GameButtonState.ClickableNormal;
        }

        /// <summary>
        /// Get the proper banner location in the current draw mode. 
        ///
        /// Image must scale exact and keep ratio without cutting the picture.
        /// </summary>
        protected Rectangle? GetAndroidAdLocation(int adWidth, int adHeight, Rectangle destinationRect)
        {
            // Converts the base-layout rectangle to device pixels through the draw mode's
            // transform and scale, rounding by adding 0.5, and then fits the ad's aspect ratio
            // inside it. Example at scale 1 with no offset: 383x335 for a 300x250 ad is narrower
            // than 335*1.2 = 402, so the height becomes 383*250/300 = 319 and the box moves down
            // (335-319)/2 = 8 pixels.
            Vector2 xnaPoint = Vector2.Transform(new Vector2(destinationRect.X, destinationRect.Y), DrawMode.Transform);
            Rectangle androidRect = new Rectangle((int)(xnaPoint.X + 0.5f), (int)(xnaPoint.Y + 0.5f),
                (int)(destinationRect.Width * DrawMode.Scale.X + 0.5f), (int)(destinationRect.Height * DrawMode.Scale.Y + 0.5f));

            // The float cast keeps the ratio test from being truncated by integer division. A box
            // wider than the ad ratio keeps its full height and is centred horizontally; otherwise
            // it keeps its full width and is centred vertically.
            if (androidRect.Width >= (float)androidRect.Height * adWidth/adHeight)
            {
                int resultWidth = androidRect.Height * adWidth / adHeight;
                return new Rectangle(androidRect.X + (androidRect.Width - resultWidth) / 2, androidRect.Y,
                    resultWidth, androidRect.Height);
            }
            else
            {
                int resultHeinght = androidRect.Width * adHeight / adWidth;
                return new Rectangle(androidRect.X, androidRect.Y + (androidRect.Height - resultHeinght) / 2,
                    androidRect.Width, resultHeinght);
            }
        }

        /// <summary>
        /// Any existing view is removed first, so at most one ad is ever attached, and nothing is
        /// attached in the narrow layout. The 300x250 view is placed inside the 383x335 panel at
        /// (1182, 575) of the base layout. It is aligned to the parent's top-left corner with
        /// margins equal to the computed x and y, which puts it at that absolute device position.
        /// </summary>
        public void SetupAdvertising()
        {
            RemoveAdvertising();

            if (DrawMode != MainDraw)
            {
                return;
            }

            wombatAdView = new WombatAdView(MainActivity.Instance);
            wombatAdView.WombatAdType = WombatAdType.Web300x250;
            wombatAdView.WombatAppKey = "YOUR_WOMBAT_APP_KEY";

            Rectangle? adPlacement = GetAndroidAdLocation(300, 250, new Rectangle(1182, 575, 383, 335));

            if (adPlacement != null)
            {
                Android.Widget.RelativeLayout.LayoutParams layoutParams = new Android.Widget.RelativeLayout.LayoutParams(adPlacement.Value.Width, adPlacement.Value.Height);
                layoutParams.AddRule(Android.Widget.LayoutRules.AlignParentTop);
                layoutParams.AddRule(Android.Widget.LayoutRules.AlignParentLeft);
                layoutParams.SetMargins(adPlacement.Value.X, adPlacement.Value.Y, 0, 0);
                MainActivity.Instance.RootLayout.AddView(wombatAdView, layoutParams);
            }
        }

        /// <summary>
        /// Does nothing when no view is attached, so Update, OnEnabledChanged and the dialog paths
        /// can call it without checking first.
        /// </summary>
        public void RemoveAdvertising()
        {
            if (wombatAdView != null)
            {
                MainActivity.Instance.RootLayout.RemoveView(wombatAdView);    
                wombatAdView = null;
            }
        }

        /// <summary>
        /// base.StartGame runs first and ResetVariables runs after it. LoadSettings depends on this
        /// order and restores its saved flags only after StartGame returns.
        /// </summary>
        internal override void StartGame()
        {
            base.StartGame();
            ResetVariables();
        }

        /// <summary>
        /// Clears per-game state only; the bubble grid itself is untouched. New animations and
        /// comboInfo lists are created here, which makes NoAnimationOnBoard true. Clearing the undo
        /// stack means a fresh game cannot be undone into the previous one.
        /// </summary>
        public void ResetVariables()
        {
            TapCount = 0;
            tutorialStep = 0;
            EMAScore = Score = 0;
            GameInProgress = true;
            TextSprites.Clear();
            bubblesToRemove.Clear();
            powerUpSpwanTimer = gameOverTimer = TimeSpan.Zero;
            GameOver = false;
            animations = new List<Sprite>();
            comboInfo = new List<Sprite>();
            UndoStack.Clear();
            tutorialFadeTimer = TimeSpan.Zero;
            CurrentComboInfo = null;
            CurrentComboInfoTrail = null;
            ParticleRenderer.Instance.ClearParticles();
        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            // While the game-over dialog is visible, the board takes no input and its sprites,
            // particles and timers stop. This early return also keeps the game-over block below
            // from fading the dialog in again on every frame.
            if (gameOverDialog.Visible)
            {
                return;
            }

            // The ad is rebuilt only when no child dialog is open, no screen transition is running
            // and tutorial mode is off. This happens either because no view exists or because a
            // resize flagged it.
            if (ActiveChild == null && !game.IsTransitioning
                && (wombatAdView == null || needToResetAd)
                && !AppSettingsManager.AppSettings.TutorialMode)
            {
                SetupAdvertising();
                needToResetAd = false;
            }

            // If buttonSelected[UNDO_BUTTON] stays set for more than UNDO_TIME, the selection is
            // cleared, the ad is hidden so it cannot cover the dialog, and the confirm dialog
            // fades in. As soon as the flag clears, the count restarts from zero.
            if (buttonSelected[UNDO_BUTTON])
            {
                undoTimer += gameTime.ElapsedGameTime;
                if (undoTimer > UNDO_TIME)
                {
                    buttonSelected[UNDO_BUTTON] = false;
                    RemoveAdvertising();
                    confirmDialog.ChildFadeIn();
                    undoTimer = TimeSpan.Zero;
                }
            }
            else
            {
                if (undoTimer > TimeSpan.Zero)
                {
                    undoTimer = TimeSpan.Zero;
                }
            }
            // Each new press is mapped to a grid cell. Presses outside columns 0 to Width-1 or
            // rows 0 to Height-1 only raise TapCount.
            TouchCollection touchState = GetTrueTouchState();
            foreach (var touch in touchState)
            {
                if (touch.State == TouchLocationState.Pressed)
                {
                    TapCount++;
                    Point point = BoardGrid.GetCoordinatesAt(touch.Position);
                    if (point.X < BoardGrid.Width && point.Y < BoardGrid.Height
                        && point.X >= 0 && point.Y >= 0)
                    {
                        // In tutorial mode, a press outside the current step's region returns from
                        // Update at once. That skips the rest of this frame, including compaction,
                        // the game-over check and all sprite updates. Level 1 gates steps 0 and 1;
                        // level 2 gates steps 0 to 2.
                        if (AppSettingsManager.AppSettings.TutorialMode &&
                            tutorialStep < 3)
                        {
                            if (CurrentLevelId == 1 && tutorialStep < 2)
                            {
                                if (!TutorialClick(point, FirstTutorialBubbles[tutorialStep]))
                                {
                                    return;
                                }
                            }
                            else if (CurrentLevelId == 2)
                            {
                                    if (!TutorialClick(point, SecondTutorialBubbles[tutorialStep]))
                                    {
                                        return;
                                    }
                            }
                        }
                        // A tap acts only when no explosion is running, the cell holds a bubble
                        // and every bubble has settled, so taps during falls or slides are
                        // ignored.
                        Bubble firstBubble = Bubbles[point.X, point.Y];
                        if (NoAnimationOnBoard &&
                            firstBubble != null &&
                            Bubbles.Cast<Bubble>().Where(s => s != null).All(s => s.IsPlaced))
                        {
                            // tutorialStep rises on every accepted tap, even outside the tutorial.
                            // On LevelId 2 the fourth accepted tap (step 4 > 3) turns tutorial
                            // mode off.
                            tutorialStep++;
                            if (AppSettingsManager.AppSettings.LevelId == 2)
                            {
                                if (tutorialStep > 3)
                                {
                                    AppSettingsManager.AppSettings.TutorialMode = false;

                                }
                            }


                            // The group is flood-filled from the tapped bubble by type. Bubbles
                            // still moving are then filtered out, so only settled ones are removed
                            // or scored.
                            List<Bubble> collector = new List<Bubble>();
                            GetBubleToDestroy(collector, firstBubble, firstBubble.Type);
                            collector = collector.Where(b=>b.IsPlaced).ToList();

                            // Each bonus bubble in the group pushes its own undo snapshot and then
                            // removes its colour, a radius-2 area, its column or its row through
                            // PrototypeFalling. Those bubbles get coordinates -1, so the
                            // FastFalling call below skips any of them that were also in the
                            // group.
                            if (!BubblePopGame.BUBBLE_POP_STAR)
                            {
                                if (collector.Any(IsBonus))
                                {
                                    List<Bubble> bonusBubbles = collector.Where(IsBonus).ToList();
                                    foreach (var t in bonusBubbles)
                                    {
                                        switch (t.BonusType)
                                        {
                                            case BubbleBonus.DeleteColor:
                                                {
                                                    Undo lastPlayerPosition = BoardToUndo(BoardGrid, Bubbles, Score);
                                                    UndoStack.Push(lastPlayerPosition);

                                                    List<Bubble> collectBubble = GetTypedBubbles(t.Type);
                                                    PrototypeFalling(collectBubble, t.BonusType);
                                                    break;
                                                }
                                            case BubbleBonus.DeleteRadius:
                                                {
                                                    Undo lastPlayerPosition = BoardToUndo(BoardGrid, Bubbles, Score);
                                                    UndoStack.Push(lastPlayerPosition);

                                                    List<Bubble> collectBubble = GetRadiusBubbles(t.X, t.Y, 2);
                                                    PrototypeFalling(collectBubble, t.BonusType);
                                                    break;
                                                }
                                            case BubbleBonus.DeleteColumn:
                                                {
                                                    Undo lastPlayerPosition = BoardToUndo(BoardGrid, Bubbles, Score);
                                                    UndoStack.Push(lastPlayerPosition);

                                                    List<Bubble> collectBubble = GetColumnBubbles(t.X);
                                                    PrototypeFalling(collectBubble, t.BonusType);
                                                    break;
                                                }
                                            case BubbleBonus.DeleteRow:
                                                {
                                                    Undo lastPlayerPosition = BoardToUndo(BoardGrid, Bubbles, Score);
                                                    UndoStack.Push(lastPlayerPosition);

                                                    List<Bubble> collectBubble = GetRowBubbles(t.Y);
                                                    PrototypeFalling(collectBubble, t.BonusType);
                                                    break;
                                                }
                                            case BubbleBonus.Default:
                                                break;
                                            default:
                                                throw new ArgumentOutOfRangeException();
                                        }
                                    }
                                }

                            }

                            // A group smaller than MINIMAL_BUBBLE_TO_DESTORY does nothing beyond
                            // any bonus it has already fired. Combo text appears on levels past 2
                            // or outside level mode, and only when the group exceeds the bound:
                            // MINIMAL_BUBBLE_TO_COMBO, or the pack's bound in level mode.
                            if (collector.Count >= MINIMAL_BUBBLE_TO_DESTORY)
                            {
                                if (CurrentLevelId > 2 || !IsLevelMode)
                                {
                                    int boundNumber = MINIMAL_BUBBLE_TO_COMBO;
                                    if (IsLevelMode)
                                    {
                                        boundNumber = GetComboPackBound();
                                    }

                                    // Past the bound, the amount by which the group exceeds it
                                    // picks the text and sound. With a bound of 10 (pack 5): 20
                                    // bubbles is under 25 and shows "greatjob", 30 is under 35 and
                                    // shows "awesome", 40 is under 45 and shows "stellar", and 45
                                    // or more shows "outofword".
                                    if (collector.Count > boundNumber)
                                    {
                                        if (collector.Count <= boundNumber)
                                        {
                                            SpawnInfoEffect("nice");
                                            game.SoundsEngine.PlaySoundEffect("sounds/powerup1");
                                        }
                                        else if (collector.Count < boundNumber + 15)
                                        {
                                            SpawnInfoEffect("greatjob");
                                            game.SoundsEngine.PlaySoundEffect("sounds/powerup2");
                                        }
                                        else if (collector.Count < boundNumber + 25)
                                        {
                                            SpawnInfoEffect("awesome");
                                            game.SoundsEngine.PlaySoundEffect("sounds/powerup2");
                                        }
                                        else if (collector.Count < boundNumber + 35)
                                        {
                                            game.SoundsEngine.PlaySoundEffect("sounds/powerup3");
                                            SpawnInfoEffect("stellar");
                                        }
                                        else
                                        {
                                            game.SoundsEngine.PlaySoundEffect("sounds/powerup3");
                                            SpawnInfoEffect("outofword");
                                        }
                                    }
                                }

                                // The snapshot is pushed before FastFalling clears the grid cells,
                                // so undo brings the group back as it was before this tap.
                                // Explosions are staggered by distance from the touch point.
                                Undo lastPlayerPosition = BoardToUndo(BoardGrid, Bubbles, Score);
                                UndoStack.Push(lastPlayerPosition);

                                FastFalling(collector, startFrom:touch.Position);

                                // The gain comes from the group size as collected, including
                                // bubbles a bonus may already have taken. It is added to Score at
                                // once; the displayed number catches up later through
                                // CalculateEmaScore.
                                int selectionScore = CountScores(collector.Count);

                                Score += selectionScore;

                                // A floating score number at the tapped cell. It stays hidden for
                                // 0.15 s, becomes visible, holds for 0.5 s, then fades over 1.3 s
                                // while growing to 1.3 scale over 0.5 s, and finally removes
                                // itself from TextSprites.
                                TextSprite text = new TextSprite("fonts/derza32")
                                {
                                    Text = selectionScore.ToString(),
                                    Position = BoardGrid.GetPositionAt(point.X, point.Y),
                                    FontMode = FontMode.Center,
                                    Visible = false
                                };
                                text.AddAction(new EffectCollection(new Delay(TimeSpan.FromSeconds(0.15f)),
                                    new ActionsVisible(true),
                                    new Delay(TimeSpan.FromSeconds(0.5f)),
                                    new EffectSpawn(
                                        new FadeOut(TimeSpan.FromSeconds(1.3f)),
                                        new ScaleTo(TimeSpan.FromSeconds(0.5f), new Vector2(1.3f))
                                    ),
                                    new EffectCallMethod(s =>
                                    {
                                        TextSprites.Remove(text);
                                    })
                                ));

                                TextSprites.Add(text);
                            }
                        }
                    }
                }
            }
            // allPlaced is shared by the two checks below. Compaction runs only after a removal
            // has set checkBoard, every explosion has finished and every bubble has settled.
            // MoveDown and MoveLeft reassign grid cells, and the effect methods animate the moved
            // bubbles, clearing IsPlaced until each one lands.
            bool allPlaced = Bubbles.Cast<Bubble>().Where(s => s != null).All(s => s.IsPlaced);
            if (checkBoard && NoAnimationOnBoard)
            {
                if (allPlaced)
                {
                    MoveDownBubblesEffect(MoveDown());
                    MoveLeftBubblesEffect(MoveLeft());
                    checkBoard = false;
                }
            }
            // Game over is detected once: nothing is animating, no group of the minimum size
            // remains and every bubble has settled.
            if (!GameOver && NoAnimationOnBoard && CheckGameOverGame())
            {
                if (allPlaced)
                {
                    if (AppSettingsManager.AppSettings.TutorialMode)
                    {
                        // In tutorial mode a yellow dust trail starts at (612, 960), the bottom
                        // edge of the layout, and its line emitter is stretched to 1200 units. The
                        // game-over block below then raises it by 700 units per second.
                        CurrentComboInfoTrail = ParticleRenderer.Instance.TriggerEffectInstance(new Vector2(612, 960), "yellowdust", 5);
                        var emit = CurrentComboInfoTrail.Parent.ParticleEffect.Emitters.FirstOrDefault(s => s is ProjectMercury.Emitters.LineEmitter) as ProjectMercury.Emitters.LineEmitter;
                        emit.Length = 1200;
                    }
                    GameOver = true;

                    AppSettingsManager.AppSettings.GamesPlayed++;

                    // The end bonus halves for every five bubbles left: 0 left gives 10000, 5 left
                    // gives 5000, and 3 left gives floor(10000 / 2^0.6) = 6597. It is then rounded
                    // down to a multiple of five, here 6595.
                    int bubblesLeft = Bubbles.Cast<Bubble>().Count(s => s != null);
                    BonusScore = (int)Math.Floor((10000.0 / Math.Pow(2, bubblesLeft / 5f)));
                    BonusScore -= BonusScore%5;

                    // In level mode, unlock progress is saved at the moment of game over, before
                    // the dialog appears.
                    if (IsLevelMode)
                    {
                        SaveLevelProgress();
                    }
                }
            }

            if (GameOver)
            {
                // Tutorial path: after GAME_OVER_TIME the trail is ended, particles are cleared,
                // stars are computed through the dialog, LevelId is raised and a new game starts
                // right away without the dialog opening. On level 2 every bubble starts invisible
                // and fades in over 1.5 s.
                if (AppSettingsManager.AppSettings.TutorialMode)
                {
                    gameOverTimer += gameTime.ElapsedGameTime;
                    if (CurrentComboInfoTrail != null)
                    {
                        CurrentComboInfoTrail.Position.Y -= (float) gameTime.ElapsedGameTime.TotalSeconds*700;
                    }
                    if (gameOverTimer > GAME_OVER_TIME)
                    {
                        CurrentComboInfoTrail.SelfTermTime = 0f;
                        CurrentComboInfoTrail = null;
                        ParticleRenderer.Instance.ClearParticles();
                        gameOverDialog.CalculateStars();
                        AppSettingsManager.AppSettings.LevelId ++;
                        StartGame();
                        if (CurrentLevelId == 2)
                        {
                            foreach (var bubble in Bubbles)
                            {
                                if (bubble != null)
                                {
                                    bubble.Opacity = 0;
                                    bubble.AddAction(new FadeIn(TimeSpan.FromSeconds(1.5f)));
                                }
                            }
                        }
                    }
                }
                else
                {
                    
                    // Normal path: the completion sound plays only on the first game-over frame,
                    // while the timer is still zero. After GAME_OVER_TIME, and once any rising
                    // combo text has finished, the dialog fades in, the ad is removed and
                    // GameInProgress becomes false.
                    if (gameOverTimer == TimeSpan.Zero)
                    {
                        game.SoundsEngine.PlaySoundEffect("sounds/levelcomplete");
                    }

                    gameOverTimer += gameTime.ElapsedGameTime;
                    if (gameOverTimer >= GAME_OVER_TIME && CurrentComboInfo == null)
                    {
                        gameOverDialog.ChildFadeIn();
                        RemoveAdvertising();
                        GameInProgress = false;
                        ParticleRenderer.Instance.ClearParticles();
                    }
                }
            }

            // Bonus bubbles are rolled only while BUBBLE_POP_STAR is false and ClassicMode is off.
            if (!BubblePopGame.BUBBLE_POP_STAR)
            {
                if (!AppSettingsManager.AppSettings.ClassicMode)
                {
                    ControlPowerUps(gameTime);
                }
            }

            // Removed bubbles are walked from the end, so a fade callback that deletes its own
            // entry during its update does not shift the entries still to be visited.
            for (int i = bubblesToRemove.Count - 1; i >= 0; i--)
            {
                var bubble = bubblesToRemove[i];
                if (bubble != null)
                {
                    bubble.Update(gameTime.ElapsedGameTime);
                }
            }

            for (int i = 0; i < Bubbles.GetLength(0); i++)
            {
                for (int q = 0; q < Bubbles.GetLength(1); q++)
                {
                    Bubble bubble = Bubbles[i, q];
                    if (bubble != null)
                    {
                        bubble.Update(gameTime.ElapsedGameTime);
                    }
                }
            }

            for (int i = 0; i < TextSprites.Count; i++)
            {
                var sprite = TextSprites[i];
                if (sprite != null)
                {
                    sprite.Update(gameTime.ElapsedGameTime);
                }
            }

            // Explosion sprites are updated here. Their callbacks play the pop sound, start column
            // drops and remove the sprite, which eventually lets NoAnimationOnBoard turn true.
            for (int i = 0; i < animations.Count; i++)
            {
                var sprite = animations[i];
                sprite.Update(gameTime.ElapsedGameTime);
            }


            for (int i = 0; i < comboInfo.Count; i++)
            {
                var sprite = comboInfo[i];
                sprite.Update(gameTime.ElapsedGameTime);
            }

            ParticleRenderer.Instance.Update(gameTime);
            // The trail is kept at the bottom edge of the rising combo text. The text's origin is
            // its centre, so Position plus half the source height is the bottom.
            if (CurrentComboInfoTrail != null && CurrentComboInfo != null)
            {
                CurrentComboInfoTrail.Position = (CurrentComboInfo.Position + new Vector2(0,CurrentComboInfo.SourceRectangle.Value.Height/2)).ToVector3();
            }
            // Ctrl+Z is a keyboard shortcut for undo, taken only while the undo button is
            // clickable.
            if (game.IsKeyPressed(Keys.Z))
            {
                if ((game.IsKeyDown(Keys.LeftControl) || game.IsKeyDown(Keys.RightControl))
                    && GetButtonState(UNDO_BUTTON) == GameButtonState.ClickableNormal)
                {
                    ButtonSelected(UNDO_BUTTON);
                }
            }
        }

        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            // In the narrow layout only a tile is drawn, scaled to the full base width with its
            // aspect ratio kept and centred vertically. For example, a 160x200 tile gets factor 2,
            // height 400 and top (768-400)/2 = 184. No board, buttons or particles appear in this
            // layout.
            if (DrawMode == snapDraw)
            {
                GraphicsDevice.Clear(new Color(25, 54, 59));
                var tex = AssetHelper.GetTexture("snaptile");
                float factor = (float) DrawMode.BaseWidth/tex.Width;
                int height = (int) (factor*tex.Height + 0.5f);
                batch.Draw(tex, new Rectangle(0, (DrawMode.BaseHeight - height)/2, DrawMode.BaseWidth, height),
                    Color.White);
                return;
            }
            // The draw order sets the layering: background, scoreboard, leaving bubbles, board
            // bubbles, text and glows come before the tutorial overlay. Leaving bubbles,
            // explosions, combo text, score numbers, particles and buttons come after it and stay
            // above it.
            batch.DrawAssetCentered(AssetHelper.GetTexture("background1"), new Vector2(800, 480), Color.White);
            batch.DrawAssetCentered(AssetHelper.GetTexture("gamemodel/scoreboard"), new Vector2(1380, 315), Color.White);

            for (int i = bubblesToRemove.Count - 1; i >= 0; i--)
            {
                var bubble = bubblesToRemove[i];
                if (bubble != null)
                {
                    bubble.Draw(batch);
                }
            }

            for (int i = 0; i < Bubbles.GetLength(0); i++)
            {
                for (int q = 0; q < Bubbles.GetLength(1); q++)
                {
                    Bubble bubble = Bubbles[i, q];
                    if (bubble != null)
                    {
                        bubble.Draw(batch);
                    }
                }
            }

            // Level mode shows the pack name, level number, the player's saved high score and star
            // progress. Other modes show the difficulty and the settings-wide highscore.
            if (IsLevelMode)
            {
                batch.DrawFittedString(
                    string.Format("{0}", PACK_NAMES[AppSettingsManager.AppSettings.PackId - 1]),
                    LEVEL_INFO_POSITION, FontMode.LeftJustify, 400, DARK_FONT_COLOR, AssetHelper.GetFont("fonts/derza32"));
                batch.DrawFittedString(string.Format("Level {0}", AppSettingsManager.AppSettings.LevelId),
                    LEVEL_INFO_POSITION + new Vector2(0, 45), FontMode.LeftJustify, 400, DARK_FONT_COLOR,
                    AssetHelper.GetFont("fonts/derza32"));
                batch.DrawFittedString(string.Format("Highscore: {0}", PlayerData.HighScore),
                    SCORE_POSITION + new Vector2(-60, 51), FontMode.LeftJustify, 280, LIGHT_FONT_COLOR, AssetHelper.GetFont("fonts/derza22"));

                DrawLevelProgress(gameTime);
            }
            else
            {
                batch.DrawFittedString(string.Format("Mode: {0}", GameDifficulty),
                    LEVEL_INFO_POSITION + new Vector2(0, 20), FontMode.LeftJustify, 280,
                    DARK_FONT_COLOR, AssetHelper.GetFont("fonts/derza32"));
                batch.DrawFittedString(string.Format("Highscore: {0}", AppSettingsManager.AppSettings.Highscore),
                    SCORE_POSITION + new Vector2(-60, 51), FontMode.LeftJustify, 280, LIGHT_FONT_COLOR, AssetHelper.GetFont("fonts/derza22"));
            }
            // The eased score advances once per Draw call, so it counts up at the frame rate.
            // DrawLevelProgress, called above, uses the value from the previous frame.
            CalculateEmaScore();
            batch.DrawFittedString(((int)EMAScore).ToString(), SCORE_POSITION, FontMode.LeftJustify, 280,
                DARK_FONT_COLOR, AssetHelper.GetFont("fonts/derza32"));

            DrawGlowEffect(gameTime);

            // The overlay is drawn while the current level still has gated steps. Its rectangle
            // converts the draw mode's translation back to base units, starts just outside the
            // top-left corner and extends far enough to cover letterbox bars. Its colour is
            // multiplied by a factor rising from 0 to 1 over TRANSITION_FADE_TIME, so the darkness
            // builds up to 0.85.
            if (AppSettingsManager.AppSettings.TutorialMode)
            {
                if (CurrentLevelId == 1 && tutorialStep < 2 || CurrentLevelId == 2 && tutorialStep < 3)
                {
                    tutorialFadeTimer += gameTime.ElapsedGameTime;
                    float newAlpha = 0.85f;
                    game.Util.DrawRectangle(batch, new Rectangle((int) (-DrawMode.Translate.X/DrawMode.Scale.X - 1),
                        (int) (-DrawMode.Translate.Y/DrawMode.Scale.Y - 1),
                        MainDraw.BaseWidth + (int) (3*DrawMode.Translate.X/DrawMode.Scale.X),
                        MainDraw.BaseHeight + (int) (3*DrawMode.Translate.Y/DrawMode.Scale.Y)), new Color(0f, 0f, 0f, newAlpha)*MathHelper.Clamp((float) (tutorialFadeTimer.TotalSeconds/TRANSITION_FADE_TIME.TotalSeconds),0,1));

                    bool allPlaced = true;
                    foreach (var bubble in Bubbles)
                    {
                        if (bubble != null && !bubble.IsPlaced)
                        {
                            allPlaced = false;
                            break;
                        }
                    }
                    // Hints appear only when no removal is waiting for compaction, no explosion is
                    // running and every bubble has settled. The step's cells are redrawn over the
                    // overlay using the same inclusive bounds as TutorialClick, so the lit cells
                    // are exactly the ones that accept taps.
                    if (!checkBoard && NoAnimationOnBoard)
                    {
                        if (allPlaced)
                        {
                            if (CurrentLevelId == 1 && tutorialStep < FirstTutorialBubbles.Count())
                            {
                                for (int i = FirstTutorialBubbles[tutorialStep].X;
                                     i <= FirstTutorialBubbles[tutorialStep].X + FirstTutorialBubbles[tutorialStep].Width;
                                     i++)
                                {
                                    for (int j = FirstTutorialBubbles[tutorialStep].Y;
                                         j <= FirstTutorialBubbles[tutorialStep].Y + FirstTutorialBubbles[tutorialStep].Height;
                                         j++)
                                    {
                                        Bubble bubble = Bubbles[i, j];
                                        if (bubble != null)
                                        {
                                            bubble.Draw(batch);
                                        }
                                    }
                                }
                                // Each step adds a label and a hand pointer. The hand is drawn
                                // around its texture centre and flipped to suit the step.
                                if (tutorialStep == 0)
                                {
                                    batch.DrawAssetCentered(AssetHelper.GetTexture("gamemodel/taplabel"),
                                        new Vector2(600, 700), Color.White);
                                    batch.Draw(AssetHelper.GetTexture("gamemodel/hand"),
                                        new Vector2(500, 500), null, Color.White, 0, new Vector2(AssetHelper.GetTexture("gamemodel/hand").Width, AssetHelper.GetTexture("gamemodel/hand").Height) / 2,
                                        Vector2.One, SpriteEffects.FlipHorizontally, 0); 
                                }
                                else if (tutorialStep == 1)
                                {
                                    batch.DrawAssetCentered(AssetHelper.GetTexture("gamemodel/taplabel"),
                                        new Vector2(600, 700), Color.White);
                                    batch.Draw(AssetHelper.GetTexture("gamemodel/hand"),
                                        new Vector2(700, 500), null, Color.White, 0, new Vector2(AssetHelper.GetTexture("gamemodel/hand").Width, AssetHelper.GetTexture("gamemodel/hand").Height) / 2,
                                        Vector2.One, SpriteEffects.None, 0);
                                }
                            }
                            else if (CurrentLevelId == 2 && tutorialStep < SecondTutorialBubbles.Count())
                            {
                                for (int i = SecondTutorialBubbles[tutorialStep].X;
                                     i <= SecondTutorialBubbles[tutorialStep].X + SecondTutorialBubbles[tutorialStep].Width;
                                     i++)
                                {
                                    for (int j = SecondTutorialBubbles[tutorialStep].Y;
                                         j <= SecondTutorialBubbles[tutorialStep].Y + SecondTutorialBubbles[tutorialStep].Height;
                                         j++)
                                    {
                                        Bubble bubble = Bubbles[i, j];
                                        if (bubble != null)
                                        {
                                            bubble.Draw(batch);
                                        }
                                    }
                                }
                                // The first two steps of level 2 also redraw a fixed set of extra
                                // cells above the overlay, next to the highlighted region.
                                if (tutorialStep == 0)
                                {
                                    Bubbles[15, 5].Draw(batch); 
                                    Bubbles[15, 6].Draw(batch); 
                                    Bubbles[16, 6].Draw(batch); 
                                    Bubbles[15, 7].Draw(batch); 
                                    Bubbles[16, 7].Draw(batch); 
                                    Bubbles[17, 7].Draw(batch); 
                                    Bubbles[15, 8].Draw(batch); 
                                    Bubbles[16, 8].Draw(batch); 
                                    Bubbles[17, 8].Draw(batch); 
                                    Bubbles[18, 8].Draw(batch);

                                    batch.DrawAssetCentered(AssetHelper.GetTexture("gamemodel/removelabel"),
                                        new Vector2(380, 700), Color.White);
                                    batch.Draw(AssetHelper.GetTexture("gamemodel/hand"),
                                        new Vector2(640, 500), null, Color.White, 0, new Vector2(AssetHelper.GetTexture("gamemodel/hand").Width, AssetHelper.GetTexture("gamemodel/hand").Height) / 2,
                                        Vector2.One, SpriteEffects.FlipHorizontally, 0); 
                                }
                                else if (tutorialStep == 1)
                                {
                                    Bubbles[4, 5].Draw(batch);
                                    Bubbles[3, 6].Draw(batch); Bubbles[4, 6].Draw(batch);
                                    Bubbles[2, 7].Draw(batch); Bubbles[3, 7].Draw(batch); Bubbles[4, 7].Draw(batch);
                                    Bubbles[1, 8].Draw(batch); Bubbles[2, 8].Draw(batch); Bubbles[3, 8].Draw(batch); Bubbles[4, 8].Draw(batch);
                                    batch.DrawAssetCentered(AssetHelper.GetTexture("gamemodel/nowremovelabel"),
                                        new Vector2(925, 700), Color.White);
                                    batch.Draw(AssetHelper.GetTexture("gamemodel/hand"),
                                        new Vector2(550, 500), null, Color.White, 0, new Vector2(AssetHelper.GetTexture("gamemodel/hand").Width, AssetHelper.GetTexture("gamemodel/hand").Height) / 2,
                                        Vector2.One, SpriteEffects.None, 0);
                                }
                                else if (tutorialStep == 2)
                                {
                                    batch.DrawAssetCentered(AssetHelper.GetTexture("gamemodel/popbiggerlabel"),
                                        new Vector2(850, 300), Color.White);
                                    batch.Draw(AssetHelper.GetTexture("gamemodel/hand"),
                                        new Vector2(550, 500), null, Color.White, 0, new Vector2(AssetHelper.GetTexture("gamemodel/hand").Width, AssetHelper.GetTexture("gamemodel/hand").Height)/2,
                                        Vector2.One, SpriteEffects.FlipVertically, 0);
                                }
                            }
                        }
                    }
                }
            }

            // On tutorial level 2, once the first star is earned, a label and one arrow under each
            // star point the player to the progress display.
            if (IsLevelMode && AppSettingsManager.AppSettings.TutorialMode && CurrentLevelId == 2)
            {
                if (FirstStarCanPulsate)
                {
                    batch.DrawAssetCentered(AssetHelper.GetTexture("gamemodel/collectlabel"),
                        new Vector2(1375, 820), Color.White);
                    batch.DrawAssetCentered(AssetHelper.GetTexture("gamemodel/arrow"),
                        new Vector2(1250, 630), Color.White);
                    batch.DrawAssetCentered(AssetHelper.GetTexture("gamemodel/arrow"),
                        new Vector2(1375, 630), Color.White);
                    batch.DrawAssetCentered(AssetHelper.GetTexture("gamemodel/arrow"),
                        new Vector2(1500, 630), Color.White);
                }
                
            }

            // Leaving bubbles are drawn a second time here so they also appear above the tutorial
            // overlay.
            for (int i = bubblesToRemove.Count - 1; i >= 0; i--)
            {
                var bubble = bubblesToRemove[i];
                if (bubble != null)
                {
                    bubble.Draw(batch);
                }
            }

            for (int i = 0; i < animations.Count; i++)
            {
                Sprite sprite = animations[i];
                sprite.Draw(batch);
            }

            for (int i = 0; i < comboInfo.Count; i++)
            {
                var sprite = comboInfo[i];
                sprite.Draw(batch);
            }

            for (int i = 0; i < TextSprites.Count; i++)
            {
                var sprite = TextSprites[i];
                if (sprite != null)
                {
                    sprite.Draw(batch);
                }
            }

            // Particles are drawn in MainDraw space, and only while no child dialog is open and no
            // transition is running.
            if (ActiveChild == null && !game.IsTransitioning)
            {
                ParticleRenderer.Instance.Draw(batch, MainDraw.Transform);
            }

            DrawAllButtons();
        }

        /// <summary>
        /// Draws coloured glows along the board edges. Column-0 bubbles glow on the left edge,
        /// bubbles with nothing to their right glow on the right edge, bubbles with nothing above
        /// glow on the top edge, and bottom-row bubbles glow on the bottom edge. Corner cells use a
        /// narrower scale so the glow does not spill past the edge.
        /// </summary>
        public void DrawGlowEffect(GameTime gameTime)
        {
            int leftColumn = 0;
            int bottomRow = BoardGrid.Height - 1;

            Texture2D glowTexture = AssetHelper.GetTexture("gamemodel/glow");
            Vector2 origGlow = new Vector2(glowTexture.Width, glowTexture.Height)/2;
            for (int i = 0; i < Bubbles.GetLength(0); i++)
            {
                for (int j = 0; j < Bubbles.GetLength(1); j++)
                {
                    Bubble bubble = Bubbles[i, j];
                    if (bubble != null && bubble.X == leftColumn)
                    {
                        if (bubble.Y < BoardGrid.Height - 1)
                        {
                            batch.Draw(glowTexture, new Vector2(39, bubble.Position.Y), null,
                                BUBBLES_COLOR[(int) bubble.Type - 1],
                                MathHelper.ToRadians(90), origGlow, Vector2.One);
                        }
                        else
                        {
                            batch.Draw(glowTexture, new Vector2(39, bubble.Position.Y), null,
                                BUBBLES_COLOR[(int)bubble.Type - 1],
                                MathHelper.ToRadians(90), origGlow, new Vector2(0.4f, 1));
                        }
                    }

                    if (bubble != null)
                    {
                        bool isEmpty = true;
                        for (int d = bubble.X + 1; d < BoardGrid.Width; d++)
                        {
                            if (Bubbles[d, bubble.Y] != null)
                            {
                                isEmpty = false;
                                break;
                            }
                        }
                        if (isEmpty)
                        {
                            // The right-edge glow fades by 0.2 per column away from the edge. X =
                            // Width-1 gives 1.0, X = Width-3 gives 0.6, and five or more columns
                            // away gives 0, which makes it invisible.
                            var glowStrenth = Math.Max(0, 5 - (BoardGrid.Width - 1 - bubble.X))*0.2f;
                            if (bubble.Y < BoardGrid.Height - 1)
                            {
                                batch.Draw(glowTexture, new Vector2(1175, bubble.Position.Y), null,
                                    BUBBLES_COLOR[(int) bubble.Type - 1]*glowStrenth,
                                    MathHelper.ToRadians(90), origGlow, new Vector2(1,1.1f));
                            }
                            else
                            {
                                batch.Draw(glowTexture, new Vector2(1175, bubble.Position.Y-2), null,
                                    BUBBLES_COLOR[(int)bubble.Type - 1] * glowStrenth,
                                    MathHelper.ToRadians(90), origGlow, new Vector2(0.4f, 1.1f));
                            }
                        }

                        bool nothingAbove = true;
                        for (int d = bubble.Y - 1; d >= 0; d--)
                        {
                            if (Bubbles[bubble.X, d] != null)
                            {
                                nothingAbove = false;
                                break;
                            }
                        }
                        if (nothingAbove)
                        {
                            // The top glow follows the same falloff by row: Y = 0 gives full
                            // strength, Y = 4 gives 0.2, and Y of 5 or more gives nothing.
                            var glowStrenth = Math.Max(0, 5 - bubble.Y)*0.2f;
                            if (bubble.X > 0 && bubble.X < BoardGrid.Width - 1)
                            {
                                batch.Draw(glowTexture, new Vector2(bubble.Position.X, 53), null,
                                    BUBBLES_COLOR[(int)bubble.Type - 1] * glowStrenth,
                                    0, origGlow, Vector2.One);
                            }
                            else
                            {
                                batch.Draw(glowTexture, new Vector2(bubble.Position.X, 53), null,
                                    BUBBLES_COLOR[(int)bubble.Type - 1] * glowStrenth,
                                    0, origGlow, new Vector2(0.5f, 1));
                            }
                        }
                    }

                    if (bubble != null && bubble.Y == bottomRow)
                    {
                        if (bubble.X > 0 && bubble.X < BoardGrid.Width - 1)
                        {
                            batch.Draw(glowTexture, new Vector2(bubble.Position.X, 910), null,
                                BUBBLES_COLOR[(int) bubble.Type - 1],
                                0, origGlow, Vector2.One);
                        }
                        else
                        {
                            batch.Draw(glowTexture, new Vector2(bubble.Position.X-2, 909), null,
                                BUBBLES_COLOR[(int)bubble.Type - 1],
                                0, origGlow, new Vector2(0.55f,1));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shows the three stars at their current stage. Earned stars are filled and swing gently.
        /// The next star fills from the bottom in two layers: a half-opacity layer for the true
        /// Score and a solid layer for the eased EMAScore. Particle bursts mark each newly earned
        /// star.
        /// </summary>
        public void DrawLevelProgress(GameTime gameTime)
        {
            Texture2D texYellow = AssetHelper.GetTexture("gamemodel/starforeground");
            Texture2D texFill = AssetHelper.GetTexture("gamemodel/yellowstar");
            Rectangle srcRect = texYellow.Bounds;

            Vector2 orig = new Vector2(srcRect.Width, srcRect.Height)/2;

            // The swing angle follows the sine of total seconds scaled to ±0.2 radians. It is held
            // at zero while the game-over dialog is visible.
            double totalTime = gameTime.TotalGameTime.TotalSeconds;
            float r = (float) Math.Sin(totalTime);
            float angle2 = MathHelper.Clamp(r*0.2f, -0.2f, 0.2f);
            if (gameOverDialog.Visible)
            {
                angle2 = 0;
            }
            Texture2D texBrown = AssetHelper.GetTexture("gamemodel/brownstar");

            Vector2 origBrown = new Vector2(texBrown.Width, texBrown.Height)/2;

            batch.Draw(texBrown, FIRST_STAR, null, Color.White, FirstStarCanPulsate ? angle2 : 0, origBrown, Vector2.One);
            batch.Draw(texBrown, SECOND_STAR, null, Color.White, SecondStarCanPulsate ? angle2 : 0, origBrown, Vector2.One);
            batch.Draw(texBrown, THIRD_STAR, null, Color.White, ThirdStarCanPulsate ? angle2 : 0, origBrown, Vector2.One);

            // The stage is chosen by which thresholds EMAScore has reached. Example with OneStar
            // 1000, TwoStar 2000, Score 1500 and EMAScore 1200: the second stage applies, the
            // faint layer fills (1500-1000)/1000 = 0.5 and the solid layer fills 0.2. The solid
            // layer is skipped when EMAScore is above Score, as after an undo.
            if (!FirstStarCanPulsate)
            {
                float progress = MathHelper.Clamp((float) Score/CurrentLevel.OneStar, 0, 1);
                Rectangle clip = CalculateStarProgress(srcRect, progress);
                batch.Draw(texYellow, FIRST_STAR + new Vector2(0, orig.Y), clip, Color.White*0.5f, 0, new Vector2(53, clip.Height), Vector2.One);
                if (EMAScore <= Score)
                {
                    progress = MathHelper.Clamp(EMAScore/CurrentLevel.OneStar, 0, 1);
                    clip = CalculateStarProgress(srcRect, progress);
                    batch.Draw(texYellow, FIRST_STAR + new Vector2(0, orig.Y), clip, Color.White, 0, new Vector2(53, clip.Height),
                        Vector2.One);
                }
                // Clearing the next stage's flag here means the burst fires again if the score
                // later climbs back past a star it had fallen below.
                firstEffect = false;
            }
            else if (!SecondStarCanPulsate)
            {
                if (!firstEffect)
                {
                    firstEffect = true;
                    ParticleRenderer.Instance.TriggerEffectInstance(FIRST_STAR, "stardust", 0f);
                }
                float progress = MathHelper.Clamp(
                    (float) (Score - CurrentLevel.OneStar)/(CurrentLevel.TwoStar - CurrentLevel.OneStar), 0, 1);
                Rectangle clip = CalculateStarProgress(srcRect, progress);
                batch.Draw(texYellow, SECOND_STAR + new Vector2(0, orig.Y), clip, Color.White*0.5f, 0, new Vector2(53, clip.Height), Vector2.One);
                batch.Draw(texFill, FIRST_STAR, srcRect, Color.White, angle2, orig, Vector2.One);
                if (EMAScore <= Score)
                {
                    progress = MathHelper.Clamp(
                        (EMAScore - CurrentLevel.OneStar)/(CurrentLevel.TwoStar - CurrentLevel.OneStar), 0, 1);
                    clip = CalculateStarProgress(srcRect, progress);
                    batch.Draw(texYellow, SECOND_STAR + new Vector2(0, orig.Y), clip, Color.White, 0, new Vector2(53, clip.Height),
                        Vector2.One);
                }
                secondEffect = false;
            }
            // Third star
            else if (!ThirdStarCanPulsate)
            {
                if (!secondEffect)
                {
                    secondEffect = true;
                    ParticleRenderer.Instance.TriggerEffectInstance(SECOND_STAR, "stardust", 0f);
                }
                float progress = MathHelper.Clamp(
                    (float) (Score - CurrentLevel.TwoStar)/(CurrentLevel.ThreeStar - CurrentLevel.TwoStar), 0, 1);
                Rectangle clip = CalculateStarProgress(srcRect, progress);
                batch.Draw(texYellow, THIRD_STAR + new Vector2(0, orig.Y), clip, Color.White*0.5f, 0, new Vector2(53, clip.Height), Vector2.One);
                batch.Draw(texFill, FIRST_STAR, srcRect, Color.White, angle2, orig, Vector2.One);
                batch.Draw(texFill, SECOND_STAR, srcRect, Color.White, angle2, orig, Vector2.One);
                if (EMAScore <= Score)
                {
                    progress = MathHelper.Clamp(
                        (EMAScore - CurrentLevel.TwoStar)/(CurrentLevel.ThreeStar - CurrentLevel.TwoStar), 0, 1);
                    clip = CalculateStarProgress(srcRect, progress);
                    batch.Draw(texYellow, THIRD_STAR + new Vector2(0, orig.Y), clip, Color.White, 0, new Vector2(53, clip.Height),
                        Vector2.One);
                }
                thirdEffect = false;
            }
            else if (EMAScore >= CurrentLevel.ThreeStar)
            {
                if (!thirdEffect)
                {
                    thirdEffect = true;
                    ParticleRenderer.Instance.TriggerEffectInstance(THIRD_STAR, "stardust", 0f);
                }
                batch.Draw(texFill, FIRST_STAR, srcRect, Color.White, angle2, orig, Vector2.One);
                batch.Draw(texFill, SECOND_STAR, srcRect, Color.White, angle2, orig, Vector2.One);
                batch.Draw(texFill, THIRD_STAR, srcRect, Color.White, angle2, orig, Vector2.One);
            }

            // The star backgrounds are drawn last, on top of the fills, rotating with the same
            // angle as the earned stars beneath them.
            Texture2D texBackGround = AssetHelper.GetTexture("gamemodel/starbackground");
            Vector2 origBackGround = new Vector2(texBackGround.Width, texBackGround.Height) / 2;

            batch.Draw(texBackGround, FIRST_STAR, null, Color.White, FirstStarCanPulsate ? angle2 : 0, origBackGround, Vector2.One);
            batch.Draw(texBackGround, SECOND_STAR, null, Color.White, SecondStarCanPulsate ? angle2 : 0, origBackGround, Vector2.One);
            batch.Draw(texBackGround, THIRD_STAR, null, Color.White, ThirdStarCanPulsate ? angle2 : 0, origBackGround, Vector2.One);
        }

        /// <summary>
        /// Moves the display score 10% of the remaining gap per call and snaps once the gap is
        /// under 1. From 0 toward 100 it goes 10, 19, 27.1 and so on.
        /// </summary>
        private void CalculateEmaScore()
        {
            if (Math.Abs(Score - EMAScore) < 1)
            {
                EMAScore = Score;
            }
            else
            {
                EMAScore = EMAScore + (Score - EMAScore)*0.1f;
            }
        }

        /// <summary>
        /// Returns the bottom slice of the star texture for the given fill. With height 100 and
        /// progress 0.3, the slice has Y 70 and height 30. Callers draw it with the origin at its
        /// bottom edge, so the fill grows upward from the star's base. Progress outside 0 to 1 is
        /// clamped.
        /// </summary>
        internal Rectangle CalculateStarProgress(Rectangle starBound, float progress)
        {
            var clampedProgress = MathHelper.Clamp(progress, 0, 1f);
            Rectangle result = new Rectangle(0, (int)(starBound.Height - starBound.Height * clampedProgress), starBound.Width, (int)(starBound.Height - starBound.Height * clampedProgress));
            result.Height = (int)(starBound.Height * clampedProgress);
            result.Y = starBound.Height - result.Height;
            return result;
        }
        
        /// <summary>
        /// Removal used by bonuses. It clears each bubble's grid cell, drops duplicates and sets
        /// coordinates to -1 so later removals skip the bubble. Bubbles are sorted from lowest on
        /// screen upward, with the delay rising 0.15 per new row. Bonus bubbles grow by 0.3 while
        /// blinking five times over 0.5 s, then fade for 0.2 s and remove themselves from
        /// bubblesToRemove.
        /// </summary>
        private void PrototypeFalling(List<Bubble> destroyableBubble, BubbleBonus bubbleBonus = BubbleBonus.Default, Vector2? startFrom = null)
        {
            List<Bubble> deleta = new List<Bubble>();
            for (int i = 0; i < destroyableBubble.Count; i++)
            {
                if (destroyableBubble[i] != null &&
                    destroyableBubble[i].X >= 0 && destroyableBubble[i].Y >= 0)
                {
                    Bubble bubble = destroyableBubble[i];
                    Bubbles[bubble.X, bubble.Y] = null;

                    if (!deleta.Contains(bubble))
                    {
                        deleta.Add(bubble);
                    }

                    bubble.X = bubble.Y = -1;
                }
            }

            deleta =
                deleta.OrderByDescending(s => s.Position.Y).ToList();

            float delay = 0;

            float grethest = deleta.First().Position.Y;

            foreach (var bubble in deleta)
            {
                if (grethest > bubble.Position.Y)
                {
                    delay += 0.15f;
                    grethest = bubble.Position.Y;
                }

                if (bubbleBonus == BubbleBonus.Default)
                {
                    // Effect
                    Sprite animation = new Sprite("gamemodel/explossion");
                    if (startFrom != null)
                    {
                        delay = Math.Abs((bubble.Position - startFrom.Value).Length());
                    }
                    // In the default branch the stepped delay is read as milliseconds times 2.5.
                    // When startFrom is given, the distance from that point replaces the stepped
                    // value.
                    animation.AddAction(new EffectCollection(new Delay(TimeSpan.FromMilliseconds(delay*2.5f)), 
                        new Animation(EXPLOSION_RECTANGLES, 0.04f), new EffectCallMethod(s =>
                    {
                        animations.Remove(animation);
                    })));
                    animation.Position = bubble.Position;
                    animation.Scale = bubble.Scale / 2f;
                    animation.Origin = bubble.Origin;
                    animations.Add(animation);

                    var fade = new EffectCollection(new Delay(TimeSpan.FromMilliseconds(delay * 2.5f)), new FadeOut(TimeSpan.FromSeconds(0.2f)),
                        new EffectCallMethod(s =>
                    {
                        bubblesToRemove.RemoveAt(bubblesToRemove.IndexOf(bubble));
                    }));
                    bubble.AddAction(fade);
                }
                else if (bubbleBonus == BubbleBonus.DeleteColor)
                {
                    // Effect
                    var fade = new EffectCollection(new EffectSpawn(new ScaleTo(TimeSpan.FromSeconds(0.2f), bubble.Scale + new Vector2(0.3f)), new Blink(TimeSpan.FromSeconds(0.5f),5)), new FadeOut(TimeSpan.FromSeconds(0.2f)),
                        new EffectCallMethod(s =>
                    {
                        bubblesToRemove.RemoveAt(bubblesToRemove.IndexOf(bubble));
                    }));
                    bubble.AddAction(fade);
                }
                else if (bubbleBonus == BubbleBonus.DeleteRadius || bubbleBonus == BubbleBonus.DeleteRow ||
                    bubbleBonus == BubbleBonus.DeleteColumn)
                {
                    // Effect
                    var fade = new EffectCollection(new EffectSpawn(new ScaleTo(TimeSpan.FromSeconds(0.2f), bubble.Scale + new Vector2(0.3f)), new Blink(TimeSpan.FromSeconds(0.5f), 5)), new FadeOut(TimeSpan.FromSeconds(0.2f)),
                        new EffectCallMethod(s =>
                        {
                            bubblesToRemove.RemoveAt(bubblesToRemove.IndexOf(bubble));
                        }));
                    bubble.AddAction(fade);
                }

                bubblesToRemove.Add(bubble);
            }
            // checkBoard tells Update to compact the board once every effect has ended.
            checkBoard = true;
        }

        /// <summary>
        /// Removal for a tapped group. It clears each grid cell and drops duplicates; bubbles with
        /// coordinates already at -1 (taken by a bonus) are skipped. Each remaining bubble gets an
        /// explosion sprite and a delayed fade. When its explosion starts, the bubble's column
        /// drops, so the board visibly falls in a ripple spreading out from the touch.
        /// </summary>
        private void FastFalling(List<Bubble> destroyableBubble, BubbleBonus bubbleBonus = BubbleBonus.Default, Vector2? startFrom = null)
        {
            float delay = 0;

            List<Bubble> deleta = new List<Bubble>();
            for (int i = 0; i < destroyableBubble.Count; i++)
            {
                if (destroyableBubble[i] != null &&
                    destroyableBubble[i].X >= 0 && destroyableBubble[i].Y >= 0)
                {
                    Bubble bubble = destroyableBubble[i];
                    Bubbles[bubble.X, bubble.Y] = null;

                    if (!deleta.Contains(bubble))
                    {
                        deleta.Add(bubble);
                    }
                }
            }
            
            deleta =
                deleta.OrderByDescending(s=>s.Position.Y).ToList();

            // The list is empty when a bonus fired by the same tap, such as DeleteColor for the
            // group's own colour, has already taken every bubble of the group off the grid.
            float grethest = deleta.Select(s => s.Position.Y).FirstOrDefault();

            // The touch point is converted to a cell so each bubble's distance in cells can pick
            // the full or the short explosion.
            var startPoint = BoardGrid.GetCoordinatesAt(startFrom.Value);

            foreach (var bubble in deleta)
            {
                // Clearing actions first cancels any pending move, so the delayed fade is the only
                // action left on the bubble.
                bubble.ClearAction();
                if(grethest > bubble.Position.Y)
                {
                    delay += 0.5f;
                    grethest = bubble.Position.Y;
                }

                bool shortAnimation = Math.Abs(bubble.X - startPoint.X) > 3 || Math.Abs(bubble.Y - startPoint.Y) > 3;

                if (bubbleBonus == BubbleBonus.Default)
                {
                    // Effect
                    Sprite animation = new Sprite("gamemodel/explossion");
                    // The delay in milliseconds equals the pixel distance from the touch. A bubble
                    // 120 units away explodes and starts fading after 120 ms, and its column
                    // starts dropping after 120/2/1000 = 0.06 s.
                    if (startFrom != null)
                    {
                        delay = Math.Abs((bubble.Position - startFrom.Value).Length());
                    }
                    // The callback runs later, so it keeps this bubble's delay, not the variable.
                    float dropDelay = delay;
                    animation.AddAction(new EffectCollection(new Delay(TimeSpan.FromMilliseconds(delay)), new EffectCallMethod(s =>
                    {
                        game.SoundsEngine.PlaySoundEffect("sounds/pop"+RandomHelper.RandomIntNumber(1,4));
                        // The column is read from the bubble's screen position because its grid
                        // coordinates are set to -1 below, before this callback runs.
                        MoveDownBubblesEffect(MoveDownColumn(BoardGrid.GetCoordinatesAt(bubble.Position).X), dropDelay/2/1000);
                    }),
                        new Animation(shortAnimation?SHORT_RECTANGLES:EXPLOSION_RECTANGLES, 0.04f), new EffectCallMethod(s =>
                        {
                            animations.Remove(animation);
                        })));
                    animation.Position = bubble.Position;
                    // Explosions match the bubble size: full ScaleFactor for large bubbles, half
                    // for the rest.
                    if (LargeBubbles)
                    {
                        animation.Scale = ScaleFactor;
                    }
                    else
                    {
                        animation.Scale = ScaleFactor / 2f;
                    }
                    animation.Origin = bubble.Origin;
                    animations.Add(animation);

                    var fade = new EffectCollection(new Delay(TimeSpan.FromMilliseconds(delay)), new FadeOut(TimeSpan.FromSeconds(0.2f)));
                    bubble.AddAction(fade);
                    bubble.X = bubble.Y = -1;
                }

                bubblesToRemove.Add(bubble);
            }
            checkBoard = true;
        }

        /// <summary>
        /// Combo bound per pack: 40 for pack 1, 25, 20, 15, and 10 for pack 5, with 30 for any
        /// other id. Packs with a lower bound show combo text for smaller groups.
        /// </summary>
        private int GetComboPackBound()
        {
            if (AppSettingsManager.AppSettings.PackId == 1)
            {
                return 40;
            }

            if (AppSettingsManager.AppSettings.PackId == 2)
            {
                return 25;
            }

            if (AppSettingsManager.AppSettings.PackId == 3)
            {
                return 20;
            }

            if (AppSettingsManager.AppSettings.PackId == 4)
            {
                return 15;
            }

            if (AppSettingsManager.AppSettings.PackId == 5)
            {
                return 10;
            }

            return 30;
        }

        /// <summary>
        /// Only the four delete kinds count as bonuses. Default and any other value do not.
        /// </summary>
        private bool IsBonus(Bubble t)
        {
            return t.BonusType == BubbleBonus.DeleteColor || t.BonusType == BubbleBonus.DeleteRadius
                || t.BonusType == BubbleBonus.DeleteRow || t.BonusType == BubbleBonus.DeleteColumn;
        }
        
        /// <summary>
        /// With N levels per pack, finishing level N of pack p unlocks pack p+1 if it is not
        /// unlocked yet. UnlockedLevel is a running index across packs: finishing level L of pack p
        /// raises it to at least (p-1)*N + L + 1. Settings are saved either way.
        /// </summary>
        private void SaveLevelProgress()
        {
            // Next pack level or pack
            if (AppSettingsManager.AppSettings.LevelId + 1 > LEVELS_PER_PACK &&
                AppSettingsManager.AppSettings.PackId + 1 > AppSettingsManager.AppSettings.UnlockedPack)
            {
                AppSettingsManager.AppSettings.UnlockedPack = AppSettingsManager.AppSettings.PackId + 1;
            }

            if ((AppSettingsManager.AppSettings.PackId - 1)*LEVELS_PER_PACK + AppSettingsManager.AppSettings.LevelId + 1 > 
                AppSettingsManager.AppSettings.UnlockedLevel)
            {
                AppSettingsManager.AppSettings.UnlockedLevel = (AppSettingsManager.AppSettings.PackId - 1)*LEVELS_PER_PACK +
                                                               AppSettingsManager.AppSettings.LevelId + 1;
            }
            AppSettingsManager.SaveSettings();
        }

        /// <summary>
        /// Every POWER_UP_SPAWN, it picks one random bubble from GetAvailbleBubbles, but only if
        /// there are any and none of them is already a bonus. That keeps at most one bonus among
        /// them. A rolled type that survives its discard chance marks the bubble and tints it dark
        /// grey.
        /// </summary>
        private void ControlPowerUps(GameTime gameTime)
        {
            powerUpSpwanTimer += gameTime.ElapsedGameTime;
            if (powerUpSpwanTimer >= POWER_UP_SPAWN)
            {
                powerUpSpwanTimer = TimeSpan.Zero;

                List<Bubble> availbleBubbles = GetAvailbleBubbles();

                if (availbleBubbles.Count > 0 && !availbleBubbles.Any(IsBonus))
                {
                    Bubble bubble = availbleBubbles[RandomHelper.RandomIntNumber(0, availbleBubbles.Count)];
                    BubbleBonus bubbleBonusType =
                        (BubbleBonus) RandomHelper.RandomIntNumber(1, Enum.GetNames(typeof (BubbleBonus)).Length);

                    if (RandomHelper.GetRandomFloat(0f, 1f) < DeletRadiusChance &&
                        bubbleBonusType == BubbleBonus.DeleteRadius)
                    {
                        bubbleBonusType = BubbleBonus.Default;
                    }

                    if (RandomHelper.GetRandomFloat(0f, 1f) < DeleteColorChance &&
                        bubbleBonusType == BubbleBonus.DeleteColor)
                    {
                        bubbleBonusType = BubbleBonus.Default;
                    }

                    if (RandomHelper.GetRandomFloat(0f, 1f) < DeleteRowChance &&
                        bubbleBonusType == BubbleBonus.DeleteRow)
                    {
                        bubbleBonusType = BubbleBonus.Default;
                    }

                    if (RandomHelper.GetRandomFloat(0f, 1f) < DeleteColumnChance &&
                        bubbleBonusType == BubbleBonus.DeleteColumn)
                    {
                        bubbleBonusType = BubbleBonus.Default;
                    }

                    if (bubbleBonusType != BubbleBonus.Default)
                    {
                        bubble.BonusType = bubbleBonusType;
                        bubble.Color = Color.DarkGray;
                    }
                }
            }
        }

        /// <summary>
        /// Flood-fills from each occupied cell and returns false as soon as a group reaches
        /// MINIMAL_BUBBLE_TO_DESTORY. It returns true only when no group qualifies, which includes
        /// an empty board.
        /// </summary>
        protected bool CheckGameOverGame()
        {
            for (int i = 0; i < BoardGrid.Width; i++)
            {
                for (int j = 0; j < BoardGrid.Height; j++)
                {
                    if (Bubbles[i, j] != null)
                    {
                        List<Bubble> collector = new List<Bubble>();
                        GetBubleToDestroy(collector, Bubbles[i, j], Bubbles[i, j].Type);
                        if (collector.Count >= MINIMAL_BUBBLE_TO_DESTORY)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Animates bubbles already moved down in the grid. Each one slides to its cell over 0.25
        /// s, then squashes by 0.1 in height and springs back over 0.2 s. For the squash, the
        /// origin moves to the texture's bottom and the position to the cell's bottom, so the
        /// bubble flattens onto the floor. Afterwards its centre and exact cell position are
        /// restored and IsPlaced becomes true.
        /// </summary>
        private void MoveDownBubblesEffect(List<Bubble> moveBubbles, float delay = 0)
        {
            for (int i = 0; i < moveBubbles.Count; i++)
            {
                Bubble bubble = moveBubbles[i];
                bubble.IsPlaced = false;
                var move = new EffectCollection(new Delay(TimeSpan.FromSeconds(delay)),new MoveTo(TimeSpan.FromSeconds(0.25), BoardGrid.GetPositionAt(bubble.X, bubble.Y)),
                    new EffectCallMethod(s =>
                    {
                        bubble.Position = BoardGrid.GetPositionAt(bubble.X, bubble.Y) + new Vector2(0, BoardGrid.CellSize / 2);
                        bubble.Origin = new Vector2(bubble.Origin.X, AssetHelper.GetTexture(bubble.Name).Bounds.Height);
                    }), new GumScaleTo(TimeSpan.FromSeconds(0.1f), bubble.Scale - new Vector2(0, 0.1f), AssetHelper.GetTexture(bubble.Name).Bounds),
                    new GumScaleTo(TimeSpan.FromSeconds(0.1f), bubble.Scale, AssetHelper.GetTexture(bubble.Name).Bounds),
                    new EffectCallMethod(s =>
                    {
                        bubble.IsPlaced = true;
                        bubble.SetCenter();
                        bubble.Position = BoardGrid.GetPositionAt(bubble.X, bubble.Y);
                    }));
                 bubble.AddAction(move);
            }

        }

        /// <summary>
        /// Slides bubbles already moved left in the grid to their cells over 0.25 s. IsPlaced stays
        /// false until they arrive, which blocks taps and further compaction meanwhile.
        /// </summary>
        private void MoveLeftBubblesEffect(List<Bubble> moveBubbles, float delay = 0)
        {
            for (int i = 0; i < moveBubbles.Count; i++)
            {
                Bubble bubble = moveBubbles[i];
                bubble.IsPlaced = false;
                var move = new EffectCollection(new Delay(TimeSpan.FromSeconds(delay)),new MoveTo(TimeSpan.FromSeconds(0.25), BoardGrid.GetPositionAt(bubble.X, bubble.Y)),
                    new EffectCallMethod(s =>
                    {
                        bubble.IsPlaced = true;
                    }));
                bubble.AddAction(move);
            }
        }

        /// <summary>
        /// Snaps every bubble to its cell at the current scale and full opacity, marks it settled
        /// and drops its pending actions. Undo and showing the screen use this to reach a clean
        /// board state at once.
        /// </summary>
        private void FastBoardRefresh()
        {
            foreach (var bubble in Bubbles)
            {
                if (bubble != null)
                {
                    bubble.Position = BoardGrid.GetPositionAt(bubble.X, bubble.Y);
                    bubble.Scale = ScaleFactor;
                    bubble.SetCenter();
                    bubble.Opacity = 1;
                    bubble.IsPlaced = true;
                    bubble.ClearAction();
                }
            }
        }

        /// <summary>
        /// The cell size is the smaller of the render width per column and the render height per
        /// row, so the whole grid fits both ways. For example, ratios of 55 and 50 give 50-unit
        /// cells. The grid is then refreshed with the new size.
        /// </summary>
        private void RefreshBubblesScale(int width, int height)
        {
            float aspectWidth = (float)BOARD_RENDER_WIDTH / width;
            float aspectHeight = (float)BOARD_RENDER_HEIGHT / height;

            float resultSize = aspectWidth;
            if (aspectHeight < resultSize)
            {
                resultSize = aspectHeight;
            }

            CalculateScaleFactor(resultSize);
            BoardGrid.CellSize = resultSize;
            BoardGrid.Refresh();
        }

        /// <summary>
        /// Shows a combo text at (612, 480). It fades in over 0.25 s, waits 0.25 s, then rises to y
        /// = 280 over 0.5 s while fading out over 0.75 s, and finally clears CurrentComboInfo. Any
        /// previous trail is told to end. "stellar" gets a yellow trail; "outofword" gets a pink
        /// trail plus stardust bursts at the text's two upper corners.
        /// </summary>
        private void SpawnInfoEffect(string info)
        {
            Sprite effect = new Sprite("gamemodel/text")
            {
                Position = new Vector2(612,480),
                Opacity = 0f,
                SourceRectangle = TEXT_RECTANGLES[info]
            };
            effect.Origin = new Vector2(effect.SourceRectangle.Value.Width, effect.SourceRectangle.Value.Height)/2;
            effect.Opacity = 0;
            effect.AddAction(new EffectCollection(new FadeIn(TimeSpan.FromSeconds(0.25f)), new Delay(TimeSpan.FromSeconds(0.25f)),
                new EffectSpawn(new MoveTo(TimeSpan.FromSeconds(0.5f), new Vector2(612, 280)), 
                    new FadeOut(TimeSpan.FromSeconds(0.75f))),
                new EffectCallMethod(s =>
                {
                    comboInfo.Remove(effect);
                    CurrentComboInfo = null;
                })));
            CurrentComboInfo = effect;
            if (CurrentComboInfoTrail != null)
            {
                CurrentComboInfoTrail.SelfTermTime = 0f;
            }

            if (String.Equals(info, "stellar"))
            {
                CurrentComboInfoTrail = ParticleRenderer.Instance.TriggerEffectInstance(CurrentComboInfo.Position + new Vector2(0, CurrentComboInfo.SourceRectangle.Value.Height / 2), "yellowdust", 1);
            }
            if (String.Equals(info, "outofword"))
            {
                CurrentComboInfoTrail = ParticleRenderer.Instance.TriggerEffectInstance(CurrentComboInfo.Position + new Vector2(0, CurrentComboInfo.SourceRectangle.Value.Height / 2), "pinkdust", 1);
                ParticleRenderer.Instance.TriggerEffectInstance(new Vector2(612, 480) - new Vector2(effect.SourceRectangle.Value.Width/ 2, effect.SourceRectangle.Value.Height / 2), "stardust");
                ParticleRenderer.Instance.TriggerEffectInstance(new Vector2(612, 480) + new Vector2(effect.SourceRectangle.Value.Width / 2, -effect.SourceRectangle.Value.Height / 2), "stardust");
            }
            // A line emitter in the trail is stretched to the text's width so the dust spans the
            // whole word.
            if (CurrentComboInfoTrail != null)
            {
                if (CurrentComboInfoTrail.Parent.ParticleEffect.Emitters.Any(
                            s => s is ProjectMercury.Emitters.LineEmitter))
                {
                    var emit = CurrentComboInfoTrail.Parent.ParticleEffect.Emitters.FirstOrDefault(
                            s => s is ProjectMercury.Emitters.LineEmitter) as ProjectMercury.Emitters.LineEmitter;
                    emit.Length = effect.SourceRectangle.Value.Width;
                }
            }
            AddToComboList(effect);
        }

        /// <summary>
        /// Finished entries are removed. Entries still playing are cut short with a 0.25 s fade and
        /// then removed, so only the newest text stays fully visible.
        /// </summary>
        internal void AddToComboList(Sprite newNode)
        {
            for (int i = 0; i < comboInfo.Count; i++)
            {
                var graphicNode = comboInfo[i];
                if (graphicNode.Effects.All(s => s.IsEnd))
                {
                    comboInfo.Remove(graphicNode);
                }
                else
                {
                    graphicNode.ClearAction();
                    graphicNode.AddAction(new EffectCollection(new FadeOut(TimeSpan.FromSeconds(0.25f)), new EffectCallMethod(s =>
                        {
                            comboInfo.Remove(graphicNode);
                        })));
                }
            }
            comboInfo.Add(newNode);
        }

        /// <summary>
        /// Inclusive bounds on both ends. For rect (2, 0, 4, 4), cell (6, 4) is accepted and (7, 4)
        /// is not.
        /// </summary>
        private bool TutorialClick(Point point, Rectangle rect)
        {
            return point.X >= rect.X && point.Y >= rect.Y
                && point.X <= rect.X + rect.Width && point.Y <= rect.Y + rect.Height;
        }

        /// <summary>
        /// Saves Score plus BonusScore under the player's name, tagged with the difficulty, and
        /// raises the stored highscore if this total beats it.
        /// </summary>
        public void SaveScore()
        {
            game.GetScoreManager(game.GameName).SaveScore(
                new ScoreRecord(AppSettingsManager.SaladSettings.PlayerName, Score+ BonusScore), true, GameDifficulty.ToString());

            AppSettingsManager.AppSettings.Highscore = Math.Max(AppSettingsManager.AppSettings.Highscore,
                Score + BonusScore);
            AppSettingsManager.SaveSettings();
        }

        public override void LoadSettings(Dictionary<string, object> dict)
        {
            bool isRandomMode = (bool) dict["IsRandomMode"];
            GameDifficulty = (GameDifficulty) Convert.ToInt32(dict["GameDifficulty"]);

            // Level games are rebuilt through StartGame, whose reset zeroes tutorialStep and the
            // star flags, so those values are read back afterwards. Restoring the flags keeps star
            // bursts that already fired from replaying. Random games are reset and get a new
            // random board.
            if (!isRandomMode)
            {
                StartGame();
                tutorialStep = Convert.ToInt32(dict["TutorialStep"]);
                firstEffect = (bool)dict["firstEffect"];
                secondEffect = (bool)dict["secondEffect"];
                thirdEffect = (bool)dict["thirdEffect"];
            }
            else
            {
                ResetVariables();
                InitRandomGame();
            }

            // Applied after the reset above, which would otherwise overwrite the first two. A
            // restored game-over skips the block that computes the bonus, so the bonus is stored.
            GameInProgress = (bool) dict["GameInProgress"];
            GameOver = (bool)dict["ShowGameOver"];
            BonusScore = Convert.ToInt32(dict["BonusScore"]);
            if (GameOver)
            {
                // Starting the timer at GAME_OVER_TIME makes Update skip the completion sound,
                // which plays only while the timer is zero, and open the dialog on the next frame.
                gameOverTimer = GAME_OVER_TIME;
            }

            base.LoadSettings(dict);

            // After the base class has loaded its part, the board is compacted in the same way
            // undo does when snapshots remain.
            if (CanUndo)
            {
                MoveDown();
                MoveLeft();
            }
        }

        /// <summary>
        /// The keys must match those read in LoadSettings. IsRandomMode stores the inverse of
        /// IsLevelMode, and the difficulty is stored as an int to match Convert.ToInt32 on load.
        /// </summary>
        public override void SaveSettings(Dictionary<string, object> dict)
        {
            dict["GameInProgress"] = GameInProgress;
            dict["ShowGameOver"] = GameOver;
            dict["BonusScore"] = BonusScore;
            dict["IsRandomMode"] = !IsLevelMode;
            dict["GameDifficulty"] = (int) GameDifficulty;
            dict["TutorialStep"] = tutorialStep;
            dict["firstEffect"] = firstEffect;
            dict["secondEffect"] = secondEffect;
            dict["thirdEffect"] = thirdEffect;
            base.SaveSettings(dict);
        }
    }
}
