using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using Android.Widget;
using Microsoft.Xna.Framework;
using Salad;

namespace BubblePop.Tests
{
    /// <summary>
    /// Owns the game on one thread of its own (its GL context lives there) and runs the tests'
    /// steps on that thread. A game is set up as MainActivity.OnCreate does, but stepped frame by
    /// frame instead of Game.Run, which blocks until the game exits.
    /// </summary>
    public static class GameHost
    {
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        public static BubblePopGame Game;
        public static string SettingsFile;

        static GameHost()
        {
            var thread = new Thread(() => { foreach (var step in work.GetConsumingEnumerable()) step(); });
            thread.IsBackground = true;
            thread.Start();
        }

        public static void Do(Action action)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                work.Add(() => { try { action(); } catch (Exception e) { error = e; } done.Set(); });
                done.Wait();
            }
            if (error != null)
                throw new Exception("on the game thread", error);
        }

        public static T Get<T>(Func<T> func)
        {
            T result = default(T);
            Do(() => result = func());
            return result;
        }

        /// <summary>
        /// Disposes the running game and starts a new one; a fresh profile gets a new settings file.
        /// </summary>
        public static void Start(bool freshProfile = true)
        {
            if (freshProfile || SettingsFile == null)
                SettingsFile = Path.Combine(Path.GetTempPath(), "bubblepop-test-" + Guid.NewGuid() + ".xml");
            Environment.SetEnvironmentVariable("BUBBLEPOP_SETTINGS", SettingsFile);
            Environment.SetEnvironmentVariable("ALSOFT_DRIVERS", "null");
            Do(() =>
            {
                Stop();
                var activity = new MainActivity();
                MainActivity.Instance = activity;
                activity.RootLayout = new RelativeLayout(activity);
                Game = new BubblePopGame();
                activity.SetContentView(activity.RootLayout);
            });
            RunUntil(() => AssetHelper.Loaded && !Game.IsTransitioning);
        }

        /// <summary>
        /// Disposing a game shuts MonoGame's sound system down, so it is started again for the next.
        /// </summary>
        public static void Stop()
        {
            // The old window's views go, as when Android destroys an activity, so ad views stop asking.
            var root = MainActivity.Instance?.RootLayout;
            while (root != null && root.ChildCount > 0)
                root.RemoveView(root.GetChildAt(0));
            if (Game != null)
            {
                // A song that ends repeats from MonoGame's streaming thread; stopped first and given
                // a moment, it can't start again while the sound system goes.
                Microsoft.Xna.Framework.Media.MediaPlayer.IsRepeating = false;
                Microsoft.Xna.Framework.Media.MediaPlayer.Stop();
                Thread.Sleep(200);
                Microsoft.Xna.Framework.Media.MediaPlayer.Stop();
                Game.Dispose();
                Game = null;
                typeof(Microsoft.Xna.Framework.Audio.SoundEffect).Assembly
                    .GetType("Microsoft.Xna.Framework.Audio.OpenALSoundController")
                    .GetMethod("EnsureInitialized", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, null);
            }
        }

        /// <summary>
        /// Pauses the game as Android does when it leaves the screen: OnDeactivated saves.
        /// </summary>
        public static void Pause()
        {
            Do(() => typeof(BubblePopGame).GetMethod("OnDeactivated", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Game, new object[] { Game, EventArgs.Empty }));
        }

        /// <summary>
        /// Runs frames until the condition holds (checked on the game thread), for at most the
        /// given seconds of real time; the game's clock is real time too.
        /// </summary>
        public static void RunUntil(Func<bool> condition, double seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!Get(condition))
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("the game did not get there in time");
                Do(() => Game.RunOneFrame());
            }
        }

        public static void RunFor(double seconds)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
                Do(() => Game.RunOneFrame());
        }

        /// <summary>
        /// Runs until the named screen is the current one and no transition is under way.
        /// </summary>
        public static void Settle(string screen)
        {
            RunUntil(() => Game.TransitionSource == screen && !Game.IsTransitioning);
        }

        public static SaladGameComponent Screen(string name)
        {
            return Get(() => Game[name]);
        }

        /// <summary>
        /// The screen that now takes input: the deepest active child of the enabled screen.
        /// </summary>
        public static SaladGameComponent Active
        {
            get
            {
                return Get(() =>
                {
                    var screen = Game[Game.TransitionSource];
                    while (screen.ActiveChild != null)
                        screen = screen.ActiveChild;
                    return screen;
                });
            }
        }
    }
}
