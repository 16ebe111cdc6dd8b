/*
 * Modal prompt that offers to open the app's store page. The portrait layout draws a dialog with a
 * yes and a no button, plus an animated shine over yes; the snap layout draws only a scaled
 * background tile. Becoming visible restarts the shine, Update advances it on a timer and Draw
 * picks its cell from a 4×4 sprite sheet. Yes opens the store unless the main menu's
 * ShowingRateTask flag is already set, then closes the dialog; no and the back button only close
 * it.
 */
using System;
using Android.Content;
using BubblePop.GameModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input.Touch;
using Android.Net;
using Salad;
using Android.App;
using Microsoft.Xna.Framework.Graphics;

namespace BubblePop.Screens
{
    public class ReviewDialog : SaladGameComponent
    {
        /// <summary>
        /// Looked up from the game by key on every access, so an entry of another type makes the
        /// cast throw.
        /// </summary>
        public MainMenu MainMenu
        {
            get { return (MainMenu) game["mainMenu"]; }
        }

        /// <summary>
        /// Base resolutions for the two layouts: 960×1600 portrait and 320×768 snap.
        /// </summary>
        private Salad.DrawMode portraitDraw = new DrawMode(960,1600);
        private Salad.DrawMode snapDraw = new DrawMode(320,768);

        const int YES_BUTTON = 0;
        const int NO_BUTTON = 1;

        //shine on YES
        public readonly TimeSpan SHINE_TIME = TimeSpan.FromMilliseconds(90);
        const int SHINE_FRAMES = 16;
        const int TOTAL_SHINE_FRAMES = 24;
        const int SHINE_DIM = 4;

        public int ShineFrame;
        public TimeSpan ShineTime;

        public ReviewDialog(SaladGame game)
            : base(game)
        {

        }

        public override void Initialize()
        {
            base.Initialize();

            // Button order must match YES_BUTTON and NO_BUTTON, because ButtonSelected and the
            // shine drawing index buttons by those values.
            InitializeDrawMode(portraitDraw,
                               new GameButton[]
                                   {
                                       new GameButton(new Vector2(480, 1050), "reviewdialog/yesbutton",
                                                      "reviewdialog/yesbuttonpressed"), 
                                       new GameButton(new Vector2(130, 470), "nobutton",  "pressednobutton"), 
                                   });

            // The snap layout has no buttons; in that layout Draw only paints the background tile.
            InitializeDrawMode(snapDraw,null);

            RegisterDemandAssets(new string[] {"reviewdialog/yesbutton", "reviewdialog/yesbuttonpressed", "reviewdialog/dialog", "nobutton", "pressednobutton"});
        }

        protected override void OnVisibleChanged(object sender, EventArgs args)
        {
            base.OnVisibleChanged(sender, args);

            // Resetting here makes the shine start from frame 0 each time the dialog is shown.
            if (Visible)
            {
                //wake up the shiner!
                ShineTime = TimeSpan.Zero;
                ShineFrame = 0;
            }
        }

        protected override void OnEnabledChanged(object sender, EventArgs args)
        {
            base.OnEnabledChanged(sender, args);
        }

        internal override void OnBackButton()
        {
            // Back behaves like no: the dialog closes without opening the store.
            ButtonSelected(NO_BUTTON);
        }

        protected override GameButtonState GetButtonState(int button)
        {
            return GameButtonState.ClickableNormal;
        }

    
        public override void ButtonSelected(int button)
        {
            if (button == YES_BUTTON)
            {
                // Open the page
                if (!MainMenu.ShowingRateTask)
                {
                    Salad.AppSettingsManager.AppSettings.ReviewedGameAlready = true;

                    // The market scheme with the running package name asks the device's store app
                    // for this app's page.
                    var intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse("market://details?id=" + Application.Context.PackageName));

                    // On Android, starting an activity from the application context rather than
                    // from an activity requires the NewTask flag.
                    intent.AddFlags(ActivityFlags.NewTask);

                    try
                    {
                        Application.Context.StartActivity(intent);
                    }
                    catch (ActivityNotFoundException)
                    {
                        // No installed app handles the store link; the dialog still closes below.
                    }
                    
                    // The flag is set even when no app handled the link, so later yes taps skip
                    // the store while it stays set.
                    MainMenu.ShowingRateTask = true;
                }

                ChildPopOut();
            }
            else if (button == NO_BUTTON)
            {
                ChildPopOut();
            }

        }

        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);

            ShineTime += gameTime.ElapsedGameTime;
            // Strictly greater: the frame advances only after more than 90 ms, and the leftover
            // time is dropped, so slow frames stretch the cycle.
            if (ShineTime > SHINE_TIME)
            {
                ShineTime = TimeSpan.Zero;
                // The frame runs 0 to 23 and then wraps to 0.
                ShineFrame = (ShineFrame + 1) % (TOTAL_SHINE_FRAMES);
            }   

        }

        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);

            if (DrawMode == snapDraw)
            {
                GraphicsDevice.Clear(new Color(25, 54, 59));

                Texture2D background = AssetHelper.GetTexture("snaptile");

                // A base width of 320 with a 640×400 tile gives scale 0.5, height 200 and top y
                // (768 − 200)/2 = 284, centring the tile vertically.
                float scale = DrawMode.BaseWidth/(float) background.Width;

                int height = (int) (scale*background.Height + 0.5f);

                batch.Draw(background, new Rectangle(0, (DrawMode.BaseHeight - height)/2, DrawMode.BaseWidth, height),
                           Color.White);
            }
            else
            {
                // (480, 800) is the centre of the 960×1600 layout.
                batch.DrawAssetCentered(AssetHelper.GetTexture("reviewdialog/dialog"), new Vector2(480, 800), Color.White);
                DrawAllButtons();

                //shine on the yes!
                var shine = AssetHelper.GetTexture("largebuttonshine");
                var yestexture = AssetHelper.GetTexture("reviewdialog/yesbutton");
                // Frame 6 gives column 2 and row 1; each cell is a quarter of the sheet's width
                // and height.
                int shineX = ShineFrame%SHINE_DIM;
                int shineY = ShineFrame/SHINE_DIM;

                int shineWidth = shine.Width/SHINE_DIM;
                int shineHeight = shine.Height/SHINE_DIM;

                // The yes button's centre minus half the yes texture's size lines the shine cell
                // up with that texture's top-left corner.
                batch.Draw(shine, DrawMode.Buttons[YES_BUTTON].Center - new Vector2(yestexture.Width, yestexture.Height)/2, new Rectangle(shineX*shineWidth, shineY * shineHeight, shineWidth, shineHeight), Color.White);

            }
        }
    }
}
