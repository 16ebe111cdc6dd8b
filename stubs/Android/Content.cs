// Stand-in for Xamarin.Android's Android.Content, Android.Content.PM and Android.Content.Res.
using System;
using System.Collections.Generic;
using Android.Content.PM;

namespace Android.Content
{
    public partial class Context
    {
        /// <summary>
        /// Every intent started by any context, in order; there is no other app to start here.
        /// </summary>
        public static readonly List<Intent> StartedIntents = new List<Intent>();

        /// <summary>
        /// The receivers registered on this context, with their filters.
        /// </summary>
        public readonly Dictionary<BroadcastReceiver, IntentFilter> Receivers = new Dictionary<BroadcastReceiver, IntentFilter>();

        public Context ApplicationContext
        {
            get { return Android.App.Application.Context; }
        }

        public string PackageName
        {
            get { return "com.example.bubblepop"; }
        }

        public PackageManager PackageManager { get; } = new PackageManager();

        public ContentResolver ContentResolver { get; } = new ContentResolver();

        public void StartActivity(Intent intent)
        {
            lock (StartedIntents)
            {
                StartedIntents.Add(intent);
            }
            Console.WriteLine("[android] StartActivity action=" + intent.Action + " data=" + intent.Data + " flags=" + intent.Flags);
        }

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (Receivers)
            {
                Receivers[receiver] = filter;
            }
            return null;
        }

        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (Receivers)
            {
                Receivers.Remove(receiver);
            }
        }

        /// <summary>
        /// Delivers the intent to this context's receivers whose filter has its action (how a test
        /// plays the system's screen-off and unlock broadcasts).
        /// </summary>
        public void SendBroadcast(Intent intent)
        {
            List<BroadcastReceiver> matching = new List<BroadcastReceiver>();
            lock (Receivers)
            {
                foreach (var pair in Receivers)
                {
                    if (pair.Value.Actions.Contains(intent.Action))
                    {
                        matching.Add(pair.Key);
                    }
                }
            }
            foreach (BroadcastReceiver receiver in matching)
            {
                receiver.OnReceive(this, intent);
            }
        }
    }

    public class ContentResolver
    {
    }

    public class Intent
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionScreenOff = "android.intent.action.SCREEN_OFF";
        public const string ActionUserPresent = "android.intent.action.USER_PRESENT";

        public Intent(string action, Android.Net.Uri data = null)
        {
            Action = action;
            Data = data;
        }

        public string Action { get; }
        public Android.Net.Uri Data { get; }
        public ActivityFlags Flags { get; private set; }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }
    }

    public class IntentFilter
    {
        public readonly List<string> Actions = new List<string>();

        public IntentFilter(string action)
        {
            Actions.Add(action);
        }

        public void AddAction(string action)
        {
            Actions.Add(action);
        }
    }

    public abstract class BroadcastReceiver
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    /// <summary>
    /// Thrown by StartActivity on a device where no app handles the intent; never thrown here.
    /// </summary>
    public class ActivityNotFoundException : Exception
    {
    }

    [Flags]
    public enum ActivityFlags
    {
        NewTask = 0x10000000
    }
}

namespace Android.Content.PM
{
    public class PackageManager
    {
        public PackageInfo GetPackageInfo(string packageName, int flags)
        {
            return new PackageInfo();
        }
    }

    public class PackageInfo
    {
        public string VersionName = "1.0";
        public int VersionCode = 1;
    }

    public enum LaunchMode
    {
        Multiple, SingleTop, SingleTask, SingleInstance
    }

    public enum ScreenOrientation
    {
        Landscape = 0, Portrait = 1, SensorLandscape = 6
    }

    [Flags]
    public enum ConfigChanges
    {
        Keyboard = 0x10, KeyboardHidden = 0x20, Orientation = 0x80
    }
}

namespace Android.Content.Res
{
    // The text colour is not drawn anywhere on the desktop, so the states are not kept.
    public class ColorStateList
    {
        public ColorStateList(int[][] states, int[] colors)
        {
        }
    }
}
