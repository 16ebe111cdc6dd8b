/*
 * Shows a banner inside a RelativeLayout, choosing between a downloaded image ad and an Amazon
 * AdLayout. While the view is visible and the screen is unlocked, a timer asks
 * Wombat.WombatLib.RequestAd for an ad every 32 seconds, and AdRecieved routes each reply by its
 * ResponseType. A screen-state receiver and window visibility changes start and stop that polling,
 * and Gone also tears down both child views. adData, showingWombat and the child views are used
 * from timer threads as well as the UI thread, so view changes are posted through RunOnUiThread.
 */
using System;
using System.IO;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Net;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Com.Amazon.Device.Ads;
using Java.Util;
using System.Net;
using Wombat;

using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;
namespace WombatLib
{
    public sealed class WombatAdView : RelativeLayout
    {
        /// <summary>
        /// Screen off stops polling, and unlocking the device (user present) starts it again.
        /// </summary>
        class ScreenReciever : BroadcastReceiver
        {
            WombatAdView view;

            public ScreenReciever(WombatAdView view)
            {
                this.view = view;
            }

            public override void OnReceive(Context context, Android.Content.Intent intent)
            {
                if (intent.Action == Intent.ActionScreenOff)
                {
                    view.StopAdRequests();
                }
                else if (intent.Action == Intent.ActionUserPresent)
                {
                    view.StartAdRequests();
                }
            }
        }

        class AmazonAdListener : DefaultAdListener
        {
            WombatAdView view;

            public AmazonAdListener(WombatAdView view)
            {
                this.view = view;
            }

            /// <summary>
            /// Falls back to the image ad when Amazon fails, unless it is already showing;
            /// showWombat only displays something if the current adData is a banner type.
            /// </summary>
            public override void OnAdFailedToLoad(IAd adUnit, AdError adError)
            {
                if (!this.view.showingWombat)
                {
                    view.showWombat();
                }
            }
        }

        /// <summary>
        /// Static, so it is shared by every instance: Initialize runs once per process, from the
        /// first view that attaches with a non-empty key.
        /// </summary>
        internal static bool DidInit = false;

        public String WombatAppKey{get;set;}
        public WombatAdType WombatAdType { get; set; }



        /// <summary>
        /// True from the start of an image download until hideWombat runs or the download fails;
        /// touch handling and the Amazon failure listener both check it.
        /// </summary>
        public bool showingWombat = false;

        /// <summary>
        /// Latest response, replaced on every callback, even one that arrives after polling has
        /// stopped.
        /// </summary>
        private AdData adData;
        /// <summary>
        /// Non-null exactly while polling is active; AdRecieved uses it to ignore replies after a
        /// stop.
        /// </summary>
        private Timer adRequestTimer;
        private Activity parentActivity;
        private ImageView wombatImageView;
        private AdLayout amazonAdView;
        private AmazonAdListener adListener;


        private ScreenReciever screenRec;
        // Held so the one-shot cross-fade timer is not collected before it fires.
        private System.Threading.Timer fadeTimer;

        public WombatAdView(Activity parentActivity)
            : base(parentActivity)
        {

            this.parentActivity = parentActivity;

        }

        protected override void OnAttachedToWindow()
        {
            base.OnAttachedToWindow();
            CheckInit();
            RegisterScreenStateBroadcastReceiver();
        }


        protected override void OnDetachedFromWindow()
        {
            base.OnDetachedFromWindow();
            this.UnRegisterScreenStateBroadcastReceiver();
        }

