// Stand-in for the Amazon Mobile Ads SDK binding (Com.Amazon.Device.Ads). There is no ad network
// here: every load fails, which is the path that switches a slot to the house ad.
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Views;

namespace Com.Amazon.Device.Ads
{
    public static class AdRegistration
    {
        public static string AppKey { get; private set; }

        public static void SetAppKey(string appKey)
        {
            AppKey = appKey;
        }
    }

    public interface IAd
    {
    }

    public class AdError
    {
        public AdError(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    public class AdSize
    {
        public static readonly AdSize SIZE300x250 = new AdSize(300, 250);
        public static readonly AdSize SIZE600x90 = new AdSize(600, 90);

        public AdSize(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }
        public int Height { get; }
    }

    public class DefaultAdListener
    {
        public virtual void OnAdFailedToLoad(IAd ad, AdError error)
        {
        }
    }

    public partial class AdLayout : View, IAd
    {
        readonly AdSize size;
        DefaultAdListener listener;
        int loadAdCount, destroyCount;

        public AdLayout(Activity activity, AdSize size)
            : base(activity)
        {
            this.size = size;
        }

        public int LoadAdCount
        {
            get { return loadAdCount; }
        }

        public int DestroyCount
        {
            get { return destroyCount; }
        }

        public void SetListener(DefaultAdListener listener)
        {
            this.listener = listener;
        }

        /// <summary>
        /// Fails on a worker thread, as the SDK reports a failed load off the caller's thread.
        /// </summary>
        public void LoadAd()
        {
            Interlocked.Increment(ref loadAdCount);
            Task.Run(() => listener?.OnAdFailedToLoad(this, new AdError("No ad network on this machine")));
        }

        public void Destroy()
        {
            Interlocked.Increment(ref destroyCount);
        }

        internal override string Describe()
        {
            return "Amazon ad " + size.Width + "x" + size.Height;
        }
    }
}
