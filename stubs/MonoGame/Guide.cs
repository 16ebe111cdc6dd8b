// Stand-in for XNA's Microsoft.Xna.Framework.GamerServices.Guide (not part of MonoGame 3.8):
// the on-screen keyboard prompt becomes a line typed on the console.
using System;
using System.Threading.Tasks;

namespace Microsoft.Xna.Framework.GamerServices
{
    public static class Guide
    {
        /// <summary>
        /// Prints the prompt and reads one line from Console.In on a worker thread, then calls the
        /// callback. End of input or an empty line is a cancel.
        /// </summary>
        public static IAsyncResult BeginShowKeyboardInput(PlayerIndex player, string title, string description,
            string defaultText, AsyncCallback callback, object state)
        {
            Console.WriteLine(title + ": " + description + " [" + defaultText + "] (empty line cancels)");
            var task = Task.Factory.StartNew(s =>
            {
                string line = Console.In.ReadLine();
                return string.IsNullOrEmpty(line) ? null : line;
            }, state);
            if (callback != null)
            {
                task.ContinueWith(t => callback(t));
            }
            return task;
        }

        /// <summary>
        /// The typed text, or null when the player cancelled; waits for the line if needed.
        /// </summary>
        public static string EndShowKeyboardInput(IAsyncResult result)
        {
            return ((Task<string>)result).Result;
        }
    }
}
