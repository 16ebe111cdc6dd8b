/*
 * Tests the WombatLib ad and experiment client against a local WombatAdServer, which records each
 * request line and can be switched to answer with an error, leave out its image or change the ad
 * type it serves. The constructor gives each test server defaults and a fresh session under a new
 * app key. The helpers poll for results that arrive later, count server requests for one key, and
 * find the image or network layout inside ad views placed in an activity's layout. The tests cover
 * showing and clicking a house ad, falling back to a network ad, setting experiment fields from
 * the session answer, and working with the server stopped.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using AdServer;
using Android.App;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using Com.Amazon.Device.Ads;
using Wombat;
using WombatLib;
using Xunit;

// WombatLib keeps its session and key in statics, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BubblePop.Tests
{
    /// <summary>
    /// Experiment and option ids from these attributes make up the session request's exp parameter;
    /// here they give "7_1-2-." and "9_5-3-.", each experiment id followed by an underscore, each
    /// option id followed by a dash, and a dot closing the experiment.
    /// </summary>
    [WombatExperiment(7)]
    public enum ButtonColour { [WombatExperimentOption(1)] Red, [WombatExperimentOption(2)] Blue }

    [WombatExperiment(9)]
    public enum MenuLayout { [WombatExperimentOption(5)] Wide, [WombatExperimentOption(3)] Tall }

    /// <summary>
    /// Passed to Initialize as the experiments type, so these static fields are the ones the
    /// session answer sets.
    /// </summary>
    public static class Experiments
    {
        public static ButtonColour Colour = ButtonColour.Blue;
        public static MenuLayout Layout = MenuLayout.Tall;
    }

    public class WombatLibTests
    {
        /// <summary>
        /// A single server is shared by every test, so each test resets the switches it relies on.
        /// </summary>
        internal static WombatAdServer Server;

        // One server for the whole assembly, started before anything touches WombatLib, which
        // reads WOMBAT_SERVER_URL once.
        [ModuleInitializer]
        internal static void StartServer()
        {
            Server = new WombatAdServer();
            Server.Start();
            Environment.SetEnvironmentVariable("WOMBAT_SERVER_URL", Server.BaseUrl);
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with these server
        /// settings and its own ready session.
        /// </summary>
        public WombatLibTests()
        {
            Server.AdType = 3;
            Server.AnswerError = false;
            Server.OmitImage = false;
            NewSession();
            WombatAdView.DidInit = true; // views use the session above unless a test says otherwise
        }

        static bool WaitFor(Func<bool> condition)
        {
            // This polls at most 100 times at 50 ms intervals, about five seconds, and the last
            // check decides the result, so a condition that turns true during the final sleep
            // still passes.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            return condition();
        }

        static string NewKey()
        {
            // The "N" format gives 32 hex digits without dashes, so every key is unique and
            // requests can be counted per test.
            return "t" + Guid.NewGuid().ToString("N");
        }

        static int Count(string path, string key = null)
        {
            // The match includes the "&" after the key so that one key cannot match another key
            // that starts with it.
            return Server.Requests.Count(r => r.StartsWith("GET " + path) && (key == null || r.Contains("appkey=" + key + "&")));
        }

        // A new key sends a new session request; IsSessionReady turns true when its answer (or failure) is in.
        static string NewSession(Type experiments = null)
        {
            string key = NewKey();
            Wombat.WombatLib.Initialize(key, experiments);
            Assert.True(WaitFor(() => Wombat.WombatLib.IsSessionReady));
            return key;
        }

        static AdData RequestAd()
        {
            // The answer comes through a callback, so a TaskCompletionSource turns it into a wait
            // with a five second limit, and TrySetResult ignores any second callback.
            var answer = new TaskCompletionSource<AdData>();
            Wombat.WombatLib.RequestAd(data => answer.TrySetResult(data), WombatAdType.Web300x250);
            Assert.True(answer.Task.Wait(5000));
            return answer.Task.Result;
        }

        static RelativeLayout AttachedLayout()
        {
            // The layout becomes the activity's content view before any ad view is added to it.
            var activity = new Activity();
            var root = new RelativeLayout(activity);
            activity.SetContentView(root);
            return root;
        }

        static WombatAdView AddAdView(RelativeLayout root, string key, WombatAdType type)
        {
            var view = new WombatAdView((Activity)root.Context) { WombatAppKey = key, WombatAdType = type };
            // The 300 by 250 size matches Web300x250, and both image layers are later expected to
            // have that size.
            root.AddView(view, new RelativeLayout.LayoutParams(300, 250));
            return view;
        }

        /// <summary>
        /// Only direct children are searched, and the first child of type T is returned, or null if
        /// there is none.
        /// </summary>
        static T Child<T>(ViewGroup parent) where T : View
        {
            for (int i = 0; i < parent.ChildCount; i++)
            {
                if (parent.GetChildAt(i) is T child)
                {
                    return child;
                }
            }
            return null;
        }

        static TransitionDrawable ShownImage(ViewGroup view)
        {
            ImageView image = Child<ImageView>(view);
            // A hidden image counts as not shown, so WaitFor keeps waiting until the image is
            // visible.
            return image != null && image.Visibility == ViewStates.Visible ? image.Drawable as TransitionDrawable : null;
        }

        [Fact]
        public void AdView_ShowsHouseAdAndClicks()
        {
            string key = NewKey();
            // With DidInit false the views start their own session under the new key instead of
            // using the constructor's session.
            WombatAdView.DidInit = false;
            RelativeLayout root = AttachedLayout();
            WombatAdView first = AddAdView(root, key, WombatAdType.Web300x250);
            WombatAdView second = AddAdView(root, key, WombatAdType.Win8LargeFlag210x280);

            // Both views ask at once and show the served image; only the first starts a session.
            Assert.True(WaitFor(() => ShownImage(first) != null && ShownImage(second) != null));
            Assert.Equal(1, Count("/session?", key));
            Assert.True(Count("/adrequest?", key) >= 2);
            TransitionDrawable image = ShownImage(first);
            // The shown drawable holds two 300 by 250 layers whose first pixels differ.
            Assert.Equal(2, image.NumberOfLayers);
            var top = ((BitmapDrawable)image.GetDrawable(0)).Bitmap;
            var bottom = ((BitmapDrawable)image.GetDrawable(1)).Bitmap;
            Assert.Equal((300, 250), (top.Width, top.Height));
            Assert.Equal((300, 250), (bottom.Width, bottom.Height));
            Assert.NotEqual(top.GetPixel(0, 0), bottom.GetPixel(0, 0));

            // A tap reports the click and opens the store page.
            int clicks = Count("/click");
            // A Down touch at (10, 10) counts as a tap on the ad.
            first.OnTouchEvent(MotionEvent.Obtain(0, 0, MotionEventActions.Down, 10, 10, 0));
            Assert.True(WaitFor(() => Count("/click") == clicks + 1));
            Intent intent;
            // The list is read while holding a lock on it.
            lock (Context.StartedIntents)
            {
                intent = Context.StartedIntents.Last();
            }
            Assert.Equal(Intent.ActionView, intent.Action);
            Assert.Equal("market://details?id=" + Server.MarketId, intent.Data.ToString());
            Assert.True(intent.Flags.HasFlag(ActivityFlags.NewTask));

            // Removed views drop their children and ask no more.
            root.RemoveView(first);
            root.RemoveView(second);
            // After removal the request count must stay the same for a full second.
            int requests = Count("/adrequest?", key);
            Thread.Sleep(1000);
            Assert.Equal(requests, Count("/adrequest?", key));
            Assert.Equal(0, first.ChildCount);
        }

        [Fact]
        public void NetworkAfterHouseAd_FailsToLoad_ShowsHouseAd()
        {
            // With ad type 4 the view ends up holding a hidden AdLayout that has tried to load at
            // least once, while the house image is shown.
            Server.AdType = 4;
            RelativeLayout root = AttachedLayout();
            WombatAdView view = AddAdView(root, NewKey(), WombatAdType.Web300x250);

            Assert.True(WaitFor(() => ShownImage(view) != null));
            AdLayout network = Child<AdLayout>(view);
            Assert.True(network.LoadAdCount >= 1);
            Assert.Equal(ViewStates.Gone, network.Visibility);
            root.RemoveView(view);
            // Removing the view destroys the network layout exactly once.
            Assert.Equal(1, network.DestroyCount);
        }

        [Fact]
        public void Experiments_SessionAnswerSetsFields()
        {
            // The fields start at values other than those the answer sets, so any change shows
            // that the answer was applied.
            Experiments.Colour = ButtonColour.Blue;
            Experiments.Layout = MenuLayout.Tall;
            string key = NewSession(typeof(Experiments));

            Assert.Contains(Server.Requests, r => r.StartsWith("GET /session?") && r.Contains("appkey=" + key + "&") && r.Contains("&exp=7_1-2-.9_5-3-.&"));
            Assert.Equal(ButtonColour.Red, Experiments.Colour);
            Assert.Equal(MenuLayout.Wide, Experiments.Layout);
        }

        [Fact]
        public void ErrorAnswer_FallsBackToNetwork()
        {
            // An error answer gives a fallback result that carries the server's message.
            Server.AnswerError = true;
            AdData ad = RequestAd();
            Assert.Equal(ResponseType.Fallback, ad.ResponseType);
            Assert.Equal("No ad for you", ad.ErrorMessage);

            RelativeLayout root = AttachedLayout();
            WombatAdView view = AddAdView(root, NewKey(), WombatAdType.Web300x250);
            Assert.True(WaitFor(() => Child<AdLayout>(view)?.LoadAdCount >= 1));
            // The wait gives a house image time to appear, in case a failed network load would
            // bring one up.
            Thread.Sleep(200); // the failed network load must not bring up a house image
            Assert.Null(ShownImage(view));
            root.RemoveView(view);
        }

        [Fact]
        public void HouseAdWithoutImage_FallsBack()
        {
            // A house ad answer without an image counts as a fallback.
            Server.OmitImage = true;
            Assert.Equal(ResponseType.Fallback, RequestAd().ResponseType);
        }

        [Fact]
        public void NoServer_FallsBackWithoutCrash()
        {
            // Stopping the server makes every request fail to connect.
            Server.Stop();
            try
            {
                // The ad request fails, then a session that cannot start fails every request at once.
                Assert.Equal(ResponseType.Fallback, RequestAd().ResponseType);
                NewSession();
                Assert.Equal("Cannot connect to adwombat", RequestAd().ErrorMessage);

                RelativeLayout root = AttachedLayout();
                WombatAdView view = AddAdView(root, NewKey(), WombatAdType.Web300x250);
                Assert.True(WaitFor(() => Child<AdLayout>(view)?.LoadAdCount >= 1));
                root.RemoveView(view);
            }
            finally
            {
                // The server is restarted and a working session is made, so later tests start
                // against a live server.
                Server.Start();
                NewSession();
            }
        }
    }
}
