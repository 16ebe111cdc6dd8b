// The desktop start: plays the Android host's part, which creates the launcher activity and calls
// its OnCreate (there the game is made and run until it exits).
namespace BubblePop
{
    public static class Program
    {
        public static void Main()
        {
            new MainActivity().PerformCreate(null);
        }
    }
}
