using System;
using System.Linq;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using BubblePop.GameModel;
using Salad;
using Wombat;
using WombatLib;
using Xunit;

namespace BubblePop.Tests
{
    public class AdGameTests
    {
        const string Key = "YOUR_WOMBAT_APP_KEY";

        static int Count(string path)
        {
            return WombatLibTests.Server.Requests.Count(r => r.StartsWith("GET " + path) && r.Contains("appkey=" + Key + "&"));
        }

        static WombatAdView AdView()
        {
            var root = MainActivity.Instance.RootLayout;
            return Enumerable.Range(0, root.ChildCount).Select(root.GetChildAt).OfType<WombatAdView>().SingleOrDefault();
        }

        static bool ShowsHouseAd(WombatAdView view)
        {
            var image = Enumerable.Range(0, view.ChildCount).Select(view.GetChildAt).OfType<ImageView>().FirstOrDefault();
            return image != null && image.Visibility == ViewStates.Visible && image.Drawable is TransitionDrawable;
        }

        // Waits for the screen's ad view and checks its type, its size (base size scaled as the
        // screen says), the requests it makes and the house image it shows.
        static WombatAdView ShownAd(WombatAdType type, float width, float height, int requestsBefore)
        {
            GameHost.RunUntil(() => AdView() != null);
            WombatAdView view = AdView();
            Assert.Equal(type, view.WombatAdType);
            Assert.True(view.IsAttachedToWindow);
            var size = view.LayoutParameters;
            Assert.InRange(size.Width, width - 1, width + 1);
            Assert.InRange(size.Height, height - 1, height + 1);
            GameHost.RunUntil(() => ShowsHouseAd(view) && Count("/adrequest?") > requestsBefore);
            return view;
        }

        [Fact]
        public void Ads_MenuCornerAndGameBanner()
        {
            var server = WombatLibTests.Server;
            server.AdType = 3;
            server.AnswerError = server.OmitImage = false;
            // A fresh session for the game's key, started by the first view.
            Wombat.WombatLib.Initialize("reset" + Guid.NewGuid().ToString("N"));
            Assert.True(System.Threading.SpinWait.SpinUntil(() => Wombat.WombatLib.IsSessionReady, 5000));
            WombatAdView.DidInit = false;
            int sessions = Count("/session?"), requests = Count("/adrequest?");

            GameHost.Start();
            var menu = (MainMenu)GameHost.Screen("mainMenu");
            float scale = GameHost.Get(() => menu.DrawMode.Scale.X) * 1.5f;
            WombatAdView corner = ShownAd(WombatAdType.Win8LargeFlag210x280, 210 * scale, 280 * scale, requests);

            // A dialog takes the ad away; closing it brings a new one.
            GameHost.Do(() => menu.ButtonSelected(MainMenu.OPTIONS_BUTTON));
            Assert.Null(AdView());
            Assert.False(corner.IsAttachedToWindow);
            Assert.Equal(0, corner.ChildCount);
            GameHost.RunFor(0.5);
            var options = GameHost.Active;
            GameHost.Do(() => options.OnBackButton());
            GameHost.RunUntil(() => AdView() != null);

            // Classic game, out of the tutorial: the menu's ad goes, the game's banner comes.
            GameHost.Do(() => AppSettingsManager.AppSettings.TutorialMode = false);
            GameHost.Do(() => menu.ButtonSelected(MainMenu.CLASSIC_BUTTON));
            Assert.Null(AdView());
            requests = Count("/adrequest?");
            var difficulty = GameHost.Active;
            GameHost.Do(() => difficulty.ButtonSelected(0));
            var model = (GameModelUI)GameHost.Screen("gameModel");
            GameHost.Settle("gameModel");
            float gameScale = GameHost.Get(() => model.DrawMode.Scale.X);
            float side = Math.Min(383 * gameScale, 335 * gameScale * 300 / 250);
            WombatAdView banner = ShownAd(WombatAdType.Web300x250, side, side * 250 / 300, requests);
            Assert.Equal(sessions + 1, Count("/session?"));

            // Game over: the dialog opens and the banner goes, and no more requests are made.
            GameHost.Do(() => Array.Clear(model.Bubbles, 0, model.Bubbles.Length));
            GameHost.RunUntil(() => model.ActiveChild != null);
            Assert.Null(AdView());
            Assert.False(banner.IsAttachedToWindow);
            requests = Count("/adrequest?");
            GameHost.RunFor(1);
            Assert.Equal(requests, Count("/adrequest?"));
        }
    }
}
