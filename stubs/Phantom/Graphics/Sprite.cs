// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Phantom.Graphics
{
    /// <summary>
    /// A sheet of equal frames, numbered row by row from the top left. Frames are drawn centred on
    /// their position into the current pass's SpriteBatch (info.Batch).
    /// </summary>
    public class Sprite
    {
        public Texture2D Texture { get; private set; }

        /// <summary>
        /// Frame width in pixels.
        /// </summary>
        public int Width { get; private set; }

        /// <summary>
        /// 1 / Width, to turn a size in pixels into a scale.
        /// </summary>
        public float InverseWidth
        {
            get { return 1f / Width; }
        }

        private int height;
        private Vector2 origin;

        public Sprite(Texture2D texture, int frameWidth, int frameHeight)
        {
            this.Texture = texture;
            this.Width = frameWidth;
            this.height = frameHeight;
            this.origin = new Vector2(frameWidth * 0.5f, frameHeight * 0.5f);
        }

        public void RenderFrame(RenderInfo info, int frame, Vector2 position)
        {
            RenderFrame(info, frame, position, 0, Vector2.One, Color.White, 1, false);
        }

        public void RenderFrame(RenderInfo info, int frame, Vector2 position, float angle, float scale)
        {
            RenderFrame(info, frame, position, angle, new Vector2(scale), Color.White, 1, false);
        }

        public void RenderFrame(RenderInfo info, int frame, Vector2 position, float angle, float scale, Color color)
        {
            RenderFrame(info, frame, position, angle, new Vector2(scale), color, 1, false);
        }

        /// <summary>
        /// Draws a frame scaled per axis, tinted by color times alpha, mirrored horizontally if flip.
        /// </summary>
        public void RenderFrame(RenderInfo info, int frame, Vector2 position, float angle, Vector2 scale, Color color, float alpha, bool flip)
        {
            int columns = Texture.Width / Width;
            Rectangle source = new Rectangle((frame % columns) * Width, (frame / columns) * height, Width, height);
            info.Batch.Draw(Texture, position, source, color * alpha, angle, origin, scale,
                flip ? SpriteEffects.FlipHorizontally : SpriteEffects.None, 0);
        }

        /// <summary>
        /// Draws a frame stretched to a size in pixels.
        /// </summary>
        public void RenderFrame(RenderInfo info, int frame, Vector2 position, Vector2 size, float angle, Color color)
        {
            RenderFrame(info, frame, position, size, angle, color, 1, false);
        }

        public void RenderFrame(RenderInfo info, int frame, Vector2 position, Vector2 size, float angle, Color color, float alpha)
        {
            RenderFrame(info, frame, position, size, angle, color, alpha, false);
        }

        public void RenderFrame(RenderInfo info, int frame, Vector2 position, Vector2 size, float angle, Color color, float alpha, bool flip)
        {
            RenderFrame(info, frame, position, angle, new Vector2(size.X / Width, size.Y / height), color, alpha, flip);
        }
    }
}
