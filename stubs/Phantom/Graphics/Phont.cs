// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Phantom.Graphics
{
    /// <summary>
    /// A font drawn into the current pass's SpriteBatch (info.Batch). An outline is a second Phont
    /// of the same face and size whose glyphs are thickened (a .font asset with an outline width),
    /// drawn underneath in its own colour.
    /// </summary>
    public class Phont
    {
        private SpriteFont font;

        public Phont(SpriteFont font)
        {
            this.font = font;
        }

        public Vector2 MeasureString(string text)
        {
            return font.MeasureString(text);
        }

        public void DrawString(RenderInfo info, string text, Vector2 position, Color color, float scale, float rotation, Vector2 origin)
        {
            info.Batch.DrawString(font, text, position, color, rotation, origin, scale, SpriteEffects.None, 0);
        }

        public void DrawString(RenderInfo info, string text, Vector2 position, Color color, float scale, float rotation, Vector2 origin, Phont outline, Color outlineColor)
        {
            outline.DrawString(info, text, position, outlineColor, scale, rotation, origin);
            DrawString(info, text, position, color, scale, rotation, origin);
        }
    }
}
