using Microsoft.Xna.Framework.Graphics;
using Phantom.Core;
using Phantom.Graphics;

namespace CydeBex.Graphics
{
    /// <summary>
    /// The fonts of the danger banner and the players' labels, each with an outline font drawn underneath.
    /// </summary>
    public static class Phonts
    {
        public static Phont FreezeFontLarge;
        public static Phont FreezeFontOutlineLarge;
        public static Phont FreezeFontMedium;
        public static Phont FreezeFontOutlineMedium;

        public static void Initialize()
        {
            FreezeFontLarge = Load("Fonts/freeze_large");
            FreezeFontOutlineLarge = Load("Fonts/freeze_large_outline");
            FreezeFontMedium = Load("Fonts/freeze_medium");
            FreezeFontOutlineMedium = Load("Fonts/freeze_medium_outline");
        }

        private static Phont Load(string asset)
        {
            return new Phont(PhantomGame.Game.Content.Load<SpriteFont>(asset));
        }
    }
}
