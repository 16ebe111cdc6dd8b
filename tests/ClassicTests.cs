/*
 * Drives the classic game end to end on GameHost's game thread: start a fresh game, pick a
 * difficulty, force a game over on a tiny board, then check the score dialog, the local score
 * table and the in-memory ScoreBoard. Game state is read or changed only through GameHost.Do, Get
 * or RunUntil conditions, and private dialog fields are read by reflection. Names are typed by
 * swapping Console.In, which the keyboard prompt reads on a worker thread. ScoreBoard is static,
 * so rows from earlier tests stay on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BubblePop.GameModel;
using BubblePop.Screens;
using Salad;
using Stubs.ScoreServer;
using Xunit;

namespace BubblePop.Tests
{
    public class ClassicTests
    {
        /// <summary>
        /// Read afresh on each use, so after GameHost.Start they reach the new game's screens and
        /// score manager, never the disposed one's.
        /// </summary>
        static GameModelUI Model => (GameModelUI)GameHost.Game["gameModel"];
        static MainMenu Menu => (MainMenu)GameHost.Game["mainMenu"];
        static HighScoreManager Scores => GameHost.Game.GetScoreManager(GameHost.Game.GameName);

        // A player past the tutorial picks Classic and a difficulty in the dialog.
        static void StartClassic(int difficultyButton)
        {
            GameHost.Start();
            GameHost.Do(() => AppSettingsManager.AppSettings.TutorialMode = false);
            GameHost.Do(() => Menu.ButtonSelected(MainMenu.CLASSIC_BUTTON));
            GameHost.RunUntil(() => Menu.ActiveChild is DifficultyDialog);
            // Taken into a local before Do, because reading Active inside the lambda would queue
            // work on the game thread and wait for it from that same thread, which never returns.
            var dialog = GameHost.Active;
            GameHost.Do(() => dialog.ButtonSelected(difficultyButton));
            GameHost.Settle("gameModel");
        }

        // Ends the classic game on a two-bubble board without a group, the score so far given.
        static GameOverDialog GameOver(int score)
        {
            GameHost.Do(() =>
            {
                // A 2 by 1 grid holding colours 1 and 2, so no two neighbours match and the game
                // ends with two bubbles left.
                Model.LoadLevel(new LevelData { Width = 2, Height = 1, BubbleGrid = new int[,] { { 1 }, { 2 } } });
                Model.Score = score;
            });
            GameHost.RunUntil(() => Model.gameOverDialog.Visible && Model.ActiveChild == Model.gameOverDialog);
            return Model.gameOverDialog;
        }

        // Types a line on the keyboard prompt of the given dialog's rename button.
        static void Rename(SaladGameComponent dialog, int button, string line, string expected)
        {
            var stdin = Console.In;
            // The keyboard prompt reads Console.In on a worker thread, so the line is put in place
            // before the button opens the prompt.
            var typed = new StringReader(line + "\n");
            Console.SetIn(typed);
            try
            {
                GameHost.Do(() => dialog.ButtonSelected(button));
                // Holds once the line is consumed and the name matches; a cancelled or fully
                // cleaned line leaves the name unchanged, so it holds as soon as that line is
                // read. Console.In is restored only afterwards.
                GameHost.RunUntil(() => typed.Peek() == -1 && AppSettingsManager.SaladSettings.PlayerName == expected, 5);
            }
            finally { Console.SetIn(stdin); }
        }

        static List<ScoreRecord> Local() => GameHost.Get(() =>
        {
            var rows = new List<ScoreRecord>();
            Scores.GetLocalScores(0, 100, rows);
            return rows;
        });

        // Read on the game thread (inside RunUntil conditions, or through GameHost.Get)
        static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        static HighScoreDialog OpenHighScores()
        {
            GameHost.Do(() => Menu.ButtonSelected(MainMenu.OPTIONS_BUTTON));
            GameHost.RunUntil(() => Menu.ActiveChild is OptionsDialog);
            var options = GameHost.Active;
            GameHost.Do(() => options.ButtonSelected(5));
            GameHost.RunUntil(() => options.ActiveChild is HighScoreDialog);
            return (HighScoreDialog)GameHost.Active;
        }

        [Fact]
        public void Classic_DifficultyStartsRandomBoard()
        {
            StartClassic(1);
            Assert.True(AppSettingsManager.AppSettings.ClassicMode);
            Assert.False(GameHost.Get(() => Model.IsLevelMode));
            Assert.Equal(GameDifficulty.Normal, Model.GameDifficulty);
            Assert.True(Model.GameInProgress);
            // Every cell of the 27 by 20 Normal board holds a bubble, 540 in all.
            Assert.Equal(27 * 20, GameHost.Get(() => Model.Bubbles.Cast<Bubble>().Count(b => b != null)));
        }

        [Theory]
        [InlineData(0, 20, 15, 4)]
        [InlineData(1, 27, 20, 4)]
        [InlineData(2, 27, 20, 5)]
        public void DifficultyDialog_EachChoice_BoardSizeAndColours(int button, int width, int height, int colours)
        {
            StartClassic(button);
            GameHost.Do(() =>
            {
                Assert.Equal(width, Model.BoardGrid.Width);
                Assert.Equal(height, Model.BoardGrid.Height);
                // The distinct colours on the full board, sorted; five colours must give 1 to 5,
                // so each appears and none beyond.
                var types = Model.Bubbles.Cast<Bubble>().Select(b => (int)b.Type).Distinct().OrderBy(t => t).ToArray();
                Assert.Equal(Enumerable.Range(1, colours), types);
            });
        }

        [Fact]
        public void ClassicGameOver_RenameReplaySavesScore()
        {
            StartClassic(0);
            var dialog = GameOver(1500);
            // Two bubbles left: bonus floor(10000 / 2^0.4) = 7578, down to 7575.
            Assert.Equal(7575, Model.BonusScore);
            // The dialog counts up to 1500 + 7575 = 9075, and the wait ends only when that
            // animation is done, within 10 seconds.
            GameHost.RunUntil(() => dialog.CurrentAnimState == AnimState.Done && Field<int>(dialog, "progressScore") == 9075, 10);
            // Button 3 renames; spaces, the ë and the punctuation are dropped and ZoBobSmithJones
            // is cut to its first 12 letters.
            Rename(dialog, 3, "  Zoë,Bob|Smith;Jones ", "ZoBobSmithJo");

            GameHost.Do(() => dialog.ButtonSelected(4)); // classic replay
            var rows = Local();
            Assert.Equal(6, rows.Count);
            Assert.Equal(("ZoBobSmithJo", 9075), (rows[0].Name, rows[0].Score));
            Assert.Equal(9075, AppSettingsManager.AppSettings.Highscore);
            Assert.False(dialog.Visible && Model.ActiveChild == dialog);
            Assert.True(Model.GameInProgress);
            Assert.Equal(20, Model.BoardGrid.Width);
            string me = AppSettingsManager.SaladSettings.PlayerId;
            // The global submission can land after the replay, so its row is awaited and matched
            // by player id, since the static board also holds rows from other tests.
            GameHost.RunUntil(() => ScoreBoard.Query("BubblePop", 0, 1000, null).Rows.Any(r => r.PlayerId == me && r.Score == 9075), 5);
        }

        [Fact]
        public void GameOver_HomeOrBack_SavesScoreAndGoesToMenu()
        {
            StartClassic(0);
            GameHost.Do(() => AppSettingsManager.AppSettings.Highscore = 99999);
            var dialog = GameOver(0);
            GameHost.Do(() => dialog.OnBackButton());
            GameHost.Settle("mainMenu");
            Assert.False(Model.GameInProgress);
            // A score of 0 plus the 7575 bonus, under the name a fresh profile starts with.
            Assert.Contains(Local(), r => r.Score == 7575 && r.Name == "Player");
            // The high score only rises.
            Assert.Equal(99999, AppSettingsManager.AppSettings.Highscore);
        }

        [Fact]
        public void LocalTable_RankedTiesInOrder_RoundTripsThroughSettingsFile()
        {
            GameHost.Start();
            // Seeded on a fresh profile, ranked by score.
            Assert.Equal(new[] { 1000, 500, 400, 300, 200 }, Local().Select(r => r.Score));
            GameHost.Do(() =>
            {
                Scores.SaveScore(new ScoreRecord("A", 400), false);
                Scores.SaveScore(new ScoreRecord("B", 400), false);
                Scores.SaveScore(new ScoreRecord("C", 2000), false);
            });
            var before = Local().Select(r => r.Name + r.Score).ToArray();
            // A and B tie with the seeded Pip at 400 and land after it, in the order they were
            // saved.
            Assert.Equal(new[] { "C2000", "Einstein1000", "Sudsy500", "Pip400", "A400", "B400", "Fizz300", "Bubbles200" }, before);
            var window = new List<ScoreRecord>();
            // With eight rows, a window starting at index 8 is past the end and the call returns
            // false.
            Assert.False(GameHost.Get(() => Scores.GetLocalScores(8, 5, window)));

            // Saved on pause through LocalHighScoreData; a restart loads it and does not seed again.
            GameHost.Pause();
            // false keeps the same settings file, so the new game reads what the pause wrote.
            GameHost.Start(false);
            Assert.Equal(before, Local().Select(r => r.Name + r.Score));
        }

        [Fact]
        public void DefaultSeeds_OnlyOnEmptyTable()
        {
            GameHost.Start();
            GameHost.Do(() =>
            {
                // Replaces the local table with one row; SaveSettings puts it into
                // LocalHighScoreData and AppSettingsManager.SaveSettings writes the file the
                // restart reads.
                Scores.LoadSettings(new Dictionary<string, object> { { "BubblePop", new List<ScoreRecord> { new ScoreRecord("Me", 5) } } });
                Scores.SaveSettings(AppSettingsManager.AppSettings.LocalHighScoreData);
                AppSettingsManager.SaveSettings();
            });
            GameHost.Start(false);
            Assert.Equal(new[] { "Me" }, Local().Select(r => r.Name));
        }

        [Fact]
        public void HighScores_LocalGlobalFindMeRename()
        {
            GameHost.Start();
            string me = AppSettingsManager.SaladSettings.PlayerId;
            for (int i = 0; i < 8; i++)
                ScoreBoard.Submit("BubblePop", "other" + i, "Other", 1000000 + i);
            GameHost.Do(() => { Model.Score = 3; Model.SaveScore(); });
            for (int i = 0; i < 3; i++)
                ScoreBoard.Submit("BubblePop", "low" + i, "Low", 2);
            var dialog = OpenHighScores();

            // The top window of the global board, ranked.
            GameHost.RunUntil(() => Field<string>(dialog, "scoreError") == null && Field<List<ScoreRecord>>(dialog, "drawScores").Count == 5);
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, Field<List<ScoreRecord>>(dialog, "drawScores").Select(r => r.Rank));
            Assert.Equal(1000007, Field<List<ScoreRecord>>(dialog, "drawScores")[0].Score);
            Assert.Equal(6, Local().Count);
            Assert.Equal(1000, Local()[0].Score);

            // Find me: the window centred on the player's row.
            GameHost.Do(() => dialog.ButtonSelected(0));
            GameHost.RunUntil(() => Field<int>(dialog, "topIndex") > 0 && Field<List<ScoreRecord>>(dialog, "drawScores").Count == 5);
            var rows = Field<List<ScoreRecord>>(dialog, "drawScores");
            Assert.Equal(me, rows[2].PlayerId);
            // topIndex is the window's 0-based start, so its third row has rank topIndex + 3.
            Assert.Equal(Field<int>(dialog, "topIndex") + 3, rows[2].Rank);

            Rename(dialog, 1, "Bob", "Bob");
            GameHost.Do(() => dialog.OnBackButton());
            GameHost.RunUntil(() => Menu.ActiveChild.ActiveChild == null);
        }

        [Fact]
        public void HighScoreRename_CleansTheName()
        {
            GameHost.Start();
            var dialog = OpenHighScores();
            Rename(dialog, 1, "  Zoë;Bob  ", "ZoBob");
            Rename(dialog, 1, "ABCDEFGHIJKLMNOP", "ABCDEFGHIJKL");
            // Nothing left after cleaning, or an empty line: the name stays.
            Rename(dialog, 1, " ëë,| ", "ABCDEFGHIJKL");
            Rename(dialog, 1, "", "ABCDEFGHIJKL");
            // The last two lines leave the name unchanged, so Rename returned as soon as they were
            // read; this lets the game act on them before the final check.
            GameHost.RunFor(0.5);
            Assert.Equal("ABCDEFGHIJKL", AppSettingsManager.SaladSettings.PlayerName);
        }

        [Fact]
        public void HighScores_ServerError_ShownInsteadOfGlobalRows()
        {
            GameHost.Start();
            // Static, so the finally below clears it for the tests that follow.
            ScoreBoard.Error = "Server unreachable";
            try
            {
                var dialog = OpenHighScores();
                GameHost.RunUntil(() => Field<string>(dialog, "scoreError") == "Server unreachable");
                GameHost.RunFor(0.3);
                Assert.Empty(Field<List<ScoreRecord>>(dialog, "drawScores"));
            }
            finally { ScoreBoard.Error = null; }
        }
    }
}
