/*
 * Tests the game's Salad layer against the shared game that GameHost starts, with GameHost.Do and
 * GameHost.Get running actions on the game thread. They cover how draw modes fit the window and
 * map touches, the order and progress of staged asset loading, the settings file round trip and
 * its fallback to defaults, high score ranking and persistence, and turning an undo record into
 * text and back. Tests that change shared state, such as the main menu's draw modes or the
 * settings environment variable, put it back in finally blocks so later tests see the game as it
 * was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BubblePop.GameModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using Salad;
using Xunit;

namespace BubblePop.Tests
{
    public class SaladTests
    {
        [Fact]
        public void DrawMode_FitsWindow_TouchMappingIsInverse()
        {
            GameHost.Start();
            var menu = GameHost.Screen("mainMenu");
            // The window size is read through GameHost.Get so that the read happens on the game
            // thread.
            Rectangle window = GameHost.Get(() => GameHost.Game.Window.ClientBounds);
            int w = window.Width, h = window.Height;
            // The first mode is twice the window's height, the second twice its width, and the
            // third doubles both sides, so only the third keeps the window's aspect ratio.
            var tall = new DrawMode(w, 2 * h);
            var wide = new DrawMode(2 * w, h);
            var same = new DrawMode(2 * w, 2 * h);
            List<DrawMode> own = menu.AllDrawModes;
            try
            {
                menu.AllDrawModes = new List<DrawMode> { tall, wide, same };
                // SetupDrawMode works out Scale and Translate for every mode in the list and picks
                // the menu's DrawMode, so it has to run after the list is replaced.
                GameHost.Do(() => GameHost.Game.SetupDrawMode(menu));
                // Pillarbox: scaled by height, centred across; letterbox: scaled by width, centred down.
                Assert.Equal((new Vector2(0.5f), new Vector2(w / 4f, 0)), (tall.Scale, tall.Translate));
                // For a 2w by h mode, scale is min(w/2w, h/h) = 0.5, so the drawing is h/2 tall
                // and the spare h/2 is split above and below, giving an offset of h/4.
                Assert.Equal((new Vector2(0.5f), new Vector2(0, h / 4f)), (wide.Scale, wide.Translate));
                // A 2w by 2h mode at scale 0.5 fills the window exactly, so it needs no offset.
                Assert.Equal((new Vector2(0.5f), Vector2.Zero), (same.Scale, same.Translate));
                Assert.Same(same, menu.DrawMode); // the closest aspect ratio wins

                // The point at 30% across and 70% down lies inside the drawn area of both the tall
                // mode (x from w/4 to 3w/4) and the wide mode (y from h/4 to 3h/4).
                var screen = new Vector2(w * 0.3f, h * 0.7f);
                var before = new Vector2(10, 20);
                // Setting the private touchCollection by reflection gives GetRawTouchState a fixed
                // touch without real input, and the touch carries a previous location so that both
                // positions get mapped.
                typeof(SaladGame).GetField("touchCollection", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(GameHost.Game,
                    new TouchCollection(new[] { new TouchLocation(1, TouchLocationState.Moved, screen, TouchLocationState.Pressed, before) }));
                foreach (DrawMode mode in new[] { tall, wide })
                {
                    // GetRawTouchState maps screen touches into the mode's draw coordinates, and
                    // mode.Transform maps them back, so a round trip within 0.01 shows the two are
                    // inverses.
                    TouchLocation touch = GameHost.Game.GetRawTouchState(mode)[0];
                    Assert.True(touch.TryGetPreviousLocation(out TouchLocation previous));
                    Assert.True(Vector2.Distance(screen, Vector2.Transform(touch.Position, mode.Transform)) < 0.01f);
                    Assert.True(Vector2.Distance(before, Vector2.Transform(previous.Position, mode.Transform)) < 0.01f);
                }
            }
            finally
            {
                menu.AllDrawModes = own;
                GameHost.Do(() => GameHost.Game.SetupDrawMode(menu));
            }
        }

        [Fact]
        public void AssetHelper_LoadsPreloadFirstThenListOrder_DemandOnce()
        {
            GameHost.Start();
            // The game's private asset list ends with a load step whose method is LoadSavedGame,
            // so the saved game loads only after every other asset.
            var assets = (List<Asset>)typeof(BubblePopGame).GetField("Assets", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(GameHost.Game);
            Assert.Equal("LoadSavedGame", assets.Last().Load.Method.Name);

            // Each load step records its name and the PercentLoaded value it sees while it runs.
            var steps = new List<(string, float)>();
            GameHost.Do(() =>
            {
                // Initialize replaces the queue with this list, and the Demand item stays out of
                // it, so five items are queued and each one is worth 20%.
                AssetHelper.Initialize(GameHost.Game, GameHost.Game.Content, new List<Asset>
                {
                    new Asset("nobutton", AssetType.Texture),
                    new Asset((g, c) => steps.Add(("first", AssetHelper.PercentLoaded))),
                    new Asset("yesbutton", AssetType.Texture, LoadType.PreLoad),
                    new Asset("snaptile", AssetType.Texture, LoadType.Demand),
                    new Asset("fonts/derza22", AssetType.Font),
                    new Asset((g, c) => steps.Add(("last", AssetHelper.PercentLoaded))),
                });
                Assert.False(AssetHelper.DoneFirstLoad);
                Assert.Equal(0, AssetHelper.PercentLoaded);
                Assert.False(AssetHelper.LoadOne()); // the PreLoad picture
                Assert.True(AssetHelper.DoneFirstLoad);
                Assert.Equal(20, AssetHelper.PercentLoaded);
                // Traced load order: the PreLoad picture (20), then nobutton, then "first", which
                // sees 2 of 5 done (40), then the font, then "last", which sees 4 of 5 done (80).
                // A step therefore reads the percent before it counts itself.
                while (!AssetHelper.LoadOne()) { }
                Assert.True(AssetHelper.Loaded);
                Assert.Equal(100, AssetHelper.PercentLoaded);
                // Once everything is loaded, further calls keep returning true.
                Assert.True(AssetHelper.LoadOne());

                // Steps run in list order after the pictures before them; the Demand item is not queued.
                Assert.Equal(new[] { ("first", 40f), ("last", 80f) }, steps);
                // snaptile was not queued, so Demand loads it now, and the second Demand hands
                // back the same texture object.
                AssetHelper.Demand("snaptile");
                var texture = AssetHelper.GetTexture("snaptile");
                Assert.NotNull(texture);
                AssetHelper.Demand("snaptile");
                Assert.Same(texture, AssetHelper.GetTexture("snaptile"));
            });
        }

        [Fact]
        public void Settings_RoundTripThroughFile_DefaultsOtherwise()
        {
            // The caller's value is saved so that the finally block can restore it.
            string own = Environment.GetEnvironmentVariable("BUBBLEPOP_SETTINGS");
            // A directory named with a fresh GUID makes sure no settings file exists at the start,
            // and the cleanup deletes only this test's files.
            string path = Path.Combine(Path.GetTempPath(), "bubblepop-salad-" + Guid.NewGuid(), "settings.xml");
            Environment.SetEnvironmentVariable("BUBBLEPOP_SETTINGS", path);
            try
            {
                AppSettingsManager.LoadSettings(); // no file: defaults
                Assert.True(AppSettingsManager.AppSettings.TutorialMode);
                Assert.Equal(0, AppSettingsManager.AppSettings.GamesPlayed);

                AppSettingsManager.AppSettings.GamesPlayed = 7;
                AppSettingsManager.AppSettings.CurrentGameData["undo"] = new List<string> { "1,1,0,3" };
                // Dictionaries saved as null come back empty after a load.
                AppSettingsManager.AppSettings.PlayerInfo = null;
                AppSettingsManager.AppSettings.LocalHighScoreData = null;
                AppSettingsManager.SaladSettings.PlayerName = "Ann";
                // The player id is captured here to check that it survives the round trip
                // unchanged.
                string id = AppSettingsManager.SaladSettings.PlayerId;
                AppSettingsManager.SaveSettings();
                // Replacing the in-memory settings means the values checked next can only come
                // from the file.
                AppSettingsManager.AppSettings = new AppSettings();
                AppSettingsManager.LoadSettings();
                Assert.Equal(7, AppSettingsManager.AppSettings.GamesPlayed);
                Assert.Equal(new List<string> { "1,1,0,3" }, AppSettingsManager.AppSettings.CurrentGameData["undo"]);
                Assert.Equal(("Ann", id), (AppSettingsManager.SaladSettings.PlayerName, AppSettingsManager.SaladSettings.PlayerId));
                Assert.Empty(AppSettingsManager.AppSettings.PlayerInfo); // null dictionaries are repaired
                Assert.Empty(AppSettingsManager.AppSettings.LocalHighScoreData);

                string saved = File.ReadAllText(path);
                Assert.Contains(">1</Version>", saved);
                // A file whose Version is 2 and a file that is not settings at all are both
                // rejected, so each load falls back to defaults and also resets the player name to
                // "Player".
                foreach (string text in new[] { saved.Replace(">1</Version>", ">2</Version>"), "not settings" })
                {
                    File.WriteAllText(path, text);
                    AppSettingsManager.LoadSettings();
                    Assert.Equal(0, AppSettingsManager.AppSettings.GamesPlayed);
                    Assert.Equal("Player", AppSettingsManager.SaladSettings.PlayerName);
                    Assert.Empty(AppSettingsManager.AppSettings.CurrentGameData);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("BUBBLEPOP_SETTINGS", own);
                // The recursive delete removes both the saved file and the directory the save
                // created.
                Directory.Delete(Path.GetDirectoryName(path), true);
            }
        }

        [Fact]
        public void HighScores_RankedByScore_TiesInSavedOrder()
        {
            // The name "SaladTests" keeps this table apart from the game's "BubblePop" table.
            var scores = new HighScoreManager("SaladTests");
            foreach (var (name, score) in new[] { ("a", 50), ("b", 80), ("c", 50), ("d", 100), ("e", 50) })
                scores.SaveScore(new ScoreRecord(name, score), false);
            var table = new List<ScoreRecord>();
            // Ranked by score the entries run d100, b80, a50, c50, e50, with the three ties kept
            // in saved order, so starting at rank 1 and taking 3 gives b, a, c.
            Assert.True(scores.GetLocalScores(1, 3, table));
            Assert.Equal("bac", string.Concat(table.Select(r => r.Name)));
            // Each saved score carries the local player's id.
            Assert.Equal(AppSettingsManager.SaladSettings.PlayerId, table[0].PlayerId);
            // With five entries the ranks run 0 to 4, so starting at 5 finds nothing and returns
            // false.
            Assert.False(scores.GetLocalScores(5, 3, table));

            var dict = new Dictionary<string, object>();
            // SaveSettings writes the table into the dictionary, and a fresh manager with the same
            // name rebuilds the full ranking from it, including the order of the ties.
            scores.SaveSettings(dict);
            var loaded = new HighScoreManager("SaladTests");
            loaded.LoadSettings(dict);
            loaded.GetLocalScores(0, 10, table);
            Assert.Equal("dbace", string.Concat(table.Select(r => r.Name)));
        }

        [Fact]
        public void Undo_RoundTripsThroughText()
        {
            var types = Enum.GetValues<BubbleType>();
            var board = new BubbleType[3, 3];
            // The board is filled row by row, with i / 3 as the row and i % 3 as the column,
            // cycling through the bubble types.
            for (int i = 0; i < 9; i++)
                board[i / 3, i % 3] = types[i % types.Length];
            // The second case is the edge of an empty 0 by 0 board with a zero score.
            foreach (var undo in new[] { new Undo { Width = 3, Height = 3, Score = 12345, BubblesTypes = board },
                                         new Undo { Width = 0, Height = 0, Score = 0, BubblesTypes = new BubbleType[0, 0] } })
            {
                string text = undo.ToString();
                Assert.NotEmpty(text);
                Assert.DoesNotContain("~", text);
                Undo back = Undo.FromString(text);
                // Width, height and score must survive the text round trip, and so must every cell
                // of the board.
                Assert.Equal((undo.Width, undo.Height, undo.Score), (back.Width, back.Height, back.Score));
                Assert.Equal(undo.BubblesTypes, back.BubblesTypes);
            }
        }
    }
}
