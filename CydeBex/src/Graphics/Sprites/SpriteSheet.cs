/*
 * Gives each sprite-sheet subclass one lazily created static Sprite. On the first static call for
 * a sheet type T, a temporary T is constructed just to read its asset name and frame size. The
 * texture is then loaded through the game's content manager and the Sprite is cached. Because the
 * cache is a static field of the generic class, each T holds its own. Every RenderFrame overload
 * forwards to that cached Sprite.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Phantom.Core;
using Phantom.Graphics;

namespace CydeBex.Graphics.Sprites
{
    /// <summary>
    /// Static access to one sprite sheet: the sheet class T names its texture and frame size.
    /// The texture is loaded the first time the sheet is used.
    /// </summary>
    public abstract class SpriteSheet<T> where T : SpriteSheet<T>, new()
    {
        /// <summary>
        /// There is one field per closed type SpriteSheet&lt;T&gt;, so two sheets naming the same
        /// texture asset still build separate Sprites with their own frame sizes.
        /// </summary>
        private static Sprite sprite;

        private string asset;
        private int frameWidth;
        private int frameHeight;

        /// <summary>
        /// Subclasses pass their texture asset and frame size here; the Sprite getter reads them
        /// from a new instance.
        /// </summary>
        protected SpriteSheet(string asset, int frameWidth, int frameHeight)
        {
            this.asset = asset;
            this.frameWidth = frameWidth;
            this.frameHeight = frameHeight;
        }

        /// <summary>
        /// Built on first read, which therefore needs PhantomGame.Game and its content manager to
        /// exist. Later reads return the cached Sprite.
        /// </summary>
        private static Sprite Sprite
        {
            get
            {
                if (sprite == null)
                {
                    T sheet = new T();
                    sprite = new Sprite(PhantomGame.Game.Content.Load<Texture2D>(sheet.asset), sheet.frameWidth, sheet.frameHeight);
                }
                return sprite;
            }
        }

        public static Texture2D Texture
        {
            get { return Sprite.Texture; }
        }

        public static void RenderFrame(RenderInfo info, int frame, Vector2 position)
        {
            Sprite.RenderFrame(info, frame, position);
        }

        public static void RenderFrame(RenderInfo info, int frame, Vector2 position, float angle, float scale)
        {
            Sprite.RenderFrame(info, frame, position, angle, scale);
        }

        public static void RenderFrame(RenderInfo info, int frame, Vector2 position, float angle, float scale, Color color)
        {
            Sprite.RenderFrame(info, frame, position, angle, scale, color);
        }

        /// <summary>
        /// Draws a frame stretched to a size in pixels.
        /// </summary>
        public static void RenderFrame(RenderInfo info, int frame, Vector2 position, Vector2 size, float angle, Color color)
        {
            Sprite.RenderFrame(info, frame, position, size, angle, color);
        }

        public static void RenderFrame(RenderInfo info, int frame, Vector2 position, Vector2 size, float angle, Color color, float alpha)
        {
            Sprite.RenderFrame(info, frame, position, size, angle, color, alpha);
        }

        public static void RenderFrame(RenderInfo info, int frame, Vector2 position, Vector2 size, float angle, Color color, float alpha, bool flip)
        {
            Sprite.RenderFrame(info, frame, position, size, angle, color, alpha, flip);
        }
    }
}
