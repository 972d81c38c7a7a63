// Stand-in for the Phantom engine (not in the repo): written only from its callers; content from plain files, and the "overlay" effect is MonoGame's pass-through SpriteEffect as a placeholder, since no shader can be compiled here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using StbTrueTypeSharp;

namespace Phantom.Core
{
    /// <summary>
    /// Loads assets by name from plain files under the program's folder / RootDirectory, once per name:
    /// Texture2D from "name.png" (alpha premultiplied, as the content pipeline does), SoundEffect from "name.wav",
    /// SpriteFont from "name.font", and any Effect as a pass-through SpriteEffect placeholder.
    /// A .font file is one line "file.ttf size [outline]": a TrueType file found under /usr/share/fonts,
    /// the pixel height, and optionally an outline width in pixels by which every glyph is thickened
    /// (the glyphs keep the plain font's positions, so the outline font can be drawn under the plain one).
    /// A GraphicsDevice is needed only when a texture, font or effect is loaded.
    /// </summary>
    public class FileContentManager : ContentManager
    {
        private const string FontFolder = "/usr/share/fonts";
        private const char FirstCharacter = ' ';
        private const char LastCharacter = '~';
        private const int AtlasWidth = 512;

        private Dictionary<string, object> loaded = new Dictionary<string, object>();

        public FileContentManager(IServiceProvider services, string rootDirectory)
            : base(services, rootDirectory)
        {
        }

        public override T Load<T>(string assetName)
        {
            object asset;
            lock (loaded)
            {
                if (loaded.TryGetValue(assetName, out asset))
                    return (T)asset;
            }
            string path = Path.Combine(AppContext.BaseDirectory, RootDirectory, assetName);
            if (typeof(T) == typeof(Texture2D))
            {
                using (FileStream stream = File.OpenRead(path + ".png"))
                    asset = Texture2D.FromStream(GetGraphicsDevice(), stream, DefaultColorProcessors.PremultiplyAlpha);
            }
            else if (typeof(T) == typeof(SoundEffect))
            {
                using (FileStream stream = File.OpenRead(path + ".wav"))
                    asset = SoundEffect.FromStream(stream);
            }
            else if (typeof(T) == typeof(SpriteFont))
                asset = LoadFont(path + ".font");
            else if (typeof(T).IsAssignableFrom(typeof(SpriteEffect)))
                asset = new SpriteEffect(GetGraphicsDevice());
            else
                throw new ContentLoadException("Cannot load " + assetName + " as " + typeof(T).Name);
            lock (loaded)
                loaded[assetName] = asset;
            return (T)asset;
        }

        private GraphicsDevice GetGraphicsDevice()
        {
            IGraphicsDeviceService service = (IGraphicsDeviceService)ServiceProvider.GetService(typeof(IGraphicsDeviceService));
            return service.GraphicsDevice;
        }

        private SpriteFont LoadFont(string fontFile)
        {
            string[] words = File.ReadAllText(fontFile).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            string[] found = Directory.GetFiles(FontFolder, words[0], SearchOption.AllDirectories);
            if (found.Length == 0)
                throw new ContentLoadException("Font file " + words[0] + " not found under " + FontFolder);
            float size = float.Parse(words[1], CultureInfo.InvariantCulture);
            int outline = words.Length > 2 ? int.Parse(words[2], CultureInfo.InvariantCulture) : 0;

            StbTrueType.stbtt_fontinfo font = StbTrueType.CreateFont(File.ReadAllBytes(found[0]), 0);
            float scale = StbTrueType.stbtt_ScaleForPixelHeight(font, size);
            int ascent, descent, lineGap;
            unsafe
            {
                StbTrueType.stbtt_GetFontVMetrics(font, &ascent, &descent, &lineGap);
            }
            int baseline = (int)Math.Round(ascent * scale);
            int lineSpacing = (int)Math.Round((ascent - descent + lineGap) * scale);

            List<char> characters = new List<char>();
            List<Rectangle> bounds = new List<Rectangle>();
            List<Rectangle> cropping = new List<Rectangle>();
            List<Vector3> kerning = new List<Vector3>();
            List<byte[]> bitmaps = new List<byte[]>();
            int x = 1, y = 1, rowHeight = 0;
            for (char c = FirstCharacter; c <= LastCharacter; c++)
            {
                int advance, bearing, x0, y0, x1, y1;
                unsafe
                {
                    StbTrueType.stbtt_GetCodepointHMetrics(font, c, &advance, &bearing);
                    StbTrueType.stbtt_GetCodepointBitmapBox(font, c, scale, scale, &x0, &y0, &x1, &y1);
                }
                int width = x1 - x0, height = y1 - y0;
                byte[] bitmap = new byte[width * height];
                if (bitmap.Length > 0)
                {
                    unsafe
                    {
                        fixed (byte* output = bitmap)
                            StbTrueType.stbtt_MakeCodepointBitmap(font, output, width, height, width, scale, scale, c);
                    }
                }
                if (outline > 0)
                {
                    bitmap = Thicken(bitmap, width, height, outline);
                    width += 2 * outline;
                    height += 2 * outline;
                    x0 -= outline;
                    y0 -= outline;
                }
                if (x + width + 1 > AtlasWidth)
                {
                    x = 1;
                    y += rowHeight + 1;
                    rowHeight = 0;
                }
                characters.Add(c);
                bounds.Add(new Rectangle(x, y, width, height));
                int advancePixels = (int)Math.Round(advance * scale);
                cropping.Add(new Rectangle(x0, baseline + y0, advancePixels, lineSpacing));
                kerning.Add(new Vector3(0, advancePixels, 0));
                bitmaps.Add(bitmap);
                x += width + 1;
                rowHeight = Math.Max(rowHeight, height);
            }
            int atlasHeight = y + rowHeight + 1;

            Color[] pixels = new Color[AtlasWidth * atlasHeight];
            for (int i = 0; i < characters.Count; i++)
            {
                Rectangle r = bounds[i];
                for (int py = 0; py < r.Height; py++)
                    for (int px = 0; px < r.Width; px++)
                    {
                        byte a = bitmaps[i][py * r.Width + px];
                        pixels[(r.Y + py) * AtlasWidth + r.X + px] = new Color(a, a, a, a);
                    }
            }
            Texture2D texture = new Texture2D(GetGraphicsDevice(), AtlasWidth, atlasHeight);
            texture.SetData(pixels);
            return new SpriteFont(texture, bounds, cropping, characters, lineSpacing, 0, kerning, '?');
        }

        /// <summary>
        /// Grows a glyph by the given width on every side: each pixel takes the strongest coverage within that distance.
        /// </summary>
        private static byte[] Thicken(byte[] bitmap, int width, int height, int outline)
        {
            int w = width + 2 * outline, h = height + 2 * outline;
            byte[] result = new byte[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    byte max = 0;
                    for (int dy = -outline; dy <= outline; dy++)
                        for (int dx = -outline; dx <= outline; dx++)
                        {
                            int sx = x - outline + dx, sy = y - outline + dy;
                            if (dx * dx + dy * dy > outline * outline || sx < 0 || sy < 0 || sx >= width || sy >= height)
                                continue;
                            max = Math.Max(max, bitmap[sy * width + sx]);
                        }
                    result[y * w + x] = max;
                }
            return result;
        }
    }
}
