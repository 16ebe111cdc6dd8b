/*
 * Sets up the game: it registers the screens, queues every texture, font, sound and song for
 * loading, and adds two loader callbacks that start WombatLib and restore saved state.
 * LoadSavedGame runs as the last load step. It reads settings and high scores, prepares particles
 * and the background, and opens either the saved game screen or the main menu. On deactivation or
 * exit, OnDeactivated writes three things back to the settings store for LoadSavedGame to read on
 * the next launch: the in-progress game, whether that game was on screen, and the high scores.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework.Content;
using Salad;

using Wombat;

using Color = Microsoft.Xna.Framework.Color;
using Microsoft.Xna.Framework.Graphics;


using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using BubblePop.GameModel.Particles;

namespace BubblePop
{
    public class BubblePopGame : SaladGame
    {
        public static bool BUBBLE_POP_STAR = true;
        /// <summary>
        /// The full load list, filled in the constructor and handed to AssetHelper.Initialize at
        /// its end.
        /// </summary>
        private List<Asset> Assets;

        public BubblePopGame()
            : base("BubblePop", DisplayOrientation.LandscapeLeft | DisplayOrientation.LandscapeRight, Color.Black, Color.White)
        {
            // Components are added in slide order: a screen later in the list enters from the right.
            AddLoadingScreenComponent(new LoadingScreen(this));
            AddSaladComponent("mainMenu", new MainMenu(this));
            AddSaladComponent("packScreen", new Screens.PackScreen(this));
            AddSaladComponent("levelScreen", new Screens.LevelsScreen(this));
            AddSaladComponent("gameModel", new GameModel.GameModelUI(this));

            // The title and first background show on the loading screen, so they load first;
            // every other picture in the content folder follows.
            Assets = new List<Asset>
            {
                new Asset("title", AssetType.Texture, LoadType.PreLoad),
                new Asset("background0", AssetType.Texture, LoadType.PreLoad),
            };
            // Textures are found by scanning the content folder on disk, so every PNG under it is
            // loaded, however deep it is nested.
            string contentFolder = System.IO.Path.Combine(AppContext.BaseDirectory, Content.RootDirectory);
            foreach (string file in System.IO.Directory.GetFiles(contentFolder, "*.png", System.IO.SearchOption.AllDirectories))
            {
                // Names are relative to the content folder, with no extension and with forward
                // slashes, so a file at bubbles\red.png under the folder becomes "bubbles/red".
                string name = System.IO.Path.ChangeExtension(System.IO.Path.GetRelativePath(contentFolder, file), null).Replace('\\', '/');
                // These two were already added above as preloads, and adding them here would list
                // them twice.
                if (name != "title" && name != "background0")
                    Assets.Add(new Asset(name, AssetType.Texture));
            }
            foreach (string font in new[] { "fonts/derza22", "fonts/derza32", "fonts/derza56", "fonts/derza76" })
                Assets.Add(new Asset(font, AssetType.Font));
            foreach (string sound in new[] { "button", "pop1", "pop2", "pop3", "powerup1", "powerup2", "powerup3", "levelcomplete", "star" })
                Assets.Add(new Asset("sounds/" + sound, AssetType.SoundEffect));
            Assets.Add(new Asset("sounds/menusong", AssetType.Song));
            Assets.Add(new Asset("sounds/gamesong", AssetType.Song));
            // Callback assets run a method during loading instead of loading a file.
            Assets.Add(new Asset(SetupWombat));
            // Last, so that AssetHelper.Loaded only turns true once the saved settings are in.
            Assets.Add(new Asset(LoadSavedGame));
            AssetHelper.Initialize(this, Content, Assets);
        }

        protected override void OnActivated(Object sender, EventArgs args)
        {
            base.OnActivated(sender, args);
            // The indexer result is null-checked before the cast.
            if (this["mainMenu"] != null)
                ((MainMenu)this["mainMenu"]).ShowingRateTask = false;
        }

        protected override void OnExiting(Object sender, ExitingEventArgs args)
        {
            base.OnExiting(sender, args);

            // Exiting goes through the same save path as losing focus.
            OnDeactivated(sender, args);
        }

        protected override void OnDeactivated(object sender, EventArgs args)
        {
            base.OnDeactivated(sender, args);
            // Until loading completes, the saved settings have not been read, so nothing is
            // written.
            if (!AssetHelper.Loaded)
                return;

            AppSettingsManager.AppSettings.StartOnGameScreen = false;
            // Both are reset first, so a saved game from an earlier session is not kept when no
            // game is active now.
            AppSettingsManager.AppSettings.CurrentGameData.Clear();
            BubblePop.GameModel.GameModelUI gameModel = (BubblePop.GameModel.GameModelUI) this["gameModel"];
            // The game is saved if its screen is showing or if a game is still in progress behind
            // another screen. The flag is set only in the first case, so the next launch reopens
            // the game screen only if it was visible.
            if ((gameModel.Enabled && gameModel.Visible) || gameModel.GameInProgress)
            {
                gameModel.SaveSettings(AppSettingsManager.AppSettings.CurrentGameData);
                if (gameModel.Enabled && gameModel.Visible)
                    AppSettingsManager.AppSettings.StartOnGameScreen = true;
            }

            // Creates the dictionary the score manager writes into when none was loaded.
            if (AppSettingsManager.AppSettings.LocalHighScoreData == null)
                AppSettingsManager.AppSettings.LocalHighScoreData = new Dictionary<string, object>();
            GetScoreManager(GameName).SaveSettings(AppSettingsManager.AppSettings.LocalHighScoreData);
            AppSettingsManager.SaveSettings();
        }

        static void LoadSavedGame(SaladGame game, ContentManager content)
        {
            bool transitionDone = false;
            // Settings must load first, because the score manager and the game model both read
            // from AppSettings.
            AppSettingsManager.LoadSettings();
            game.GetScoreManager(game.GameName).LoadSettings(AppSettingsManager.AppSettings.LocalHighScoreData);

            InitializeGlobSystems(game, content);
            game.SetBackgroundImage("background0");
            game.SoundsEngine.CheckForMusic();

            try
            {
                GameModel.GameModelUI gameModelObj = (GameModel.GameModelUI) game["gameModel"];
                // The saved game data is cleared once it is restored, so it is applied only once.
                gameModelObj.LoadSettings(AppSettingsManager.AppSettings.CurrentGameData);
                AppSettingsManager.AppSettings.CurrentGameData.Clear();
                if (AppSettingsManager.AppSettings.StartOnGameScreen)
                {
                    game.StartTransition("gameModel");
                    transitionDone = true;
                    // Reset so that the next launch does not jump to the game screen unless
                    // OnDeactivated sets the flag again.
                    AppSettingsManager.AppSettings.StartOnGameScreen = false;
                }
            }
            catch (Exception) { }

            // Any exception while restoring the game leaves transitionDone false, so the main menu
            // opens instead.
            if (!transitionDone)
                game.StartTransition("mainMenu");
            // Five starter scores are seeded only when the table is empty, so existing scores are
            // never replaced.
            if (game.GetScoreManager(game.GameName).GetLocalScoreCount() == 0)
            {
                game.GetScoreManager(game.GameName).SaveScore(
                new ScoreRecord("Einstein", 1000), false, new String[] { });
                game.GetScoreManager(game.GameName).SaveScore(
                new ScoreRecord("Bubbles", 200), false, new String[] { });
                game.GetScoreManager(game.GameName).SaveScore(
                new ScoreRecord("Fizz", 300), false, new String[] { });
                game.GetScoreManager(game.GameName).SaveScore(
                new ScoreRecord("Pip", 400), false, new String[] { });
                game.GetScoreManager(game.GameName).SaveScore(
                new ScoreRecord("Sudsy", 500), false, new String[] { });

            }
        }

        /// <summary>
        /// Runs as a load step, so the library starts while the loading screen is up.
        /// </summary>
        static void SetupWombat(SaladGame game, ContentManager content)
        {
            Wombat.WombatLib.Initialize("YOUR_WOMBAT_APP_KEY");
        }

        static void InitializeGlobSystems(SaladGame game, ContentManager contentManager)
        {
            // The renderer is initialized with the game before it loads its content from the
            // manager.
            ParticleRenderer.Instance.Initialize(game);
            ParticleRenderer.Instance.LoadContent(contentManager);
        }

    }
}
