using Microsoft.Xna.Framework.Graphics;
using Phantom.Core;
using Phantom.Graphics;

namespace CydeBex
{
    /// <summary>
    /// The whole-picture sprites of the menus. Each is loaded when first asked for, so the splash
    /// screen can use one before LoadContent has run.
    /// </summary>
    public static class Sprites
    {
        private static Sprite splash;
        private static Sprite logo;
        private static Sprite generatingBackground;

        public static Sprite Splash
        {
            get { return splash ?? (splash = Load("Sprites/splash")); }
        }

        public static Sprite Logo
        {
            get { return logo ?? (logo = Load("Sprites/logo")); }
        }

        public static Sprite generating_background
        {
            get { return generatingBackground ?? (generatingBackground = Load("Sprites/generating_background")); }
        }

        private static Sprite Load(string asset)
        {
            Texture2D texture = PhantomGame.Game.Content.Load<Texture2D>(asset);
            return new Sprite(texture, texture.Width, texture.Height);
        }
    }
}
