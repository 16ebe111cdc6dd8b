// Stand-in for MonoGame's Android host activity (Microsoft.Xna.Framework.AndroidGameActivity).
using System.Reflection;
using Android.Views;

namespace Microsoft.Xna.Framework
{
    public partial class AndroidGameActivity : Android.App.Activity
    {
        /// <summary>
        /// On Android the engine registers the view it renders into in the game's Services; the
        /// desktop window has none, so a 0x0 View stands in (the game then uses its window size).
        /// </summary>
        public override void SetContentView(View view)
        {
            base.SetContentView(view);
            // Game.Instance is internal and nothing public sits between new Game() and Run(),
            // so the running game is read by reflection.
            var game = typeof(Game).GetProperty("Instance", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null) as Game;
            if (game != null && game.Services.GetService(typeof(View)) == null)
            {
                game.Services.AddService(typeof(View), new View(this));
            }
        }
    }
}
