// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Phantom.Graphics;

namespace Phantom.Core
{
    /// <summary>
    /// The game: a stack of GameStates and a set of global components on top of MonoGame's Game.
    /// Each frame the global components are updated, then the states from the top down for as long
    /// as they propagate; the states are rendered from the lowest one that the transparent states
    /// above it leave visible, up to the top one, and the global components over them.
    /// </summary>
    public class PhantomGame : Microsoft.Xna.Framework.Game
    {
        public static PhantomGame Game { get; private set; }

        public static Microsoft.Xna.Framework.Game XnaGame
        {
            get { return Game; }
        }

        public static Random Randy = new Random();

        /// <summary>
        /// The Konsoul added with AddComponent.
        /// </summary>
        public Konsoul Console
        {
            get { return globals.GetComponentByType<Konsoul>(); }
        }

        /// <summary>
        /// Logical screen width in pixels.
        /// </summary>
        public int Width { get; private set; }

        /// <summary>
        /// Logical screen height in pixels.
        /// </summary>
        public int Height { get; private set; }

        public Vector2 Size
        {
            get { return new Vector2(Width, Height); }
        }

        /// <summary>
        /// Size of the back buffer.
        /// </summary>
        public Rectangle Resolution
        {
            get { return new Rectangle(0, 0, graphics.PreferredBackBufferWidth, graphics.PreferredBackBufferHeight); }
        }

        public Color BackgroundColor = Color.Black;

        /// <summary>
        /// When set, called before each frame is rendered instead of selecting the back buffer and
        /// clearing it with BackgroundColor.
        /// </summary>
        public Action PreRender;

        private GraphicsDeviceManager graphics;
        private Content content = new Content();
        private List<GameState> states = new List<GameState>();
        private Component globals = new Component();
        private bool contentLoaded;

        public PhantomGame(int width, int height, string title)
        {
            Game = this;
            this.Width = width;
            this.Height = height;
            graphics = new GraphicsDeviceManager(this);
            Content = new FileContentManager(Services, "Content");
            Window.Title = title;
            SetupGraphics();
        }

        public virtual void SetupGraphics()
        {
            graphics.PreferredBackBufferWidth = Width;
            graphics.PreferredBackBufferHeight = Height;
            IsMouseVisible = true;
        }

        /// <summary>
        /// Loads the assets registered in content. Called once, before the first update.
        /// </summary>
        protected virtual void LoadContent(Content content)
        {
            foreach (string asset in content.Assets)
                Content.Load<Texture2D>(asset);
        }

        protected override void BeginRun()
        {
            base.BeginRun();
            if (contentLoaded)
                return;
            contentLoaded = true;
            // MonoGame's Initialize, which Game1 does not call, would apply the window size and load the content.
            SetupGraphics();
            graphics.ApplyChanges();
            LoadContent(content);
        }

        protected virtual void OnExit(object sender, EventArgs e)
        {
        }

        protected override void OnExiting(object sender, ExitingEventArgs args)
        {
            OnExit(sender, args);
            base.OnExiting(sender, args);
        }

        /// <summary>
        /// Adds a global component, updated and rendered every frame whatever the state.
        /// </summary>
        public void AddComponent(Component component)
        {
            globals.AddComponent(component);
        }

        public void PushState(GameState state)
        {
            states.Add(state);
            state.OnAdd(null);
        }

        public void PopState()
        {
            GameState state = states[states.Count - 1];
            states.RemoveAt(states.Count - 1);
            state.OnRemove();
        }

        /// <summary>
        /// Replaces the top state.
        /// </summary>
        public void PopAndPushState(GameState state)
        {
            PopState();
            PushState(state);
        }

        /// <summary>
        /// Puts state directly below existing.
        /// </summary>
        public void PushBefore(GameState existing, GameState state)
        {
            states.Insert(states.IndexOf(existing), state);
            state.OnAdd(null);
        }

        /// <summary>
        /// Pops states until the top one is a T.
        /// </summary>
        public void PopStateUntil<T>() where T : GameState
        {
            while (states.Count > 0 && !(states[states.Count - 1] is T))
                PopState();
        }

        protected override void Update(GameTime gameTime)
        {
            float elapsed = (float)gameTime.ElapsedGameTime.TotalSeconds;
            globals.Update(elapsed);
            if (Console == null || !Console.Blocking)
            {
                GameState[] stack = states.ToArray();
                for (int i = stack.Length - 1; i >= 0; i--)
                {
                    if (!states.Contains(stack[i]))
                        continue;
                    stack[i].Update(elapsed);
                    if (!stack[i].Propagate)
                        break;
                }
            }
            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime)
        {
            if (PreRender != null)
            {
                PreRender();
            }
            else
            {
                GraphicsDevice.SetRenderTarget(null);
                GraphicsDevice.Clear(BackgroundColor);
            }

            RenderInfo info = new RenderInfo();
            info.Width = Width;
            info.Height = Height;
            info.Elapsed = (float)gameTime.ElapsedGameTime.TotalSeconds;
            Render(info);
            globals.Render(info);
            base.Draw(gameTime);
        }

        /// <summary>
        /// Renders the visible part of the state stack into the current render target.
        /// </summary>
        public virtual void Render(RenderInfo info)
        {
            int bottom = states.Count - 1;
            while (bottom > 0 && states[bottom].Transparent)
                bottom--;
            for (int i = Math.Max(bottom, 0); i < states.Count; i++)
            {
                info.IsTopState = i == states.Count - 1;
                states[i].Render(info);
            }
        }
    }
}
