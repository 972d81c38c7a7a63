// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using Microsoft.Xna.Framework.Graphics;
using Phantom.Cameras;

namespace Phantom.Graphics
{
    /// <summary>
    /// What a component needs to draw itself in one render pass.
    /// </summary>
    public class RenderInfo
    {
        /// <summary>
        /// The current pass, 0 to Renderer.Passes - 1.
        /// </summary>
        public int Pass;

        /// <summary>
        /// Logical size of the view in pixels.
        /// </summary>
        public float Width;

        public float Height;

        /// <summary>
        /// The camera of the nearest GameState, or null.
        /// </summary>
        public Camera Camera;

        public Canvas Canvas;

        /// <summary>
        /// A begun batch, with the pass's transform applied.
        /// </summary>
        public SpriteBatch Batch;

        public Renderer Renderer;

        /// <summary>
        /// Seconds since the previous frame.
        /// </summary>
        public float Elapsed;

        /// <summary>
        /// True while the top state of the stack is being rendered.
        /// </summary>
        public bool IsTopState;
    }
}
