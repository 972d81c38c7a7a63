// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using Phantom.Core;

namespace Phantom.Graphics
{
    /// <summary>
    /// A component whose children are drawn through its own Renderer.
    /// </summary>
    public class RenderLayer : Component
    {
        private Renderer renderer;

        public RenderLayer(Renderer renderer)
        {
            this.renderer = renderer;
        }

        public override void Render(RenderInfo info)
        {
            renderer.Render(this, info);
        }
    }
}
