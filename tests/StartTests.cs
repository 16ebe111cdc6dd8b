using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BubblePop.GameModel;
using BubblePop.Utils;
using BubblePop.Utils.Actions;
using Microsoft.Xna.Framework;
using Salad;
using Xunit;
using Xunit.Abstractions;

// The desktop start runs Game.Run, which MonoGame does not survive after an earlier game in the
// same process was disposed; so its collection runs first.
[assembly: TestCollectionOrderer("BubblePop.Tests.ByName", "BubblePop.Tests")]

namespace BubblePop.Tests
{
    public class ByName : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections)
        {
            return collections.OrderBy(c => c.DisplayName, StringComparer.Ordinal);
        }
    }

    [Collection("0 desktop start")]
    public class DesktopStartTests
    {
        [Fact]
        public void DesktopStart_LoadsThenShowsMainMenu()
        {
            GameHost.Do(GameHost.Stop);
            MainActivity.Instance = null;
            Environment.SetEnvironmentVariable("BUBBLEPOP_SETTINGS", System.IO.Path.GetTempFileName() + ".xml");
            // The desktop start blocks in Game.Run until the game exits, so it runs on the game
            // thread while this one watches.
            Task run = Task.Run(() => GameHost.Do(() => Program.Main()));
            var instance = typeof(Game).GetProperty("Instance", BindingFlags.NonPublic | BindingFlags.Static);
            BubblePopGame game = null;
            float firstPercent = -1;
            var end = DateTime.Now.AddSeconds(30);
            while (DateTime.Now < end && !(game != null && AssetHelper.Loaded && game.TransitionSource == "mainMenu" && !game.IsTransitioning))
            {
                // The content view is set once the game is made, right before it runs.
                if (MainActivity.Instance?.RootLayout?.IsAttachedToWindow == true)
                    game = instance.GetValue(null) as BubblePopGame;
                if (game != null && firstPercent < 0)
                    firstPercent = AssetHelper.PercentLoaded;
                Thread.Sleep(10);
            }
            try
            {
                Assert.NotNull(game);
                Assert.True(firstPercent < 100);
                Assert.Equal(100, AssetHelper.PercentLoaded);
                Assert.Equal("mainMenu", game.TransitionSource);
                Assert.True(game["mainMenu"].Enabled && game["mainMenu"].Visible);
                Assert.False(game["loadingScreen"].Visible);
                // LoadSavedGame ran: it seeds the local table on a fresh profile.
                Assert.Equal(5, game.GetScoreManager("BubblePop").GetLocalScoreCount());
                Assert.True(MainActivity.Instance.RootLayout.IsAttachedToWindow);
            }
            finally
            {
                game?.Exit();
                Assert.True(run.Wait(TimeSpan.FromSeconds(20)));
                GameHost.Game = game; // disposed by the next start

            }
        }

    }

    public class StartTests
    {
        [Fact]
        public void BackButton_OnEachScreen()
        {
            GameHost.Start();
            var menu = (MainMenu)GameHost.Screen("mainMenu");
            GameHost.Do(() => menu.ButtonSelected(1));
            GameHost.Settle("packScreen");

            // Pack screen -> menu.
            GameHost.Do(() => GameHost.Game["packScreen"].OnBackButton());
            GameHost.Settle("mainMenu");

            // Level screen -> pack screen.
            GameHost.Do(() => GameHost.Game.StartTransition("levelScreen"));
            GameHost.Settle("levelScreen");
            GameHost.Do(() => GameHost.Game["levelScreen"].OnBackButton());
            GameHost.Settle("packScreen");

            // Game -> menu, keeping the game.
            GameHost.Do(() => GameHost.Game["packScreen"].ButtonSelected(0));
            GameHost.Settle("gameModel");
            GameHost.Do(() => GameHost.Game["gameModel"].OnBackButton());
            GameHost.Settle("mainMenu");
            Assert.True(GameHost.Get(() => ((GameModelUI)GameHost.Game["gameModel"]).GameInProgress));

            // A dialog closes: options from the menu.
            GameHost.Do(() => menu.ButtonSelected(6));
            GameHost.RunUntil(() => menu.ActiveChild != null);
            var dialog = GameHost.Active;
            GameHost.RunFor(1);
            GameHost.Do(() => dialog.OnBackButton());
            GameHost.RunUntil(() => menu.ActiveChild == null);
        }

        [Fact]
        public void MenuSparkRotation_EndsAtItsAngle()
        {
            // As the menu's logo sparks run it: bound by AddAction, stepped by the sprite's Update.
            var spark = new Sprite("mainmenu/menustars") { Rotation = 10 };
            spark.AddAction(new RotateBy(TimeSpan.FromSeconds(2), 90));
            for (int i = 0; i < 4; i++)
                spark.Update(TimeSpan.FromSeconds(1));
            Assert.Equal(100, spark.Rotation, 3);
        }
    }
}
