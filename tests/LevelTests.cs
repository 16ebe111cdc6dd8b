/*
 * Tests that drive the real game screens by calling their ButtonSelected and OnBackButton methods
 * and by feeding touches and key presses into GameModelUI.Update, then wait on GameHost's run
 * helpers and inspect the board, score and AppSettings. Private and protected members are reached
 * through the reflection helpers F, Set and Call. The board helpers flatten the bubble grid the
 * same way as a level file, so the two can be compared element by element. SetBoard swaps in a
 * hand-made board through the undo restore, and PlayOut clears a board by repeated taps until no
 * move is left.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BubblePop.GameModel;
using BubblePop.Screens;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Salad;
using Xunit;
using static BubblePop.Tests.GameHost;
using static Salad.GameButtonState;

namespace BubblePop.Tests
{
    public class LevelTests
    {
        /// <summary>
        /// Binding flags for public and non-public instance members, shared by F, Set and Call.
        /// </summary>
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        static BubblePopGame G => GameHost.Game;
        static GameModelUI UI => (GameModelUI)G["gameModel"];
        static AppSettings S => AppSettingsManager.AppSettings;

        // Reflection for the protected and private members, looked up the class chain.
        static object F(object o, string n)
        {
            // The loop has no exit test: it climbs BaseType until the name matches, checking
            // fields before properties at each level, so a name that exists nowhere ends in a
            // NullReferenceException once the type becomes null.
            for (var t = o.GetType(); ; t = t.BaseType)
            {
                if (t.GetField(n, All) is FieldInfo f) return f.GetValue(o);
                if (t.GetProperty(n, All) is PropertyInfo p) return p.GetValue(o);
            }
        }
        /// <summary>
        /// Only fields are searched here, not properties, climbing the base types the same way as
        /// F.
        /// </summary>
        static void Set(object o, string n, object v) { var t = o.GetType(); while (t.GetField(n, All) == null) t = t.BaseType; t.GetField(n, All).SetValue(o, v); }
        static object Call(object o, string n, params object[] a)
        {
            var t = o.GetType();
            while (t.GetMethod(n, All | BindingFlags.DeclaredOnly) == null) t = t.BaseType;
            return t.GetMethod(n, All | BindingFlags.DeclaredOnly).Invoke(o, a);
        }
        /// <summary>
        /// Asks the component for a button's state through its non-public GetButtonState, with b as
        /// the button index.
        /// </summary>
        static GameButtonState State(SaladGameComponent c, int b) => Get(() => (GameButtonState)Call(c, "GetButtonState", b));

        /// <summary>
        /// Runs frames until no board check is pending, no animation is on the board and every
        /// bubble is placed, so assertions after a tap see the final board.
        /// </summary>
        static void Settle() => RunUntil(() => !UI.checkBoard && (bool)F(UI, "NoAnimationOnBoard")
            && UI.Bubbles.Cast<Bubble>().All(b => b == null || b.IsPlaced));

        // A finger at a base-space point for one GameModelUI.Update: the game's touch state holds
        // it in screen pixels and the screen maps it through its DrawMode, as a real touch.
        static void Touch(TouchLocationState state, Vector2 at, double seconds = 0) => Do(() =>
        {
            // Base-space point to screen pixels: with Scale 2 and Translate (10, 0), the point (5,
            // 5) becomes (20, 10), which the screen maps back through the same DrawMode.
            var p = at * UI.DrawMode.Scale + UI.DrawMode.Translate;
            // The finger lives in the game's touchCollection field for exactly one Update, and the
            // finally block empties it so later frames see no touch.
            Set(G, "touchCollection", new TouchCollection(new[] { new TouchLocation(7, state, p) }));
            // The second TimeSpan is the elapsed time of this frame, which is how the hold in the
            // undo test adds up to 1.2 s.
            try { UI.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(seconds))); }
            finally { Set(G, "touchCollection", new TouchCollection()); }
        });

        static void Tap(int x, int y)
        {
            // A single Pressed touch at the centre of grid cell (x, y), followed by waiting for
            // the board to come to rest.
            Touch(TouchLocationState.Pressed, Get(() => UI.BoardGrid.GetPositionAt(x, y)));
            Settle();
        }

        static int AdViews()
        {
            var root = MainActivity.Instance.RootLayout;
            // Counts the ad views that are direct children of the activity's root layout.
            return Enumerable.Range(0, root.ChildCount).Count(i => root.GetChildAt(i) is WombatLib.WombatAdView);
        }

        /// <summary>
        /// Cast over a two-dimensional array walks the last index fastest, so the result runs
        /// column by column; an empty cell becomes 0 and a bubble its type number.
        /// </summary>
        static int[] Board() => Get(() => UI.Bubbles.Cast<Bubble>().Select(b => b == null ? 0 : (int)b.Type).ToArray());
        /// <summary>
        /// Reads Content/levels/{pack}x{level}.json and flattens its grid in the same order as
        /// Board, so the two can be compared directly.
        /// </summary>
        static int[] FileBoard(int pack, int level)
        {
            var text = File.ReadAllText(AppContext.BaseDirectory + "Content/levels/" + pack + "x" + level + ".json");
            return Newtonsoft.Json.JsonConvert.DeserializeObject<LevelData>(text).BubbleGrid.Cast<int>().ToArray();
        }

        // Fresh game, tutorial done, all unlocked; the level chosen on the level screen.
        static void OpenLevel(int pack, int level)
        {
            Start();
            Do(() =>
            {
                // Level buttons are zero-based, so level 1 is button 0.
                S.TutorialMode = false; S.UnlockedPack = 5; S.LastSeenPack = 4; S.UnlockedLevel = 100; S.PackId = pack;
                G["levelScreen"].ButtonSelected(level - 1);
            });
            // The screen transition is awaited first, then the board's own animations.
            GameHost.Settle("gameModel");
            Settle();
        }

        // Rows from the top, bottom- and left-aligned, set through the game's undo restore.
        static void SetBoard(params string[] rows) => Do(() =>
        {
            // Rows are given from the top and placed at the bottom: with h = 9 and rows "4", "11",
            // "23", the "4" lands in grid row 6 and "23" in row 8, each starting at column 0.
            int w = UI.BoardGrid.Width, h = UI.BoardGrid.Height;
            var t = new BubbleType[w, h];
            for (int y = 0; y < rows.Length; y++)
                for (int x = 0; x < rows[y].Length; x++)
                    t[x, h - rows.Length + y] = (BubbleType)(rows[y][x] - '0');
            // Emptying the undo stack first means later checks of its count start from zero and
            // cannot undo back to the level's own board.
            UI.UndoStack.Clear();
            UI.BoardFromUndo(new Undo { Width = w, Height = h, BubblesTypes = t, Score = 0 });
        });

        // Taps the first cell with a same-coloured neighbour until none is left.
        static void PlayOut()
        {
            while (true)
            {
                var cell = Get(() =>
                {
                    var b = UI.Bubbles; int w = b.GetLength(0), h = b.GetLength(1);
                    // The scan looks only right and down, which is enough to find any pair; the ?.
                    // lets an empty neighbour compare as unequal.
                    for (int x = 0; x < w; x++)
                        for (int y = 0; y < h; y++)
                            if (b[x, y] != null && ((x + 1 < w && b[x + 1, y]?.Type == b[x, y].Type) || (y + 1 < h && b[x, y + 1]?.Type == b[x, y].Type)))
                                return new Point(x, y);
                    return new Point(-1, -1);
                });
                // (-1, -1) means no pair is left; each tap removes a group, so the loop ends once
                // the board has no move.
                if (cell.X < 0) return;
                Tap(cell.X, cell.Y);
            }
        }

        [Fact]
        public void ChoosePack_TutorialGoesToFirstLevel_UnlockedPacksOpenLevels()
        {
            Start();
            var menu = Screen("mainMenu");
            var packs = (PackScreen)Screen("packScreen");
            Do(() => menu.ButtonSelected(1));
            GameHost.Settle("packScreen");
            // On a fresh profile the first pack button is clickable and the second is greyed.
            Assert.Equal((ClickableNormal, NonClickableGrey), (State(packs, 0), State(packs, 1)));
            Do(() => packs.ButtonSelected(0));
            GameHost.Settle("gameModel");
            // In tutorial mode the first pack goes straight to pack 1, level 1, whose board is 11
            // wide.
            Assert.Equal((1, 1, 11), Get(() => (S.PackId, S.LevelId, UI.BoardGrid.Width)));

            Do(() =>
            {
                S.TutorialMode = false; S.UnlockedPack = 2; S.LastSeenPack = 1; S.UnlockedLevel = 21;
                S.PlayerInfo["1x1"] = new PlayerData { StarCounter = 3 };
                S.PlayerInfo["1x2"] = new PlayerData { StarCounter = 2 };
                // Game-screen button 0 leads back to the main menu.
                UI.ButtonSelected(0);
            });
            GameHost.Settle("mainMenu");
            Do(() => menu.ButtonSelected(1));
            GameHost.Settle("packScreen");
            Assert.Equal((ClickableNormal, NonClickableGrey), (State(packs, 1), State(packs, 2)));
            // The stars of pack 1 add up to 3 from level 1x1 plus 2 from level 1x2, giving 5.
            Assert.Equal(5, Get(() => packs.GetStarsForPack(1)));
            Do(() => packs.ButtonSelected(1));
            GameHost.Settle("levelScreen");
            // Pack button 1 opens the level screen for pack id 2, one more than the index.
            Assert.Equal(2, Get(() => S.PackId));
            Do(() => G["levelScreen"].OnBackButton());
            GameHost.Settle("packScreen");
            Do(() => packs.OnBackButton());
            GameHost.Settle("mainMenu");
        }

        [Fact]
        public void ChooseLevel_UnlockedWithStars_LoadsItsFile()
        {
            Start();
            var levels = Screen("levelScreen");
            Do(() =>
            {
                S.TutorialMode = false; S.UnlockedLevel = 3; S.PackId = 1;
                S.PlayerInfo["1x2"] = new PlayerData { StarCounter = 2 };
                G.StartTransition("levelScreen");
            });
            GameHost.Settle("levelScreen");
            // With UnlockedLevel 3, buttons 0 to 2 can be clicked and button 3 cannot.
            Assert.Equal((ClickableNormal, NonClickableNormal), (State(levels, 2), State(levels, 3)));
            // Button 1 is level 2, which has two stars saved.
            Assert.Equal("levelscreen/twostar", Get(() => levels.DrawMode.Buttons[1].ButtonTex));
            Assert.Equal("levelscreen/disabledlevelbutton", Get(() => levels.DrawMode.Buttons[3].ButtonTex));
            Do(() => levels.ButtonSelected(2));
            GameHost.Settle("gameModel");
            Assert.Equal(FileBoard(1, 3), Board());
            RunFor(0.3); // the game screen draws the level
            Do(() => G.StartTransition("levelScreen"));
            GameHost.Settle("levelScreen");
            // Index 20 is one past the twenty level buttons and leads to the pack screen.
            Do(() => levels.ButtonSelected(20));
            GameHost.Settle("packScreen");
        }

        [Fact]
        public void PlayLevel_PopsGroupsColumnsFallAndClose()
        {
            OpenLevel(1, 1);
            Tap(0, 5); // the violet band under the red top-left block
            // The first group has 22 bubbles, and the score equals CountScores for that count, 2 ×
            // 22² = 968.
            Assert.Equal(Get(() => (int)Call(UI, "CountScores", 22)), Get(() => UI.Score));
            Assert.Equal((null, BubbleType.Red), Get(() => (UI.Bubbles[0, 1]?.Type, UI.Bubbles[0, 2]?.Type)));
            Tap(0, 8); // all reds, now joined: columns 0 and 1 empty and close left
            // The joined reds add 2048 = 2 × 32², so that group holds 32 bubbles.
            Assert.Equal(968 + 2048, Get(() => UI.Score));
            Assert.Equal(BubbleType.Green, Get(() => UI.Bubbles[0, 8].Type));
            Assert.Null(Get(() => UI.Bubbles[9, 8]));
        }

        [Fact]
        public void Tutorial_FreshProfile_GatedTapsRunIntoLevelTwoThenEnds()
        {
            Start();
            Do(() => G["mainMenu"].ButtonSelected(1));
            GameHost.Settle("packScreen");
            Do(() => G["packScreen"].ButtonSelected(0));
            GameHost.Settle("gameModel");
            var start = Board();
            // While the tutorial highlights cells, taps elsewhere must leave the board unchanged.
            Tap(1, 6); Tap(10, 5); // outside the highlighted cells
            Assert.Equal(start, Board());
            Tap(10, 4); Tap(5, 4); Tap(0, 5); Tap(0, 8);
            // After the first tutorial board is cleared, the game moves on to level 2, whose board
            // is 19 wide.
            RunUntil(() => S.LevelId == 2 && UI.BoardGrid.Width == 19);
            Assert.True(Get(() => S.TutorialMode));
            start = Board();
            Tap(6, 2);
            Assert.Equal(start, Board());
            Tap(13, 2); Tap(6, 2); Tap(2, 12);
            Assert.True(Get(() => S.TutorialMode));
            PlayOut();
            // Playing level 2 to the end switches tutorial mode off.
            Assert.False(Get(() => S.TutorialMode));
            RunUntil(() => UI.gameOverDialog.Visible);
            // Level 2 is finished with three stars and unlocks level 3.
            Assert.Equal((3, 3), Get(() => (S.PlayerInfo["1x2"].StarCounter, S.UnlockedLevel)));
            // Game-over button 2 is Next, which loads level 3 from its file.
            Do(() => UI.gameOverDialog.ButtonSelected(2));
            RunUntil(() => !UI.gameOverDialog.Visible);
            Assert.Equal(FileBoard(1, 3), Board());
        }

        [Fact]
        public void Undo_ButtonAndCtrlZ_HoldToRestartConfirms()
        {
            OpenLevel(1, 1);
            var start = Board();
            Tap(0, 5);
            Assert.NotEqual(start, Board());
            // Game-screen button 1 is undo: the board and the score go back to the start.
            Do(() => UI.ButtonSelected(1));
            Assert.Equal(start, Board());
            Assert.Equal(0, Get(() => UI.Score));

            Tap(0, 5);
            Do(() =>
            {
                // Ctrl+Z is set through the game's keyboardState field for one Update, then the
                // field is set back to an empty state.
                Set(G, "keyboardState", new KeyboardState(Keys.LeftControl, Keys.Z));
                UI.Update(new GameTime(TimeSpan.Zero, TimeSpan.Zero));
                Set(G, "keyboardState", new KeyboardState());
            });
            Assert.Equal(start, Board());

            Tap(0, 5); Tap(0, 8);
            // At this point one ad view is in the layout.
            Assert.Equal(1, AdViews());
            var undo = Get(() => UI.DrawMode.Buttons[1].Center);
            Touch(TouchLocationState.Pressed, undo);
            // One Pressed touch and twelve Moved touches of 0.1 s each make a 1.2 s hold on the
            // undo button, which opens a restart confirmation instead of a single undo.
            for (int i = 0; i < 12; i++)
                Touch(TouchLocationState.Moved, undo, 0.1); // held down for 1.2 s
            Assert.IsType<ConfirmDialog>(Get(() => UI.ActiveChild));
            Assert.Equal(0, AdViews()); // the native banner would cover the dialog
            // The dialog is given time to finish appearing before its button is pressed.
            RunFor(0.8);
            Do(() => UI.ActiveChild.ButtonSelected(0));
            Assert.Equal(start, Board());
            // Confirming the restart brings back the level's board, with no score and an empty
            // undo history.
            Assert.Equal((0, 0), Get(() => (UI.Score, UI.UndoStack.Count)));
        }

        [Fact]
        public void LeaveAndContinue_SameBoardBack()
        {
            OpenLevel(1, 1);
            Tap(0, 5);
            var board = Board();
            Do(() => UI.ButtonSelected(0));
            GameHost.Settle("mainMenu");
            // Main-menu button 4 is Continue, clickable once a game was left unfinished.
            Assert.Equal(ClickableNormal, State(Screen("mainMenu"), 4));
            // The second pass checks that the same board and score come back after a pause and
            // restart from the saved settings.
            for (int run = 0; run < 2; run++)
            {
                Do(() => G["mainMenu"].ButtonSelected(4));
                GameHost.Settle("gameModel");
                Assert.Equal(board, Board());
                Assert.Equal(968, Get(() => UI.Score));
                Do(() => UI.OnBackButton());
                GameHost.Settle("mainMenu");
                // The app is paused and started again: the game comes back from the saved settings.
                GameHost.Pause();
                Start(false);
            }
        }

        [Fact]
        public void LevelComplete_StarsCountUpSavedUnlocked_ReplayAndNext()
        {
            OpenLevel(1, 1);
            // Only level 1 is unlocked, so finishing it must raise the unlock to 2.
            Do(() => S.UnlockedLevel = 1);
            PlayOut();
            RunUntil(() => UI.gameOverDialog.Visible);
            var dialog = UI.gameOverDialog;
            int total = Get(() => UI.Score + UI.BonusScore);
            Assert.True(total >= Get(() => UI.CurrentLevel.ThreeStar));
            // The dialog's progressScore counts up frame by frame; the stars and the high score
            // are checked once it reaches the total.
            RunUntil(() => (int)F(dialog, "progressScore") == total, 10);
            Assert.Equal((3, total, 2), Get(() => (S.PlayerInfo["1x1"].StarCounter, S.PlayerInfo["1x1"].HighScore, S.UnlockedLevel)));

            // Game-over button 1 replays the level from its file with the score reset.
            Do(() => dialog.ButtonSelected(1)); // replay
            RunUntil(() => !dialog.Visible);
            Assert.Equal(FileBoard(1, 1), Board());
            Assert.Equal(0, Get(() => UI.Score));

            // The last level of a pack: Next opens the pack screen with the next pack unlocked.
            Do(() => { S.UnlockedPack = 1; S.LevelId = 20; UI.StartGame(); });
            // Two same-coloured bubbles stacked in column 0, so one tap clears the board and ends
            // the level.
            SetBoard("1", "1");
            Tap(0, Get(() => UI.BoardGrid.Height) - 1);
            RunUntil(() => dialog.Visible);
            // With twenty levels a pack, finishing level 20 of pack 1 unlocks pack 2 and level 21.
            Assert.Equal((2, 21), Get(() => (S.UnlockedPack, S.UnlockedLevel)));
            Do(() => dialog.ButtonSelected(2));
            GameHost.Settle("packScreen");

            // A restart without a fresh profile keeps the stars and the unlocked pack.
            Start(false); // the progress was saved
            Assert.Equal((3, 2), Get(() => (S.PlayerInfo["1x1"].StarCounter, S.UnlockedPack)));
        }

        [Fact]
        public void NextAfterLastLevel_CongratsThenClassic()
        {
            OpenLevel(5, 20);
            SetBoard("1", "1");
            Tap(0, Get(() => UI.BoardGrid.Height) - 1);
            RunUntil(() => UI.gameOverDialog.Visible);
            // Next after level 20 of pack 5 goes to the main menu, where a congratulations dialog
            // opens.
            Do(() => UI.gameOverDialog.ButtonSelected(2));
            GameHost.Settle("mainMenu");
            var menu = Screen("mainMenu");
            RunUntil(() => menu.ActiveChild is CongratsDialog);
            RunFor(0.8);
            Do(() => menu.ActiveChild.ButtonSelected(0));
            RunUntil(() => menu.ActiveChild is DifficultyDialog);
            // Confirming it opens the difficulty choice with classic mode set.
            Assert.True(Get(() => S.ClassicMode));
        }

        [Fact]
        public void Groups_TwoOrMoreSameColourPop_GravityPacksColumns()
        {
            OpenLevel(1, 1);
            int h = Get(() => UI.BoardGrid.Height);
            // From the bottom row up: "23" in row h-1, "11" in row h-2 and "4" in row h-3, all
            // from column 0.
            SetBoard("4", "11", "23");
            Tap(1, h - 1); // a lone bubble
            // A lone bubble does not pop: no score and no undo entry.
            Assert.Equal((0, 0), Get(() => (UI.Score, UI.UndoStack.Count)));
            Tap(1, h - 2); // a pair side by side
            // A pair scores 2 × 2² = 8.
            Assert.Equal(8, Get(() => UI.Score));
            // The 4 falls from row h-3 to h-2 above the 2 in column 0, and the 1 in column 1 goes,
            // leaving the 3 at the bottom: 0-4-2-0-3.
            Assert.Equal("0-4-2-0-3", Get(() => string.Join("-", new[] { (0, 3), (0, 2), (0, 1), (1, 2), (1, 1) }.Select(c => (int)(UI.Bubbles[c.Item1, h - c.Item2]?.Type ?? 0)))));
            // 4 over 2 beside a 3 has no same-coloured neighbours, so the game is over.
            Assert.True(Get(() => (bool)Call(UI, "CheckGameOverGame")));
            SetBoard("3", "34");
            // Two 3s stacked in column 0 are still a move.
            Assert.False(Get(() => (bool)Call(UI, "CheckGameOverGame")));
        }

        [Theory]
        [InlineData(0, 10000)]
        [InlineData(1, 8705)]
        [InlineData(7, 3785)]
        public void EndBonus_HalvesEveryFiveLeft_RoundedDownToFive(int left, int bonus)
        {
            OpenLevel(1, 1);
            // Two 3s in column 0 and a bottom row of 1 and 2 alternating, left bubbles long; after
            // the 3s pop, exactly left bubbles remain with no pair between them.
            SetBoard("3", "3" + string.Concat(Enumerable.Range(0, left).Select(i => i % 2 == 0 ? "1" : "2")));
            Tap(0, Get(() => UI.BoardGrid.Height) - 1);
            RunUntil(() => UI.GameOver);
            // The expected values fit 10000 × 0.5^(left/5), rounded down to a multiple of five:
            // for 7 left, 0.5^1.4 ≈ 0.379 gives 3789, which becomes 3785.
            Assert.Equal(bonus, Get(() => UI.BonusScore));
        }

        [Fact]
        public void CountScores_TwiceTheSquare()
        {
            Start();
            // 2 × n²: 2 gives 8, 7 gives 98, 12 gives 288.
            Assert.Equal(new[] { 8, 98, 288 }, Get(() => new[] { 2, 7, 12 }.Select(n => (int)Call(UI, "CountScores", n)).ToArray()));
        }

        [Fact]
        public void Progress_StarsOnlyRise_UnlocksOnlyRise()
        {
            OpenLevel(1, 5);
            Do(() =>
            {
                S.PlayerInfo["1x5"].StarCounter = 3; S.PlayerInfo["1x5"].HighScore = 99999;
                UI.Score = 1; UI.BonusScore = 0;
                // A score of 1 against a saved three stars and 99999 must leave both unchanged.
                UI.gameOverDialog.CalculateStars();
            });
            Assert.Equal((3, 99999), Get(() => (S.PlayerInfo["1x5"].StarCounter, S.PlayerInfo["1x5"].HighScore)));
            Do(() => { S.UnlockedLevel = 1; S.UnlockedPack = 1; Call(UI, "SaveLevelProgress"); });
            // The unlocked level is (pack − 1) × 20 + level + 1: finishing 1x5 gives 6.
            Assert.Equal((6, 1), Get(() => (S.UnlockedLevel, S.UnlockedPack)));
            Do(() => { S.PackId = 3; S.LevelId = 20; Call(UI, "SaveLevelProgress"); });
            // Finishing 3x20 gives 2 × 20 + 20 + 1 = 61 and unlocks pack 4.
            Assert.Equal((61, 4), Get(() => (S.UnlockedLevel, S.UnlockedPack)));
            Do(() => { S.PackId = 1; S.LevelId = 2; Call(UI, "SaveLevelProgress"); });
            // Finishing an earlier level does not lower either value.
            Assert.Equal((61, 4), Get(() => (S.UnlockedLevel, S.UnlockedPack)));
        }

        [Fact]
        public void LevelFiles_AllLoad_ThresholdsRise_BoardsSettled_TutorialShapes()
        {
            Start();
            for (int pack = 1; pack <= 5; pack++)
                for (int level = 1; level <= 20; level++)
                {
                    // Loads each level through the game's own LoadLevelFromFile, with the pack and
                    // level ids it reads from the settings.
                    var d = Get(() => { S.PackId = pack; S.LevelId = level; return (LevelData)Call(UI, "LoadLevelFromFile"); });
                    string id = pack + "x" + level;
                    // The star thresholds must be positive and strictly rising.
                    Assert.True(0 < d.OneStar && d.OneStar < d.TwoStar && d.TwoStar < d.ThreeStar, id);
                    Assert.Equal((d.Width, d.Height), (d.BubbleGrid.GetLength(0), d.BubbleGrid.GetLength(1)));
                    for (int x = 0; x < d.Width; x++)
                    {
                        for (int y = 0; y < d.Height; y++)
                            Assert.True(d.BubbleGrid[x, y] >= 0 && d.BubbleGrid[x, y] <= 8 && (y == 0 || d.BubbleGrid[x, y - 1] == 0 || d.BubbleGrid[x, y] != 0), id + " column " + x);
                        // A column with a bubble in its bottom row needs one in the bottom row of
                        // the column to its left, so no empty column sits left of a filled one.
                        Assert.True(x == 0 || d.BubbleGrid[x - 1, d.Height - 1] != 0 || d.BubbleGrid[x, d.Height - 1] == 0, id + " gap at " + x);
                    }
                    if (id == "1x1") Assert.True(d.Width >= 11 && d.Height >= 9);
                    if (id == "1x2")
                    {
                        Assert.True(d.Width >= 19 && d.Height >= 15);
                        // Level 1x2 must have bubbles in these cells, a staircase in columns 15 to
                        // 18.
                        foreach (var (x, y) in new[] { (15, 5), (15, 6), (16, 6), (15, 7), (16, 7), (17, 7), (15, 8), (16, 8), (17, 8), (18, 8) })
                            Assert.NotEqual(0, d.BubbleGrid[x, y]);
                    }
                }
        }
    }
}