        /// <summary>
        /// Visible resumes polling; Gone stops it and destroys both child views; Invisible only
        /// stops polling and the receiver, keeping the children for reuse.
        /// </summary>
        protected override void OnWindowVisibilityChanged(ViewStates visibility)
        {
            base.OnWindowVisibilityChanged(visibility);
            if (visibility == ViewStates.Visible)
            {
                // Invisible and Gone unregister the screen receiver, so it is registered again.
                this.RegisterScreenStateBroadcastReceiver();
                this.StartAdRequests();
            }
            else if (visibility == ViewStates.Gone)
            {
                if (amazonAdView != null)
                {
                    // The view is removed before Destroy, and the field is nulled so the next
                    // showFreshAmazon builds a fresh AdLayout.
                    RemoveView(amazonAdView);
                    amazonAdView.Destroy();
                    amazonAdView = null;
                }
                
                if (wombatImageView != null)
                {
                    RemoveView(wombatImageView);
                    wombatImageView = null;
                    showingWombat = false;
                }
                this.StopAdRequests();
                this.UnRegisterScreenStateBroadcastReceiver();
                
            }
            else{
                StopAdRequests();
                UnRegisterScreenStateBroadcastReceiver();
            }

        }



        private void RegisterScreenStateBroadcastReceiver()
        {
            
            // The null check makes repeated calls harmless, since attach and becoming visible both
            // register.
            if (screenRec == null)
            {
                IntentFilter intentFilter = new IntentFilter(Intent.ActionScreenOff);
                intentFilter.AddAction(Intent.ActionUserPresent);
                screenRec = new ScreenReciever(this);
                // Registered on the application context, so unregistering must use the same
                // context.
                Context.ApplicationContext.RegisterReceiver(screenRec, intentFilter);
            }   
        }

        private void UnRegisterScreenStateBroadcastReceiver()
        {
            if (screenRec != null)
            {
                Context.ApplicationContext.UnregisterReceiver(screenRec);
                screenRec = null;
            }
        }

        private void StartAdRequests()
        {

            if (adRequestTimer == null)
            {
                // 32000 ms between requests; the first ad is requested immediately rather than
                // after the first interval.
                adRequestTimer = new Timer(32000);
                adRequestTimer.Elapsed += new ElapsedEventHandler(adRequestTimer_Elapsed);
                adRequestTimer.Start();

                this.RequestNewAd();
            }
        }

        private void StopAdRequests()
        {
            if (adRequestTimer != null)
            {
                adRequestTimer.Stop();
                // Requests already in flight still call back, but AdRecieved then only stores the
                // data.
                adRequestTimer = null;
            }
        }

        private void adRequestTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.RequestNewAd();
        }

        public override bool OnTouchEvent(Android.Views.MotionEvent e)
        {
            // Only a Down press on a displayed image ad with a click URL acts; the base handler
            // still runs and its result is returned either way.
            if (this.showingWombat && adData != null && adData.ClickUrl != null && e.Action == MotionEventActions.Down)
            {   
                HttpWebRequest clickRequest = WebRequest.Create(adData.ClickUrl) as HttpWebRequest;
                // Fires the click report without awaiting it, so the store opens without waiting
                // for the reply, which is disposed when it arrives.
                clickRequest.GetResponseAsync().ContinueWith(t => t.Result.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion);

             
                Intent marketIntent = new Intent(Intent.ActionView,Android.Net.Uri.Parse("market://details?id=" + adData.MarketId));
                // NewTask is required because the activity is started from the application context
                // rather than from an activity.
                marketIntent.AddFlags(Android.Content.ActivityFlags.NewTask);
                
                try
                {
                    Android.App.Application.Context.StartActivity(marketIntent);
                }
                catch (ActivityNotFoundException)
                {
                    // No installed app handles the store link.
                }
 
            }
            return base.OnTouchEvent(e);
        }

        /// <summary>
        /// Fallback and FallbackToStandardWPBanner both go to Amazon first, and the latter can
        /// still switch to the image if Amazon fails, because showWombat accepts that type.
        /// StandardWPBanner shows the image. Any other type, such as Unknown, changes nothing on
        /// screen.
        /// </summary>
        private void AdRecieved(AdData data)
        {
            // Stored before the timer check so touch handling uses the newest data even after
            // polling stops.
            adData = data;
            if (adRequestTimer == null)
            {
                return;
            }
            if (data.ResponseType == ResponseType.Fallback)
            {
                showFreshAmazon();
                
            }
            else if (data.ResponseType == ResponseType.StandardWPBanner)
            {
                this.showWombat();
                 
            }
            else if (data.ResponseType == ResponseType.FallbackToStandardWPBanner)
            {
                this.showFreshAmazon();
            }
        }

