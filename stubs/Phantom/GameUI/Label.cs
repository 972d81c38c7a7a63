// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using Microsoft.Xna.Framework;
using Phantom.Core;
using Phantom.Graphics;

namespace Phantom.GameUI
{
    /// <summary>
    /// A line of text centred on a position, drawn with UILayer.Font at UILayer.DefaultFontScale
    /// in the last pass of its renderer.
    /// </summary>
    public class Label : Component
    {
        /// <summary>
        /// The text shown.
        /// </summary>
        public string Name;

        private Vector2 position;
        private Color color;

        public Label(string text, Vector2 position, Color color)
        {
            this.Name = text;
            this.position = position;
            this.color = color;
        }

        public override void Render(RenderInfo info)
        {
            base.Render(info);
            if (UILayer.Font == null || info.Pass != info.Renderer.Passes - 1)
                return;
            Vector2 size = UILayer.Font.MeasureString(Name);
            info.Batch.DrawString(UILayer.Font, Name, position, color, 0, size * 0.5f, UILayer.DefaultFontScale, Microsoft.Xna.Framework.Graphics.SpriteEffects.None, 0);
        }
    }
}
