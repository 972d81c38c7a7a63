// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Phantom.Core;

namespace Phantom.Graphics
{
    /// <summary>
    /// Draws a RenderLayer's children in a number of passes. Each pass gets a begun SpriteBatch whose
    /// transform maps the world seen by the nearest GameState's camera (centred on its Position,
    /// scaled by its Zoom) onto the logical screen, and the logical screen onto the render target
    /// as the viewport policy says. Device resources are made at the first render.
    /// </summary>
    public class Renderer
    {
        public enum ViewportPolicy
        {
            /// <summary>
            /// Logical pixels are target pixels.
            /// </summary>
            MainViewport,
            /// <summary>
            /// The logical screen is scaled to the target on each axis.
            /// </summary>
            Logical,
            /// <summary>
            /// The logical screen is scaled evenly to fit the target, centred.
            /// </summary>
            Maintain,
            /// <summary>
            /// As Logical.
            /// </summary>
            Stretch,
            /// <summary>
            /// As Maintain.
            /// </summary>
            Fit
        }

        [Flags]
        public enum RenderOptions
        {
            None = 0,
            /// <summary>
            /// Asks for a Canvas (every renderer has one here).
            /// </summary>
            Canvas = 1,
            /// <summary>
            /// Draws in screen space, ignoring the camera.
            /// </summary>
            TargetIgnoreCamera = 2
        }

        public int Passes { get; private set; }

        private ViewportPolicy viewportPolicy;
        private RenderOptions options;
        private SpriteBatch batch;
        private Canvas canvas;

        internal Matrix Transform { get; private set; }

        internal GraphicsDevice Device
        {
            get { return batch.GraphicsDevice; }
        }

        public Renderer(int numLayers, ViewportPolicy viewportPolicy, RenderOptions opts = RenderOptions.None)
        {
            this.Passes = numLayers;
            this.viewportPolicy = viewportPolicy;
            this.options = opts;
            this.canvas = new Canvas(this);
        }

        internal void Render(RenderLayer layer, RenderInfo outer)
        {
            if (batch == null)
                batch = new SpriteBatch(Phantom.Core.PhantomGame.XnaGame.GraphicsDevice);
            Viewport viewport = batch.GraphicsDevice.Viewport;

            GameState state = layer.GetAncestor<GameState>();
            RenderInfo info = new RenderInfo();
            info.Width = outer.Width;
            info.Height = outer.Height;
            info.Camera = state != null ? state.Camera : null;
            info.Canvas = canvas;
            info.Batch = batch;
            info.Renderer = this;
            info.Elapsed = outer.Elapsed;
            info.IsTopState = outer.IsTopState;

            Matrix view = Matrix.Identity;
            if (info.Camera != null && (options & RenderOptions.TargetIgnoreCamera) == 0)
            {
                view = Matrix.CreateTranslation(-info.Camera.Position.X, -info.Camera.Position.Y, 0)
                    * Matrix.CreateScale(info.Camera.Zoom, info.Camera.Zoom, 1)
                    * Matrix.CreateTranslation(info.Width * 0.5f, info.Height * 0.5f, 0);
            }
            Transform = view * ViewportTransform(viewport, info.Width, info.Height);

            for (int pass = 0; pass < Passes; pass++)
            {
                info.Pass = pass;
                BeginBatch();
                layer.RenderChildren(info);
                EndBatch();
            }
        }

        private Matrix ViewportTransform(Viewport viewport, float width, float height)
        {
            float scaleX = viewport.Width / width;
            float scaleY = viewport.Height / height;
            switch (viewportPolicy)
            {
                case ViewportPolicy.Logical:
                case ViewportPolicy.Stretch:
                    return Matrix.CreateScale(scaleX, scaleY, 1);
                case ViewportPolicy.Maintain:
                case ViewportPolicy.Fit:
                    float scale = Math.Min(scaleX, scaleY);
                    return Matrix.CreateScale(scale, scale, 1)
                        * Matrix.CreateTranslation((viewport.Width - width * scale) * 0.5f, (viewport.Height - height * scale) * 0.5f, 0);
                default:
                    return Matrix.Identity;
            }
        }

        internal void BeginBatch()
        {
            batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone, null, Transform);
        }

        internal void EndBatch()
        {
            batch.End();
        }
    }
}