        /// <summary>
        /// Always hides the image first, but only Web300x250 and Web600x90 get an Amazon view; for
        /// other types nothing is left showing.
        /// </summary>
        void showFreshAmazon()
        {
            this.hideWombat();
            if (WombatAdType == Wombat.WombatAdType.Web300x250 || WombatAdType == Wombat.WombatAdType.Web600x90)
            {

                // An existing view is reused: it may have been set to Gone by showWombat, so it is
                // made visible again before reloading.
                if (amazonAdView != null)
                {


                    ((Activity)Context).RunOnUiThread(() =>
                    {
                        // Gone may have destroyed and nulled the view before this runs.
                        if (amazonAdView == null)
                        {
                            return;
                        }
                        if (amazonAdView.Visibility != ViewStates.Visible)
                        {
                            amazonAdView.Visibility =  ViewStates.Visible;
                        }
                        amazonAdView.LoadAd();
                    });
                    
                } else {
                        AdSize size = AdSize.SIZE300x250;
                        if (WombatAdType == Wombat.WombatAdType.Web600x90)
                        {
                            size = AdSize.SIZE600x90;
                        }
                        // The AdLayout and its listener are created on the calling thread, while
                        // adding it to the layout and loading happen on the UI thread.
                        amazonAdView = new AdLayout(parentActivity, size);
                        adListener = new AmazonAdListener(this);
                        amazonAdView.SetListener(adListener);

                        RelativeLayout.LayoutParams layoutParams = new RelativeLayout.LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);
                        ((Activity)Context).RunOnUiThread(() =>
                        {
                            // Gone may have nulled the view before this runs.
                            if (amazonAdView == null)
                            {
                                return;
                            }
                            this.AddView(amazonAdView, layoutParams);
                            amazonAdView.LoadAd();
                        });
                        

                }

                
            }
        }

        /// <summary>
        /// Sets the Amazon view to Gone on the UI thread, checking again there because Gone
        /// handling may have destroyed it in between.
        /// </summary>
        void hideAmazon()
        {
            if (amazonAdView != null)
            {
                ((Activity)Context).RunOnUiThread(() =>
                {
                    if (amazonAdView != null)
                    {
                        amazonAdView.Visibility = ViewStates.Gone;
                    }
                });
            }
        }

        /// <summary>
        /// Downloads the image, splits it into top and bottom halves, and shows them as a two-layer
        /// TransitionDrawable that cross-fades from top to bottom over 1 s after 15 s. A 300x500
        /// image gives two 300x250 layers. For a 300x501 image each layer is 250 high, and the
        /// bottom source rows 250 to 501 are scaled into it. The returned Task is not awaited by
        /// any caller.
        /// </summary>
        async Task showWombat()
        {
            if (adData != null && (adData.ResponseType == ResponseType.StandardWPBanner || adData.ResponseType == ResponseType.FallbackToStandardWPBanner))
            {
                // Set before the download, so another Amazon failure during the download does not
                // start a second one.
                showingWombat = true;
                try
                {
                    WebRequest request = WebRequest.Create(adData.ImageUrl);
                    using (WebResponse response = await request.GetResponseAsync())
                    {
                        using (Stream stream = response.GetResponseStream())
                        {
                            Bitmap img = await BitmapFactory.DecodeStreamAsync(stream);

                        

                            Bitmap img1 = Bitmap.CreateBitmap(img.Width, img.Height / 2, img.GetConfig());
                            Canvas canvas1 = new Canvas(img1);
                            canvas1.DrawBitmap(img, new Rect(0, 0, img.Width, img.Height / 2), new Rect(0, 0, img.Width, img.Height / 2), null);

                            Bitmap img2 = Bitmap.CreateBitmap(img.Width, img.Height / 2, img.GetConfig());
                            Canvas canvas2 = new Canvas(img2);
                            // The bottom-half source rectangle is drawn into the top of the second
                            // bitmap.
                            canvas2.DrawBitmap(img, new Rect(0, img.Height / 2, img.Width, img.Height), new Rect(0, 0, img.Width, img.Height / 2), null);

                            var anim = new TransitionDrawable(new Drawable[]{new BitmapDrawable(img1),new BitmapDrawable(img2)});
                        

                            ((Activity)Context).RunOnUiThread(() =>
                            {
                                // The image view is created once and reused; it is only nulled
                                // again when visibility becomes Gone.
                                if (wombatImageView == null)
                                {
                                    wombatImageView = new ImageView(parentActivity);

                                    RelativeLayout.LayoutParams layoutParams = new RelativeLayout.LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);
                                    this.AddView(wombatImageView, layoutParams);

                                }


                                wombatImageView.Visibility = ViewStates.Visible;

                                if (amazonAdView != null)
                                {
                                    // Hides the Amazon view so it does not cover the image, since
                                    // both fill the layout.
                                    amazonAdView.Visibility = ViewStates.Gone;
                                }
                                wombatImageView.SetImageDrawable(anim);
                                // Disposing the previous timer stops a cross-fade that is still
                                // pending on an older drawable.
                                if (fadeTimer != null)
                                {
                                    fadeTimer.Dispose();
                                }
                                // A due time of 15000 ms with period -1 fires once and does not
                                // repeat.
                                fadeTimer = new System.Threading.Timer((a) =>
                                {
                                    ((Activity)Context).RunOnUiThread(() =>
                                    {
                                        anim.StartTransition(1000);
                                    });
                                }, null, 15000, -1);

                            });
                            
                        
                        }
                    }
                }
                catch (Exception)
                {
                    // A failed download or decode clears the flag, so the listener tries again on
                    // the next network failure.
                    showingWombat = false;
                }
            }
        }
        /// <summary>
        /// Clears the flag at once, but the view is only made Invisible later on the UI thread, so
        /// it keeps its place in the layout.
        /// </summary>
        void hideWombat(){
            showingWombat = false;
            ((Activity)Context).RunOnUiThread(() =>
            {
                if (wombatImageView != null)
                {
                    wombatImageView.Visibility = ViewStates.Invisible;
                }
            });
        }

        /// <summary>
        /// Maps an ad type to its size in pixels; unlisted types, Web600x90 among them, get
        /// 250x250.
        /// </summary>
        private Rect GetAdBounds(WombatAdType type)
        {
            switch (type)
            {
                case Wombat.WombatAdType.Web728x90:
                    return new Rect(0, 0, 728, 90);
     
                case Wombat.WombatAdType.Web500x130:
                    return new Rect(0, 0, 500, 130);
        
                case Wombat.WombatAdType.Web300x250:
                    return new Rect(0, 0, 300, 250);
          
                case Wombat.WombatAdType.Web250x250:
                    return new Rect(0, 0, 250, 250);

                case Wombat.WombatAdType.Web250x125:
                    return new Rect(0, 0, 250, 125);
              
                case Wombat.WombatAdType.Web292x60:
                    return new Rect(0, 0, 292, 60);
            
                case Wombat.WombatAdType.Web160x600:
                    return new Rect(0, 0, 160, 600);
       
                case Wombat.WombatAdType.Win8SmallFlag180x240:
                    return new Rect(0, 0, 180, 240);

                case Wombat.WombatAdType.Win8LargeFlag210x280:
                    return new Rect(0, 0, 210, 280);
          
                case Wombat.WombatAdType.Web300x600:
                    return new Rect(0, 0, 300, 600);
                default:
                    return new Rect(0, 0, 250, 250);
            }
        }

        private void RequestNewAd()
        {
            // AdRecieved is passed as the callback, so replies come back through it.
            Wombat.WombatLib.RequestAd(AdRecieved, WombatAdType);
            
        }

        private void CheckInit()
        {
            // An unset key is null or "", and waits for a later attach.
            if (!DidInit && !String.IsNullOrEmpty(WombatAppKey))
            {
                // The flag is set before Initialize is called, so later attaches skip it.
                DidInit = true;
                Wombat.WombatLib.Initialize(WombatAppKey, null);
            }
        }

    }
}
