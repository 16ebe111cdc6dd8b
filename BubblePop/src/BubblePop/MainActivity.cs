/*
 * Hosts the game inside an Android activity: OnCreate builds a RelativeLayout, puts the game's own
 * Android view in it and starts the game loop. The static Instance lets other code reach the
 * activity after that. The activity can also open a store search, and it can lay a scrollable HTML
 * text view over the game for instructions, which HideInstructions removes again.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Graphics;
using Android.Text;

using Microsoft.Xna.Framework;

using BubblePop;
using Salad;

namespace BubblePop
{
    [Activity(Label = "BubblePop",
        MainLauncher = true,
		Icon = "@drawable/icon",
        AlwaysRetainTaskState = true,
		Theme="@android:style/Theme.NoTitleBar",
		LaunchMode = LaunchMode.SingleInstance,
		ScreenOrientation = ScreenOrientation.SensorLandscape,
        ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.KeyboardHidden | ConfigChanges.Keyboard)]
	public class MainActivity : AndroidGameActivity {

		/// <summary>
		/// Assigned in OnCreate and null before it, so callers without a reference to the activity
		/// can reach its members.
		/// </summary>
		public static MainActivity Instance;

        public RelativeLayout RootLayout;

        public bool AmazonAdShowing
        {
            get;
            private set;
        }

		protected override void OnCreate(Bundle bundle) {
			base.OnCreate(bundle);
			Instance = this;

            Com.Amazon.Device.Ads.AdRegistration.SetAppKey("YOUR_AMAZON_APP_KEY");

            RootLayout = new RelativeLayout(this.BaseContext);
        
            var game = new BubblePopGame();

            // The game's view is added first, so views added later, such as the instruction text,
            // are drawn above it.
            RootLayout.AddView(game.Services.GetService(typeof(View)) as View);
            SetContentView(RootLayout);
            game.Run();
		}

        public void ShowMoreGames()
        {
            var intent = new Intent(Intent.ActionView,
                                    Android.Net.Uri.Parse("market://search?q=pub:Example%20Games%20Studio"));
            // NewTask is set because the intent is started from the application context rather
            // than from an activity.
            intent.AddFlags(ActivityFlags.NewTask);
            try
            {
                Android.App.Application.Context.StartActivity(intent);
            }
            catch (ActivityNotFoundException)
            {
                // No installed app handles the store link.
            }
        }

        TextView instructionView;

        public void ShowInstructions(string html, DrawMode saladDrawMode)
        {
            instructionView = new TextView(ApplicationContext);

            ISpanned spanned = Html.FromHtml(html);
            instructionView.SetText(spanned, TextView.BufferType.Spannable);

            instructionView.SetTextSize(Android.Util.ComplexUnitType.Pt, 12f);

			instructionView.VerticalScrollBarEnabled = true;
			instructionView.ScrollBarStyle = ScrollbarStyles.InsideOverlay;

			// Rows are matched in order and the empty last row is the default; a negative
			// attribute means that state must be absent. Every row maps to white, so the text
			// stays white whether it is focused, pressed or disabled.
			int[][] colorState = new int[4][];
			int[] colorColor = new int[4];

			colorState[0] = new int[] { Android.Resource.Attribute.StateFocused };
			colorState[1] = new int[] { Android.Resource.Attribute.StatePressed, -Android.Resource.Attribute.StateEnabled };
			colorState[2] = new int[] { -Android.Resource.Attribute.StateEnabled };
			colorState[3] = new int[] { };

			colorColor[0] = Android.Graphics.Color.White.ToArgb();
			colorColor[1] = Android.Graphics.Color.White.ToArgb();
			colorColor[2] = Android.Graphics.Color.White.ToArgb();
			colorColor[3] = Android.Graphics.Color.White.ToArgb();

			var colorList = new Android.Content.Res.ColorStateList(colorState, colorColor);

			instructionView.SetTextColor(colorList);

			// Lets the text scroll by touch when it is taller than the view.
			instructionView.MovementMethod = new Android.Text.Method.ScrollingMovementMethod();

			// The left margin grows with the game's scale: at Scale.X 1.5 this is 112, so the text
			// gets 177 pixels on the left against 65 on the right.
			int textLeftMargin = (int)(75 * saladDrawMode.Scale.X);

            var layoutParams = new RelativeLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
            layoutParams.AddRule(LayoutRules.AlignParentTop);
            layoutParams.AddRule(LayoutRules.AlignParentLeft);
            layoutParams.SetMargins(65 + textLeftMargin, 0, 65, 0);
            RootLayout.AddView(instructionView, layoutParams);
        }
        public void HideInstructions()
        {
            RootLayout.RemoveView(instructionView);
            instructionView = null;
        }
    }
}
