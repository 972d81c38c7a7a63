// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using Microsoft.Xna.Framework.Graphics;
using Phantom.Graphics;

namespace Phantom.GameUI
{
    /// <summary>
    /// A RenderLayer for screen elements such as Labels.
    /// </summary>
    public class UILayer : RenderLayer
    {
        /// <summary>
        /// The font Labels are drawn with.
        /// </summary>
        public static SpriteFont Font;

        /// <summary>
        /// The scale Labels are drawn at.
        /// </summary>
        public static float DefaultFontScale = 1;

        /// <summary>
        /// The int argument some callers pass is accepted; nothing in the project shows what it means.
        /// </summary>
        public UILayer(Renderer renderer, int layer = 0)
            : base(renderer)
        {
        }
    }
}
