/*
 * Tests for the main menu's options, help and review buttons, the review prompts, and the saving
 * and restoring of settings and games across a pause or exit and a restart. Taps go through
 * ButtonSelected on the menu, its dialogs and the game screen, and results are read from the
 * settings file text, from the AppSettings values, from MediaPlayer and sound-effect states, and
 * from the intents recorded in Context.StartedIntents. A save is forced either by GameHost.Pause
 * or by calling the game's non-public OnExiting through reflection. Boards are changed through
 * Undo strings and BoardFromUndo, and a game's saved form is compared as the dictionary that
 * GameModelUI.SaveSettings fills.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.Widget;
using BubblePop.GameModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;
using Salad;
using Xunit;

namespace BubblePop.Tests
{
    public class OptionsTests
    {
        /// <summary>
        /// Prefixes matched against the data of started intents, one for the review page and one
        /// for the list of more games.
        /// </summary>
        const string Review = "market://details?id=com.example.bubblepop", MoreGames = "market://search?q=pub:";
        static BubblePopGame G => GameHost.Game;
        static MainMenu Menu => (MainMenu)G["mainMenu"];
        static GameModelUI Model => (GameModelUI)G["gameModel"];
        static AppSettings App => AppSettingsManager.AppSettings;

        // Android pauses the game when another activity starts or the player leaves; the game has no other way in.
        static void Exit() => GameHost.Do(() => typeof(BubblePopGame).GetMethod("OnExiting", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(G, new object[] { G, new ExitingEventArgs() }));

        static int Intents(string prefix)
        {
            // Counts, under a lock on the shared list, the started intents whose data begins with
            // the prefix; intents with no data are not counted.
            lock (Context.StartedIntents)
                return Context.StartedIntents.Count(i => i.Data != null && i.Data.ToString().StartsWith(prefix));
        }

        /// <summary>
        /// Names of the bubbles on the board; the tests read the "blind" part of these names as
        /// showing whether shapes are drawn inside bubbles.
        /// </summary>
        static string[] BubbleNames() => GameHost.Get(() => Model.Bubbles.Cast<Bubble>().Where(b => b != null).Select(b => b.Name).ToArray());
        /// <summary>
        /// Runs SaveSettings into a new dictionary, so two saved games can be compared whole with
        /// Assert.Equal.
        /// </summary>
        static Dictionary<string, object> Saved() => GameHost.Get(() => { var d = new Dictionary<string, object>(); Model.SaveSettings(d); return d; });
        /// <summary>
        /// The tests look for fragments such as "SFXEnabled&gt;false&lt;" in this text, so each
        /// toggle must be written to the file at once.
        /// </summary>
        static string SettingsText() => File.ReadAllText(GameHost.SettingsFile);

        static void StartLevelGame()
        {
            // Levels, then the first pack, which on a fresh profile opens the tutorial's first
            // level.
            GameHost.Do(() => Menu.ButtonSelected(MainMenu.LEVELS_BUTTON));
            GameHost.Settle("packScreen");
            GameHost.Do(() => G["packScreen"].ButtonSelected(0));
            GameHost.Settle("gameModel");
        }

        [Fact]
        public void Options_ShapesSoundMusic_ToggledAndSaved()
        {
            GameHost.Start();
            StartLevelGame();
            // A fresh profile draws shapes inside the bubbles.
            Assert.All(BubbleNames(), n => Assert.StartsWith("bubbles/blind/", n));
            GameHost.Do(() => Model.OnBackButton());
            GameHost.Settle("mainMenu");
            GameHost.Do(() => Menu.ButtonSelected(MainMenu.OPTIONS_BUTTON));
            var options = GameHost.Active;
            Assert.Equal(MediaState.Playing, GameHost.Get(() => MediaPlayer.State));

            // Options buttons 2, 3 and 4 toggle shapes, sound effects and music, and each toggle
            // is saved to the settings file straight away.
            GameHost.Do(() => options.ButtonSelected(2));
            Assert.Contains("ShowShapesInBubbles>false<", SettingsText());

            GameHost.Do(() => options.ButtonSelected(3));
            Assert.Contains("SFXEnabled>false<", SettingsText());
            GameHost.Do(() => G.SoundsEngine.PlaySoundEffect("sounds/pop1"));
            // With sound effects off, playing a sound leaves its instance stopped.
            Assert.Equal(SoundState.Stopped, GameHost.Get(() => AssetHelper.GetSoundEffectInstance("sounds/pop1", 0).State));

            GameHost.Do(() => options.ButtonSelected(4));
            Assert.Contains("MusicEnabled>false<", SettingsText());
            // Music off pauses the MediaPlayer, and turning it back on resumes playing.
            Assert.Equal(MediaState.Paused, GameHost.Get(() => MediaPlayer.State));
            GameHost.Do(() => options.ButtonSelected(4));
            Assert.Contains("MusicEnabled>true<", SettingsText());
            Assert.Equal(MediaState.Playing, GameHost.Get(() => MediaPlayer.State));

            GameHost.Do(() => options.ButtonSelected(3));
            GameHost.Do(() => G.SoundsEngine.PlaySoundEffect("sounds/pop1"));
            Assert.Equal(SoundState.Playing, GameHost.Get(() => AssetHelper.GetSoundEffectInstance("sounds/pop1", 0).State));

            // The shapes follow on the next show of the game screen.
            GameHost.Do(() => options.ButtonSelected(0));
            GameHost.Do(() => Menu.ButtonSelected(MainMenu.CONTINUE_BUTTON));
            GameHost.Settle("gameModel");
            Assert.All(BubbleNames(), n => Assert.DoesNotContain("blind", n));
        }

        [Fact]
        public void Options_MusicOff_NoSongStartsOnTheNextScreen()
        {
            GameHost.Start();
            GameHost.Do(() => Menu.ButtonSelected(MainMenu.OPTIONS_BUTTON));
            var options = GameHost.Active;
            GameHost.Do(() => options.ButtonSelected(4));
            StartLevelGame();
            // With music switched off, starting a game must not start a song.
            Assert.NotEqual(MediaState.Playing, GameHost.Get(() => MediaPlayer.State));
        }

        [Fact]
        public void Help_ShowsInstructionsOverGame_BackRemovesThem()
        {
            GameHost.Start();
            var root = MainActivity.Instance.RootLayout;
            // Collects the text views that are direct children of the activity's root layout.
            Func<TextView[]> texts = () => GameHost.Get(() => Enumerable.Range(0, root.ChildCount).Select(root.GetChildAt).OfType<TextView>().ToArray());
            Assert.Empty(texts());
            GameHost.Do(() => Menu.ButtonSelected(MainMenu.HELP_BUTTON));
            var help = GameHost.Active;
            Assert.IsType<Screens.InstructionsScreen>(help);
            // Help adds exactly one text view, attached to the window.
            var shown = Assert.Single(texts());
            Assert.Contains("How to Play", shown.Text);
            Assert.True(shown.IsAttachedToWindow);

            // Back closes the help screen and removes its view from the layout.
            GameHost.Do(() => help.OnBackButton());
            Assert.Null(GameHost.Get(() => Menu.ActiveChild));
            Assert.Empty(texts());
            Assert.False(shown.IsAttachedToWindow);
        }

        [Fact]
        public void RateAndMoreGames_StartMarketIntentsOnce_FlagSaved()
        {
            GameHost.Start();
            int reviews = Intents(Review), more = Intents(MoreGames);
            GameHost.Do(() => Menu.ButtonSelected(MainMenu.REVIEW_BUTTON));
            // A second press does not start a second review intent once the game is marked as
            // reviewed.
            GameHost.Do(() => Menu.ButtonSelected(MainMenu.REVIEW_BUTTON));
            Assert.Equal(reviews + 1, Intents(Review));
            Assert.True(App.ReviewedGameAlready);

            GameHost.Do(() => Menu.ButtonSelected(MainMenu.OPTIONS_BUTTON));
            // Options button 1 opens the more-games page.
            GameHost.Do(() => Menu.ActiveChild.ButtonSelected(1));
            Assert.Equal(more + 1, Intents(MoreGames));

            // The reviewed flag survives a pause and restart.
            GameHost.Pause();
            GameHost.Start(false);
            Assert.True(App.ReviewedGameAlready);
        }

        [Theory]
        [InlineData(5, false, true)]
        [InlineData(10, false, true)]
        [InlineData(0, false, false)]
        [InlineData(6, false, false)]
        [InlineData(5, true, false)]
        public void ReviewPrompt_OnMenu_EveryFifthGameUntilReviewed(int gamesPlayed, bool reviewed, bool shown)
        {
            GameHost.Start();
            GameHost.Do(() =>
            {
                App.GamesPlayed = gamesPlayed;
                App.ReviewedGameAlready = reviewed;
                // Disabling and enabling the menu runs its enable logic again with the new counts.
                Menu.Enabled = false;
                Menu.Enabled = true;
            });
            // From the test data, the prompt shows at 5 and 10 games but not at 0 or 6, and never
            // once the game is reviewed.
            Assert.Equal(shown, GameHost.Get(() => Menu.ActiveChild is Screens.ReviewDialog));
        }

        [Fact]
        public void ReviewDialog_YesOpensMarketOnceUntilActivated_PackScreenAsksOnce()
        {
            GameHost.Start();
            int reviews = Intents(Review);
            // With all packs unlocked, opening the pack screen brings up its review dialog and
            // marks it as shown.
            GameHost.Do(() => App.UnlockedPack = 5);
            GameHost.Do(() => Menu.ButtonSelected(MainMenu.LEVELS_BUTTON));
            GameHost.Settle("packScreen");
            GameHost.RunUntil(() => G["packScreen"].ActiveChild != null);
            var pack = (Screens.PackScreen)G["packScreen"];
            Assert.Same(pack.reviewDialog, GameHost.Active);
            Assert.True(App.ShownReviewOnPackScreen);
            // No: the pack screen does not ask again.
            GameHost.Do(() => pack.reviewDialog.ButtonSelected(1));
            GameHost.RunFor(0.3);
            Assert.Null(GameHost.Get(() => pack.ActiveChild));
            Assert.False(App.ReviewedGameAlready);

            // ChildFadeIn shows the dialog again so that its Yes button, index 0, can be pressed.
            GameHost.Do(() => pack.reviewDialog.ChildFadeIn());
            GameHost.Do(() => pack.reviewDialog.ButtonSelected(0));
            Assert.Equal(reviews + 1, Intents(Review));
            Assert.True(App.ReviewedGameAlready);
            Assert.Null(GameHost.Get(() => pack.ActiveChild));
            // While the market is showing a second Yes opens nothing more.
            GameHost.Do(() => { pack.reviewDialog.ChildFadeIn(); pack.reviewDialog.ButtonSelected(0); });
            Assert.Equal(reviews + 1, Intents(Review));

            GameHost.Pause();
            GameHost.Start(false);
            Assert.True(App.ShownReviewOnPackScreen && App.ReviewedGameAlready);
        }

        [Fact]
        public void SaveOnExit_RestoreAtStart_OnGameScreen()
        {
            GameHost.Start();
            StartLevelGame();
            // A move: the board before it goes on the undo stack, the top bubble of a column goes.
            var before = Saved();
            GameHost.Do(() =>
            {
                // The saved board is parsed, and a board parsed from its string form is pushed as
                // the undo entry.
                var undo = Undo.FromString((string)before["BubbleGrid"]);
                Model.UndoStack.Push(Undo.FromString(undo.ToString()));
                // x is the first column with more than one bubble, and y is its topmost bubble,
                // which is removed so the board keeps at least one bubble in that column.
                int x = Enumerable.Range(0, undo.Width).First(i => Enumerable.Range(0, undo.Height).Count(j => undo.BubblesTypes[i, j] != BubbleType.None) > 1);
                int y = Enumerable.Range(0, undo.Height).First(j => undo.BubblesTypes[x, j] != BubbleType.None);
                undo.BubblesTypes[x, y] = BubbleType.None;
                undo.Score = 40;
                Model.BoardFromUndo(undo);
                App.PlayerInfo["1x1"].StarCounter = 2;
                App.UnlockedPack = 3;
                AppSettingsManager.SaladSettings.SFXEnabled = false;
                // Adds a local high score, which must also survive the exit.
                G.GetScoreManager("BubblePop").SaveScore(new ScoreRecord("Me", 777), false);
            });
            var game = Saved();
            // A move was made, so the saved game has a non-empty undo history.
            Assert.NotEqual("", (string)game["Undo"]);
            Exit();

            GameHost.Start(false);
            GameHost.Settle("gameModel");
            // The restored game must save exactly as it did before the exit.
            Assert.Equal(game, Saved());
            Assert.True(Model.GameInProgress);
            Assert.Equal(2, App.PlayerInfo["1x1"].StarCounter);
            Assert.Equal(3, App.UnlockedPack);
            Assert.False(AppSettingsManager.SaladSettings.SFXEnabled);
            var scores = new List<ScoreRecord>();
            GameHost.Do(() => G.GetScoreManager("BubblePop").GetLocalScores(0, 10, scores));
            // The restored list of local scores has six entries, among them the one added above.
            Assert.Equal(6, scores.Count);
            Assert.Contains(scores, s => s.Name == "Me" && s.Score == 777);

            // Paused away from the game screen, the game comes back behind the menu.
            GameHost.Do(() => Model.OnBackButton());
            GameHost.Settle("mainMenu");
            GameHost.Pause();
            GameHost.Start(false);
            // Restarting after a pause on the menu returns to the main menu, with the unfinished
            // game still held.
            Assert.Equal("mainMenu", G.TransitionSource);
            Assert.True(Model.GameInProgress);
            Assert.Equal(game, Saved());
        }

        [Fact]
        public void SavedAtGameOver_ComesBackAtGameOver_NotCountedAgain()
        {
            GameHost.Start();
            GameHost.Do(() => { App.TutorialMode = false; App.ClassicMode = false; Model.StartGame(); G.StartTransition("gameModel"); });
            GameHost.Settle("gameModel");
            // One bubble left: no move remains.
            GameHost.Do(() =>
            {
                // Uses Saved0 because this code already runs inside a GameHost.Do block.
                var undo = Undo.FromString((string)Saved0()["BubbleGrid"]);
                // A new array leaves every cell at its default value, with one red bubble at the
                // bottom left.
                undo.BubblesTypes = new BubbleType[undo.Width, undo.Height];
                undo.BubblesTypes[0, undo.Height - 1] = BubbleType.Red;
                Model.BoardFromUndo(undo);
            });
            GameHost.RunUntil(() => Model.ActiveChild is GameOverDialog);
            // Reaching game over counts one game played.
            Assert.Equal(1, App.GamesPlayed);
            int total = GameHost.Get(() => Model.Score + Model.BonusScore);
            GameHost.Pause();

            GameHost.Start(false);
            GameHost.Settle("gameModel");
            GameHost.RunUntil(() => Model.ActiveChild is GameOverDialog);
            GameHost.RunFor(0.5);
            // Coming back at the game-over dialog must not count the game a second time or change
            // its score.
            Assert.Equal(1, App.GamesPlayed);
            Assert.True(Model.GameOver);
            Assert.False(Model.GameInProgress);
            Assert.Equal(total, GameHost.Get(() => Model.Score + Model.BonusScore));
        }

        /// <summary>
        /// Same as Saved but without the GameHost.Get wrapper, for use inside Do and Get blocks.
        /// </summary>
        static Dictionary<string, object> Saved0() { var d = new Dictionary<string, object>(); Model.SaveSettings(d); return d; }

        [Theory]
        [InlineData(false, GameDifficulty.Hard)]
        [InlineData(true, GameDifficulty.Easy)]
        public void SavedGame_RoundTrip_BoardScoreAndUndoHistory(bool classic, GameDifficulty difficulty)
        {
            GameHost.Start();
            var saved = GameHost.Get(() =>
            {
                App.TutorialMode = false;
                App.ClassicMode = classic;
                App.LevelId = 4;
                Model.GameDifficulty = difficulty;
                Model.StartGame();
                // Two undo entries with scores 12 and 30 are pushed, then the board itself is set
                // with score 55.
                var board = Undo.FromString((string)Saved0()["BubbleGrid"]);
                board.Score = 12;
                Model.UndoStack.Push(Undo.FromString(board.ToString()));
                board.Score = 30;
                Model.UndoStack.Push(Undo.FromString(board.ToString()));
                board.Score = 55;
                Model.BoardFromUndo(board);
                return Saved0();
            });
            var loaded = GameHost.Get(() =>
            {
                // Starting a game with the opposite mode and Normal difficulty makes sure the
                // values checked below come from the load.
                App.ClassicMode = !classic;
                Model.GameDifficulty = GameDifficulty.Normal;
                Model.StartGame();
                App.ClassicMode = classic;
                // Classic mode is set back before loading, so the saved game is read under the
                // mode it was saved in.
                Model.LoadSettings(saved);
                return Saved0();
            });
            Assert.Equal(saved, loaded);
            Assert.Equal(2, Model.UndoStack.Count);
            // Peek returns the last pushed entry, the one with score 30.
            Assert.Equal(30, Model.UndoStack.Peek().Score);
            Assert.Equal(55, Model.Score);
            Assert.Equal(difficulty, Model.GameDifficulty);
        }

        [Theory]
        [InlineData("missing")]
        [InlineData("unreadable")]
        [InlineData("other version")]
        [InlineData("null dictionaries")]
        public void SettingsFile_Bad_StartsFromDefaults(string kind)
        {
            GameHost.Start();
            // Saves a profile that differs from the defaults, so a reset back to the defaults can
            // be seen.
            GameHost.Do(() => { App.UnlockedPack = 4; App.TutorialMode = false; AppSettingsManager.SaveSettings(); });
            string text = SettingsText();
            if (kind == "missing")
                File.Delete(GameHost.SettingsFile);
            else if (kind == "unreadable")
                File.WriteAllText(GameHost.SettingsFile, text.Substring(0, text.Length / 2));
            else if (kind == "other version")
                File.WriteAllText(GameHost.SettingsFile, text.Replace("<Version>" + AppSettings.CUR_UPDATE + "<", "<Version>99<"));
            else
            {
                // Removes the CurrentGameData, PlayerInfo and LocalHighScoreData elements, whether
                // written self-closing or with content; the backreference \1 makes the closing tag
                // match the opening name.
                File.WriteAllText(GameHost.SettingsFile, System.Text.RegularExpressions.Regex.Replace(text,
                    "<(CurrentGameData|PlayerInfo|LocalHighScoreData)[^>]*?(/>|>.*?</\\1>)", "", System.Text.RegularExpressions.RegexOptions.Singleline));
                Assert.DoesNotContain("PlayerInfo", SettingsText());
            }

            GameHost.Do(AppSettingsManager.LoadSettings);
            bool defaults = kind != "null dictionaries";
            // Missing, cut-short and other-version files reset to the defaults, pack 1 and
            // tutorial on, while a file lacking only the dictionaries keeps its other values.
            Assert.Equal(defaults ? 1 : 4, App.UnlockedPack);
            Assert.Equal(defaults, App.TutorialMode);
            // In every case the dictionaries and the current game data exist after loading.
            Assert.NotNull(App.CurrentGameData);
            Assert.NotNull(App.PlayerInfo);
            Assert.NotNull(App.LocalHighScoreData);
        }
    }
}
