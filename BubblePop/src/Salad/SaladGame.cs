/*
 * Defines a data-contract record of player progress and options, and a base game that runs named
 * screen components. Subclasses register a loading screen and other screens through
 * AddLoadingScreenComponent and AddSaladComponent before Initialize runs, because Initialize reads
 * the loading screen from ComponentMap and draws it at once. Each Update loads assets within half
 * a frame, advances the screen slide and the background crossfade, and reads input. It then
 * updates only the deepest active child of each component chain. Draw paints the background in
 * window pixels, then each visible component under its draw-mode transform plus any slide offset,
 * then its chained children. SetupDrawMode picks a letterboxed scale for each component, and
 * GetRawTouchState turns touch and mouse input back into that component's coordinates.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Graphics;

using BubblePop.GameModel;

namespace Salad
{
    [System.Runtime.Serialization.DataContract]
    public class AppSettings
    {
        //Used to determine if serialization failed because of an update to the settings serialization format
        public const int CUR_UPDATE = 1;
		
		/// <summary>
		/// Lists the concrete types that the settings graph and the object-typed dictionary values
		/// hold, for use as known types when serializing.
		/// </summary>
		public static Type[] SerializationTypes = new Type[]
		{
			typeof(SaladSettings),
			typeof(AppSettings),
			typeof(List<int>),
			typeof(ScoreRecord),
			typeof(List<ScoreRecord>),
			typeof(Dictionary<string, object>),
			typeof(List<int>),
			typeof(List<string>),
			typeof(Vector2),
			typeof(PlayerData),
		};

        [System.Runtime.Serialization.DataMember]
        public bool ReviewedGameAlready;
        [System.Runtime.Serialization.DataMember]
        public bool ShownReviewOnPackScreen;

        [System.Runtime.Serialization.DataMember]
        public bool StartOnGameScreen;
        
        [System.Runtime.Serialization.DataMember]
        public int GamesPlayed;
        [System.Runtime.Serialization.DataMember]
        public int LastSeenPack;

        /// <summary>
        /// Values are typed object, so what they hold has to be one of the types listed in
        /// SerializationTypes to be described to a serializer.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public Dictionary<string, object> CurrentGameData = new Dictionary<string, object>();

        [System.Runtime.Serialization.DataMember]
        public Dictionary<string, PlayerData> PlayerInfo = new Dictionary<string, PlayerData>();

        /// <summary>
        /// Pack and level numbers start at 1, as do the unlocked counters below.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public int PackId = 1;

        [System.Runtime.Serialization.DataMember]
        public int LevelId = 1;

        [System.Runtime.Serialization.DataMember]
        public bool ClassicMode = false;
        
        [System.Runtime.Serialization.DataMember]
        public int Highscore;

        [System.Runtime.Serialization.DataMember]
        public Dictionary<string, object> LocalHighScoreData = new Dictionary<string, object>();


        [System.Runtime.Serialization.DataMember]
        public int UnlockedPack = 1;

        [System.Runtime.Serialization.DataMember]
        public int UnlockedLevel = 1;

        [System.Runtime.Serialization.DataMember]
        public bool ShowShapesInBubbles = true;

        [System.Runtime.Serialization.DataMember]
        public bool TutorialMode = true;
    }

    public class SaladGame : Game
    {
        /// <summary>
        /// These statics are overwritten by every SaladGame constructor, so the colors passed by
        /// the last game constructed are the ones in effect.
        /// </summary>
        public static Color MAIN_COLOR = Color.Black;
        public static Color ACCENT_COLOR = Color.White;

        public string GameName;

        /// <summary>
        /// One duration serves both the screen slide transition and the background crossfade.
        /// </summary>
        public TimeSpan BaseTransitionTime = TimeSpan.FromMilliseconds(800);

        public GraphicsUtil Util; //For helpful drawing functions

        /// <summary>
        /// Filled lazily by GetScoreManager, one manager per name.
        /// </summary>
        Dictionary<string, HighScoreManager> ScoreManagers;

        /// <summary>
        /// Maps screen names to components; each component here is also in the engine's Components
        /// list, which decides update and draw order.
        /// </summary>
        Dictionary<string, SaladGameComponent> ComponentMap;

        GraphicsDeviceManager graphics;

        internal SaladSpriteBatch gameBatch;

        public SaladSounds SoundsEngine;

        /// <summary>
        /// With the default fixedTimeStep of false, Update runs once per frame with a variable
        /// elapsed time. TargetElapsedTime still matters because Update spends at most half of it
        /// loading assets.
        /// </summary>
        public SaladGame(string gameName, DisplayOrientation supportedOrientations, Color mainColor, Color accentColor, bool fixedTimeStep = false, TimeSpan? targetTimeStep = null) {
            graphics = new GraphicsDeviceManager(this);
            graphics.SupportedOrientations = supportedOrientations;
            graphics.IsFullScreen = true;
            IsMouseVisible = true;
            Content.RootDirectory = "Content";

            IsFixedTimeStep = fixedTimeStep;
            if (targetTimeStep.HasValue) {
                TargetElapsedTime = targetTimeStep.Value;
            } else {
                // At 35 ms, the per-frame asset-loading budget in Update is 17.5 ms.
                TargetElapsedTime = TimeSpan.FromMilliseconds(35); //Target 30 fps
            }

            GameName = gameName;

            MAIN_COLOR = mainColor;
            ACCENT_COLOR = accentColor;

            ScoreManagers = new Dictionary<string, HighScoreManager>();
            ComponentMap = new Dictionary<string, SaladGameComponent>();

            SoundsEngine = new SaladSounds(this);
            // The sound engine is added before any screen component, so it comes ahead of them in
            // Components order.
            Components.Add(SoundsEngine);

            // Any window size change reruns SetupDrawMode for the visible components and their
            // child chains.
            Window.ClientSizeChanged += OnResize;

            // The resource base name is built from gameName, so gameName has to match the
            // namespace of the resources compiled into this assembly.
            resourceManager = new System.Resources.ResourceManager(gameName + ".Resources.AppResources", 
                System.Reflection.Assembly.GetExecutingAssembly());
        }

        public System.IO.Stream OpenResolvedResourceStream(string originalPath)
        {
            return null;
        }

        System.Resources.ResourceManager resourceManager;

        public string GetResourceString(string id)
        {
            var result = resourceManager.GetString(id);
            // A missing entry returns the id itself, so the caller gets the key text rather than
            // null.
            return (result == null) ? id : result;
        }

        /// <summary>
        /// Throws KeyNotFoundException for a name that was never registered.
        /// </summary>
        public SaladGameComponent this[string name] { get { return ComponentMap[name]; } }

        public HighScoreManager GetScoreManager(string name) {
            HighScoreManager scoreManager;
            // The manager is created on first request and cached, so the same name always yields
            // the same instance.
            if (!ScoreManagers.TryGetValue(name, out scoreManager)) {
                scoreManager = new HighScoreManager(name);
                ScoreManagers[name] = scoreManager;
            }
            return scoreManager;
        }
        
        protected override void Initialize() {
            // Util and gameBatch are created before base.Initialize, so they already exist when
            // the registered components are initialized.
            Util = new GraphicsUtil(GraphicsDevice);
            gameBatch = new SaladSpriteBatch(GraphicsDevice);

            base.Initialize();

			//This is basically a busy wait. Tried using async/await to work around this, but ran into issues
			//because tasks do not scale their native thread when under load, effectively locking the game for a few
			//ticks to wait for the content to load.

			while (!AssetHelper.DoneFirstLoad) {
				AssetHelper.LoadOne();
			}

            #region Switch to Landscape Mode (Edited)
            
            var view = Services.GetService<Android.Views.View>();
            var width = view.Width;
            var height = view.Height;

            // If the view is uninitialized at this stage, ie, the above 2 members are simply zero
            if (width == 0 || height == 0)
            {
                width = Window.ClientBounds.Width;
                height = Window.ClientBounds.Height;
            }

            // Forces a landscape back buffer whatever the reported orientation: a 720 by 1280 view
            // gives a 1280 by 720 buffer.
            graphics.PreferredBackBufferWidth = Math.Max(width, height);
            graphics.PreferredBackBufferHeight = Math.Min(width, height);
            graphics.ApplyChanges();

            #endregion


            // Requires an earlier AddLoadingScreenComponent call; without it this lookup throws.
            SetupDrawMode(ComponentMap[LOADING_SCREEN]);

            // The background is drawn with no transform, in window pixels, and the loading screen
            // with its own draw-mode transform. Present then shows this frame right away, before
            // the first regular Draw.
            gameBatch.Begin();
            DrawBackground(null);
            gameBatch.End();

            gameBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, null, null, null, null, ComponentMap[LOADING_SCREEN].DrawMode.Transform);
            ComponentMap[LOADING_SCREEN].Draw(null);
            gameBatch.End();

			GraphicsDevice.Present();
		}
        
        readonly string LOADING_SCREEN = "loadingScreen";

        /// <summary>
        /// Making the loading screen the TransitionSource means the first StartTransition slides
        /// away from it. It is enabled and visible from the start.
        /// </summary>
        protected void AddLoadingScreenComponent(SaladGameComponent component) {
            TransitionSource = LOADING_SCREEN;
            AddSaladComponent(LOADING_SCREEN, component);
            component.Visible = component.Enabled = true;
        }

        /// <summary>
        /// Components are drawn and updated in the order they are added here, and that order also
        /// decides which way a transition slides.
        /// </summary>
        protected void AddSaladComponent(string name, SaladGameComponent component) {
            ComponentMap[name] = component;
            Components.Add(component); //Add to the game engine loop
        }

		/// <summary>
		/// backgroundImage is the current image; lastBackgroundImage is the previous one, which
		/// DrawBackground fades out from.
		/// </summary>
		string backgroundImage, lastBackgroundImage;
		TimeSpan backgroundTransitionTime;

		public void SetBackgroundImage(string background)
		{
			// A crossfade starts only when an image was already set and the name changes. The
			// first call, or a call with the same name, starts no timer, although
			// lastBackgroundImage is still updated.
			if (backgroundImage != null && background != backgroundImage) {
				backgroundTransitionTime = BaseTransitionTime;
			}
			lastBackgroundImage = backgroundImage;
			backgroundImage = background;
        }
		
        #region Handle Resize

        /// <summary>
        /// Recomputes the draw mode of each visible component and of every child down its
        /// ActiveChild chain. Hidden components are set up again when StartTransition makes them
        /// visible.
        /// </summary>
        protected void OnResize(object sender, EventArgs e) {
            foreach (var baseComponent in Components) {
                var component = baseComponent as SaladGameComponent;
                if (component != null && component.Visible) {
                    SetupDrawMode(component);
                    while (component.ActiveChild != null) {
                        component = component.ActiveChild;
                        SetupDrawMode(component);
                    }
                }
            }
        }

        #endregion

        #region Transitions

        /// <summary>
        /// Counts up from zero to BaseTransitionTime while IsTransitioning is set.
        /// </summary>
        public TimeSpan TransitionTime;
        public string TransitionSource, TransitionDest;
        public bool IsTransitioning;

        //Some nice finishing work --> Makes the transitions ease in/out instead of linear transitions!!!
        public double GetEasedTransitionFrame() {
            //Cubic
            return 1 - Math.Pow(1 - TransitionTime.TotalSeconds / BaseTransitionTime.TotalSeconds, 3);
        }
        
        /// <summary>
        /// An unknown destination throws even when a transition is already running; a known one is
        /// ignored until the current transition ends. The source is disabled at once but stays
        /// visible until Update ends the slide. The destination is only enabled then, so neither
        /// screen updates during the slide.
        /// </summary>
        public virtual void StartTransition(string dest) {
            if (!ComponentMap.ContainsKey(dest)) {
                throw new Exception("Unknown Transition Targets");
            }

            if (IsTransitioning) return;

            TransitionTime = TimeSpan.Zero;
            IsTransitioning = true;
            TransitionDest = dest;

            // Assets for the destination are demanded, and its draw mode is set, before it becomes
            // visible and is first drawn.
            ComponentMap[TransitionDest].DemandAllAssets();
            SetupDrawMode(ComponentMap[TransitionDest]);
            ComponentMap[TransitionDest].Visible = true;
            ComponentMap[TransitionSource].Enabled = false;
        }

        #endregion
        
        //This method determines how to best scale the screen
        public void SetupDrawMode(SaladGameComponent component) {
            // Fits every draw mode to the window with one uniform scale and centres the leftover
            // space on one axis. It then keeps the mode whose aspect ratio is closest to the
            // window's. Every mode's Scale and Translate are written, not only those of the chosen
            // one. With no modes, DrawMode becomes null.
            int width, height;
            width = Window.ClientBounds.Width;
            height = Window.ClientBounds.Height;

            DrawMode bestMode = null;
            float minDiff = 0;
            
            //Try all the draw modes and choose the best fit
            for (int i = 0; i < component.AllDrawModes.Count; i++) {
                var mode = component.AllDrawModes[i];
                var moderatio = 1f * mode.BaseWidth / mode.BaseHeight;
                var targetratio = 1f * width / height;

                // Example: a 1280 by 720 window with an 800 by 480 mode gives 1280/800*480 = 768,
                // which exceeds 720. The scale becomes 720/480 = 1.5, the used width is 1200, and
                // Translate.X is 40. The ratio difference is about 0.111.
                if (((float)width / mode.BaseWidth) * mode.BaseHeight > height) {
                    mode.Scale.X = mode.Scale.Y = (float)height / mode.BaseHeight;
                    var leftoverx = width - mode.Scale.X * mode.BaseWidth;
                    mode.Translate.X = leftoverx / 2f;
                    mode.Translate.Y = 0;
                } else {
                    mode.Scale.X = mode.Scale.Y = (float)width / mode.BaseWidth;
                    var leftovery = height - mode.Scale.Y * mode.BaseHeight;
                    mode.Translate.Y = leftovery / 2f;
                    mode.Translate.X = 0;
                }

                var diff = Math.Abs(targetratio - moderatio);
                // The strict comparison keeps the earlier of two equally close modes.
                if (bestMode == null || diff < minDiff)
                {
                    bestMode = mode;
                    minDiff   = diff;
                }
            }

            component.DrawMode = bestMode;

            // OnResize runs after DrawMode is set, so the component sees its new scale.
            component.OnResize();
        }

        protected override void Update(GameTime gameTime)
        {
			//Attempt to Load more game assets if there is still more asset load work to be done
			if (!AssetHelper.Loaded) {
				var start = DateTime.Now;
				// Keeps loading until LoadOne reports completion or half a frame has passed, so
				// loading never stalls a frame for long.
				while(!AssetHelper.LoadOne()) {
					if (DateTime.Now - start > TimeSpan.FromTicks(TargetElapsedTime.Ticks / 2)) {
						break;
					}
				}
			}
			
            //Handle Transition Ending
            if (IsTransitioning)
            {
                TransitionTime += gameTime.ElapsedGameTime;
                // When the slide completes, the source is hidden and the destination is enabled.
                // The destination then becomes the source for the next transition.
                if (TransitionTime >= BaseTransitionTime)
                {
                    ComponentMap[TransitionSource].Visible = false;
                    ComponentMap[TransitionDest].Enabled = true;
                    IsTransitioning = false;
                    TransitionSource = TransitionDest;
                }
            }

			//Handle background image transitions
			if (backgroundTransitionTime != TimeSpan.Zero) {
				// Counts down and clamps at zero; zero means no crossfade is drawn.
				backgroundTransitionTime -= gameTime.ElapsedGameTime;
				if (backgroundTransitionTime < TimeSpan.Zero) {
					backgroundTransitionTime = TimeSpan.Zero;
				}
			}

			#region Touch/Mouse/Keyboard

			touchCollection = TouchPanel.GetState();

			// The previous states are saved before the new read, so the edge checks compare two
			// consecutive frames.
			lastMouseState = mouseState;
            mouseState = Mouse.GetState();

            lastKeyboardState = keyboardState;
            keyboardState = Keyboard.GetState();

            // Back and Escape count only on the frame they go down, while the gamepad Back button
            // counts on every frame it is held.
            bool GameBackButton = 
                GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed ||
                IsKeyPressed(Keys.Back) ||
                IsKeyPressed(Keys.Escape);
			
			#endregion

			#region Component Processing

			for (int k = 0; k < Components.Count; k++) {
                var gameComponent = (GameComponent)Components[k];
                
                //Handle all the game components (Components enabled are updated)
                var drawableBaseComponent = gameComponent as SaladGameComponent;
                if (drawableBaseComponent == null)
                {
                    if (gameComponent.Enabled) gameComponent.Update(gameTime);
                }
                else //Framework components, go up the chain and find the active one
                {
                    // Walks down ActiveChild to the deepest component. Only that component is
                    // updated and gets the back button; its parents are not updated while it
                    // exists. childTransitioning is true whenever at least one child is present.
                    var component = drawableBaseComponent;
                    bool childTransitioning = false;
                    while (component.ActiveChild != null)
                    {
                        component = component.ActiveChild;
                        childTransitioning = true;
                    }

                    if (component.Enabled)
                    {
                        if (childTransitioning)
                            component.UpdateChildTransitions(gameTime);

                        //Also, Handle back button here
                        if (GameBackButton) component.OnBackButton();
                        component.Update(gameTime);
                    }
                }
            }
			
			#endregion
        }

        TouchCollection touchCollection;
        MouseState lastMouseState, mouseState;

        KeyboardState lastKeyboardState, keyboardState;

        /// <summary>
        /// True only on the frame the key goes from up to down.
        /// </summary>
        public bool IsKeyPressed(Keys key)
        {
            return keyboardState.IsKeyDown(key) && !lastKeyboardState.IsKeyDown(key);
        }
        public bool IsKeyJustReleased(Keys key)
        {
            return !keyboardState.IsKeyDown(key) && lastKeyboardState.IsKeyDown(key);
        }
        public bool IsKeyDown(Keys key)
        {
            return keyboardState.IsKeyDown(key);
        }

        public int GetScrollWheelDelta()
        {
            // Positive or negative change in the wheel since the previous Update.
            return mouseState.ScrollWheelValue - lastMouseState.ScrollWheelValue;
        }

        /// <summary>
        /// Maps screen pixels into the draw mode's base coordinates by undoing the translation and
        /// then the scale. With Translate.X 40 and Scale.X 1.5, a touch at x 640 maps to
        /// (640-40)/1.5 = 400. A touch with no previous location reports an Invalid previous state
        /// at zero.
        /// </summary>
        public TouchCollection GetRawTouchState(DrawMode drawMode)
        {
            var touchTouches = new List<TouchLocation>();
            for (var i = 0; i < touchCollection.Count; i++ )
            {
                var touch = touchCollection[i];

                TouchLocation prevLocation;
                var hasPrevLocation = touch.TryGetPreviousLocation(out prevLocation);

                var curPos = new Vector2(
                    (touch.Position.X - drawMode.Translate.X) / drawMode.Scale.X,
                    (touch.Position.Y - drawMode.Translate.Y) / drawMode.Scale.Y);

                var prevPos = prevLocation.Position;
                
                if (hasPrevLocation)
                    prevPos = new Vector2(
                        (prevPos.X - drawMode.Translate.X) / drawMode.Scale.X,
                        (prevPos.Y - drawMode.Translate.Y) / drawMode.Scale.Y);
                
                touchTouches.Add(
                    new TouchLocation(
                        touch.Id,
                        touch.State,
                        curPos,
                        hasPrevLocation ? prevLocation.State : TouchLocationState.Invalid,
                        hasPrevLocation ? prevPos : Vector2.Zero
                        ));
            }

            // The left mouse button is added as an extra touch with id int.MaxValue. A press edge
            // gives Pressed, holding gives Moved and a release edge gives Released. Up in both
            // frames adds nothing, and the previous state is always reported as Moved.
            var mouseTouchState = TouchLocationState.Invalid;

            if (lastMouseState.LeftButton == ButtonState.Released && mouseState.LeftButton == ButtonState.Pressed)
            {
                mouseTouchState = TouchLocationState.Pressed;
            }
            else if (lastMouseState.LeftButton == ButtonState.Pressed && mouseState.LeftButton == ButtonState.Pressed)
            {
                mouseTouchState = TouchLocationState.Moved;
            }
            else if (lastMouseState.LeftButton == ButtonState.Pressed && mouseState.LeftButton == ButtonState.Released)
            {
                mouseTouchState = TouchLocationState.Released;
            }

            if (mouseTouchState != TouchLocationState.Invalid)
            {
                touchTouches.Add(
                    new TouchLocation(
                        int.MaxValue,
                        mouseTouchState,
                        new Vector2(
                            (mouseState.X - drawMode.Translate.X) / drawMode.Scale.X,
                            (mouseState.Y - drawMode.Translate.Y) / drawMode.Scale.Y),
                        TouchLocationState.Moved,
                        new Vector2(
                            (lastMouseState.X - drawMode.Translate.X) / drawMode.Scale.X,
                            (lastMouseState.Y - drawMode.Translate.Y) / drawMode.Scale.Y)
                        ));
            }


            var newTouchCollection = new TouchCollection(touchTouches.ToArray());


            return newTouchCollection;
        }

        /// <summary>
        /// Picks the larger of the two fit scales, so the texture covers the whole screen and the
        /// overflow is cropped. A 1024 square texture on 1280 by 720 gets 1280/1024 = 1.25 and
        /// fills 1280 by 1280.
        /// </summary>
        public float GetBackgroundScale(Texture2D tex, float screenWidth, float screenHeight) {
            float scale = 1f;
            if (((float)screenWidth / tex.Width) * tex.Height > screenHeight) {
                scale = (float)screenWidth / tex.Width;
            } else {
                scale = (float)screenHeight / tex.Height;
            }
            return scale;
        }

        /// <summary>
        /// Draws into whatever batch the caller has begun; gameTime is unused, so Initialize can
        /// pass null. The texture is centred on the window.
        /// </summary>
        public virtual void DrawBackground(GameTime gameTime) {
            float backgroundWidth = Window.ClientBounds.Width;
            float backgroundHeight = Window.ClientBounds.Height;
            var bgCenter = new Vector2(backgroundWidth, backgroundHeight) / 2f;

			if (lastBackgroundImage != null && backgroundTransitionTime != TimeSpan.Zero)
			{
				// The new image fades in over the old one at full opacity: with 800 ms total and
				// 200 ms remaining, its alpha is 0.75.
				var backgroundLerp = 1f - (float)(backgroundTransitionTime.TotalSeconds / BaseTransitionTime.TotalSeconds);

                var tex = AssetHelper.GetTexture(lastBackgroundImage);
                var scale = GetBackgroundScale(tex, backgroundWidth, backgroundHeight);

                gameBatch.Draw(tex, bgCenter, null, Color.White, 0, new Vector2(tex.Width, tex.Height) / 2,
                    scale, SpriteEffects.None, 0);

				tex = AssetHelper.GetTexture(backgroundImage);
                scale = GetBackgroundScale(tex, backgroundWidth, backgroundHeight);

                gameBatch.Draw(tex, bgCenter, null, Color.White * backgroundLerp, 0, new Vector2(tex.Width, tex.Height) / 2,
                    scale, SpriteEffects.None, 0);
			}
			else if (backgroundImage != null)
			{
				var tex = AssetHelper.GetTexture(backgroundImage);
                var scale = GetBackgroundScale(tex, backgroundWidth, backgroundHeight);

                gameBatch.Draw(tex, bgCenter, null, Color.White, 0, new Vector2(tex.Width, tex.Height) / 2,
                    scale, SpriteEffects.None, 0);
            }
        }

        protected override void Draw(GameTime gameTime)
        {
            // The background is drawn first in window pixels with no transform, then every visible
            // component on top of it.
            GraphicsDevice.Clear(Color.Black);

            //Draw all the components
            gameBatch.Begin();

            DrawBackground(gameTime);

            for (int i = 0; i < Components.Count; i++) {
                var baseComponent = Components[i];
                var drawableGameComponent = baseComponent as DrawableGameComponent;
                var drawMode = (drawableGameComponent is SaladGameComponent) ? ((SaladGameComponent)drawableGameComponent).DrawMode : null;
                if (drawableGameComponent != null && drawableGameComponent.Visible) {
                    var combinedTransform = Matrix.Identity;

                    if (drawMode != null) {
                        // Reset each frame so that TransitionTransform holds the slide offset only
                        // while a transition is running.
                        drawMode.TransitionTransform = Matrix.Identity;
                        combinedTransform = drawMode.Transform;
                    }
                    
                    var translation = Vector2.Zero;

                    if (IsTransitioning)
                    {
                        var transitionDestInd = Components.IndexOf(ComponentMap[TransitionDest]);
                        var transitionSrcInd = Components.IndexOf(ComponentMap[TransitionSource]);

                        // When the destination comes later in Components than the source, it
                        // enters from the right, from +width to 0, while the source leaves to
                        // -width; otherwise the directions are mirrored. Halfway through, the
                        // eased value is 1-(0.5)^3 = 0.875, so on a 1280 wide window the
                        // destination sits at 160 and the source at -1120.
                        if (baseComponent == ComponentMap[TransitionDest])
                        {
                            if (transitionDestInd > transitionSrcInd)
                            {
                                translation.X = Window.ClientBounds.Width + Window.ClientBounds.Width * -(float)(1 - Math.Pow(1 - TransitionTime.TotalSeconds / BaseTransitionTime.TotalSeconds, 3));
                            }
                            else
                            {
                                translation.X = -Window.ClientBounds.Width + Window.ClientBounds.Width * (float)(1 - Math.Pow(1 - TransitionTime.TotalSeconds / BaseTransitionTime.TotalSeconds, 3));
                            }
                        }
                        else if (baseComponent == ComponentMap[TransitionSource])
                        {
                            if (transitionDestInd > transitionSrcInd)
                            {
                                translation.X = Window.ClientBounds.Width * -(float)(1 - Math.Pow(1 - TransitionTime.TotalSeconds / BaseTransitionTime.TotalSeconds, 3));
                            }
                            else
                            {
                                translation.X = Window.ClientBounds.Width * (float)(1 - Math.Pow(1 - TransitionTime.TotalSeconds / BaseTransitionTime.TotalSeconds, 3));
                            }
                        }

                        var matrix = Matrix.CreateTranslation(translation.X, translation.Y, 0);
                        if (drawMode != null) {
                            drawMode.TransitionTransform = matrix;
                        }

                        // The draw-mode transform is applied first and the translation after it,
                        // so the slide offset is in window pixels and unaffected by the scale.
                        combinedTransform = combinedTransform * matrix;
                    }
                    
                    // The component's matrix is set only for its own draw and then restored, so
                    // the next component starts from the saved state.
                    gameBatch.SaveContext();
                    gameBatch.MatrixContext(combinedTransform);

                    drawableGameComponent.Draw(gameTime);

                    gameBatch.RestoreContext();

                    //Draw all the Framework components in the chain
                    if (drawableGameComponent is SaladGameComponent)
                    {
                        var component = (SaladGameComponent)drawableGameComponent;
                        // Children are drawn after their parent under their own draw-mode
                        // transform alone, without the slide offset. While a child fades, an 85%
                        // black rectangle over the window, scaled by its transition value, dims
                        // what lies beneath it.
                        while (component.ActiveChild != null)
                        {
                            component = component.ActiveChild;
                            if (component.transitionMode == TransitionMode.FadingOut ||
                                component.transitionMode == TransitionMode.FadingIn ||
                                component.transitionMode == TransitionMode.FadedIn) {

                                Util.DrawRectangle(gameBatch,
                                    new Rectangle(0, 0, Window.ClientBounds.Width, Window.ClientBounds.Height),
                                    new Color(0f, 0f, 0f, 0.85f) * component.GetChildTransitionValue());
                            }
                            gameBatch.SaveContext();
                            gameBatch.MatrixContext(component.DrawMode.Transform);

                            component.Draw(gameTime);

                            gameBatch.RestoreContext();
                        }
                    }
                }
            }
            gameBatch.End();
        }
    }
}
