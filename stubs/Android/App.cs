// Stand-in for Xamarin.Android's Android.App (Activity, Application, the [Activity] attribute).
using System;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public partial class Activity : Context
    {
        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        /// <summary>
        /// The desktop start's way in; Android calls OnCreate through its own performCreate.
        /// </summary>
        public void PerformCreate(Bundle savedInstanceState)
        {
            OnCreate(savedInstanceState);
        }

        public Context BaseContext
        {
            get { return this; }
        }

        /// <summary>
        /// The view becomes the window's content, so it and its children are attached.
        /// </summary>
        public virtual void SetContentView(View view)
        {
            view.DispatchAttached();
        }

        // There is no separate UI thread on the desktop; the view tree locks for itself.
        public void RunOnUiThread(Action action)
        {
            action();
        }
    }

    public partial class Application : Context
    {
        // Exists before any Activity, since the ad library asks for it on a worker thread.
        public static Context Context { get; } = new Application();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public string Icon { get; set; }
        public bool AlwaysRetainTaskState { get; set; }
        public string Theme { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }
}
