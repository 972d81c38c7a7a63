/*
 * Sets up the game: a fixed 1280×720 window, the starting Splash state, the console and UI font,
 * sounds and sprites, and a two-pass post-processing render. Initialize creates a full-screen
 * render target, rt, and installs DoPreRender as the PreRender hook, which points drawing at rt
 * and clears it. Render then calls the base rendering and copies rt to the backbuffer twice: once
 * plain, then once through the overlay effect, with the ruis texture bound to texture slot 1.
 * LoadContent registers every asset under one content group before handing over to the base class.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using Phantom.Misc;

namespace CydeBex
{
    using Phantom;
    using Phantom.Core;
    using Phantom.GameUI;

    using Math = System.Math;
    using Phantom.Audio;
    using CydeBex.Graphics;
    using CydeBex.Game.Menu;
    using Phantom.Graphics;

    public class Game1 : PhantomGame
    {
        /// <summary>
        /// Shared font, assigned in Initialize; it stays null until then, so other code must not
        /// read it earlier.
        /// </summary>
        public static SpriteFont ConsoleFont;

        // Shader effect lol.
        private Effect fx;
        /// <summary>
        /// A separate SpriteBatch used only by Render to copy rt to the screen, so it does not
        /// share batch state with the base game's drawing.
        /// </summary>
        private SpriteBatch batch;

        // Noise texture.
        private Texture2D ruis;

        // Rendertarget for postprocessing
        RenderTarget2D rt;

        /// <summary>
        /// The width and height given here are the values Initialize later reads back through
        /// Resolution to size rt.
        /// </summary>
        public Game1()
            : base(1280, 720, "CydeBex")
        {
        }

        /// <summary>
        /// Order matters here: ConsoleFont is loaded before Konsoul and UILayer.Font use it, and rt
        /// must exist before PreRender is set, because DoPreRender would otherwise bind a null
        /// target.
        /// </summary>
        protected override void Initialize()
        {
            this.BackgroundColor = Color.White;

            ConsoleFont = this.Content.Load<SpriteFont>("Fonts/console");
            this.AddComponent(new Konsoul(ConsoleFont));
            this.AddComponent(Phantom.Utils.Asynchrony.Instance);

            UILayer.Font = ConsoleFont;

            this.PushState(new Splash());

            // The effect is loaded once here and reused every frame in Render's second pass.
            fx = Game1.Game.Content.Load<Effect>("overlay");
            batch = new SpriteBatch(this.GraphicsDevice);

            ruis = this.Content.Load<Texture2D>("Sprites/ruis");

            // rt is sized from Resolution only once, here, so it keeps this size if the resolution
            // changes later. It requests mipmaps, uses no depth buffer and preserves its contents
            // when another target is bound, though DoPreRender clears it each frame anyway.
            rt = new RenderTarget2D(
                this.GraphicsDevice,
                this.Resolution.Width,
                this.Resolution.Height,
                true,
                SurfaceFormat.Color,
                DepthFormat.None,
                0,
                RenderTargetUsage.PreserveContents);

            // Replacing the PreRender hook makes DoPreRender run instead of any default pre-render
            // step, and Render depends on this to find the frame in rt.
            this.PreRender = this.DoPreRender;
        }

        public override void SetupGraphics()
        {
            base.SetupGraphics();
        }

        /// <summary>
        /// Audio must be initialized before any music or sound is registered against it.
        /// </summary>
        protected override void LoadContent(Content content)
        {
            // All music, sounds and sprites below go into this single group name, so they share
            // one registration group.
            var contentGroup = "<default>";

            Audio.Initialize(this);

            Audio.RegisterMusic(contentGroup, "Music/music");

            // Each sound is registered with a per-sound float, and the step sounds also pass an
            // extra integer argument; changing these values changes only that sound's
            // registration.
            Audio.RegisterSound(contentGroup, "Sounds/baf0", 0.5f);
            Audio.RegisterSound(contentGroup, "Sounds/baf1", 0.5f);
            Audio.RegisterSound(contentGroup, "Sounds/baf2", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/baf3", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/baf4", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/bell0", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/bell1", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/bell2", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/click0", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/click1", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/click2", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/click3", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/explosion0", 0.6f);
            Audio.RegisterSound(contentGroup, "Sounds/explosion1", 0.6f);
            Audio.RegisterSound(contentGroup, "Sounds/growl0", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/growl1", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/growl2", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/growl3", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/howl0", 0.3f);
            Audio.RegisterSound(contentGroup, "Sounds/howl1", 0.3f);
            Audio.RegisterSound(contentGroup, "Sounds/lift0", 0.3f);
            Audio.RegisterSound(contentGroup, "Sounds/lift1", 0.3f);
            Audio.RegisterSound(contentGroup, "Sounds/lift2", 0.3f);
            Audio.RegisterSound(contentGroup, "Sounds/lift3", 0.3f);
            Audio.RegisterSound(contentGroup, "Sounds/lift4", 0.3f);
            Audio.RegisterSound(contentGroup, "Sounds/mehh0", 0.3f);
            Audio.RegisterSound(contentGroup, "Sounds/mehh1", 0.3f);
            Audio.RegisterSound(contentGroup, "Sounds/mehh2", 0.3f);
            Audio.RegisterSound(contentGroup, "Sounds/mehh3", 0.3f);
            Audio.RegisterSound(contentGroup, "Sounds/mehh4", 0.3f);
            Audio.RegisterSound(contentGroup, "Sounds/mehh5", 0.3f);
            Audio.RegisterSound(contentGroup, "Sounds/mehh6", 0.3f);
            Audio.RegisterSound(contentGroup, "Sounds/mehh7", 0.3f);
            Audio.RegisterSound(contentGroup, "Sounds/mehh8", 0.3f);
            Audio.RegisterSound(contentGroup, "Sounds/mehh9", 0.3f);
            Audio.RegisterSound(contentGroup, "Sounds/mehh10", 0.3f);
            Audio.RegisterSound(contentGroup, "Sounds/mehh11", 0.3f);
            Audio.RegisterSound(contentGroup, "Sounds/mehh-chased0", 0.3f);
            Audio.RegisterSound(contentGroup, "Sounds/mehh-chased1", 0.3f);
            Audio.RegisterSound(contentGroup, "Sounds/mehh-chased2", 0.3f);
            Audio.RegisterSound(contentGroup, "Sounds/meteor-fall0", 0.3f);
            Audio.RegisterSound(contentGroup, "Sounds/meteor-fall1", 0.3f);
            Audio.RegisterSound(contentGroup, "Sounds/meteor-fall2", 0.3f);
            Audio.RegisterSound(contentGroup, "Sounds/meteor-landing0", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/meteor-landing1", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/meteor-landing2", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/plons0", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/plons1", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/roar0", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/roar1", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/roar2", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/rope-attach0", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/rope-attach1", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/rope-attach2", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/rope-attach3", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/rope-snap0", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/rope-snap1", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/slowdown", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/speedup", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/step0", 1f, 2);
            Audio.RegisterSound(contentGroup, "Sounds/step1", 1f, 2);
            Audio.RegisterSound(contentGroup, "Sounds/step2", 1f, 2);
            Audio.RegisterSound(contentGroup, "Sounds/step3", 1f, 2);
            Audio.RegisterSound(contentGroup, "Sounds/step4", 1f, 2);
            Audio.RegisterSound(contentGroup, "Sounds/stun0", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/stun1", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/stun2", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/tide0", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/tide1", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/UFOappears0", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/UFOappears1", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/UFObeamup0", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/UFObeamup1", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/waf1", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/waf0", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/waf2", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/waf3", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/whistle0", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/whistle1", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/whistle2", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/whistle3", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/whistle4", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/woesj0", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/woesj1", 1f);
            Audio.RegisterSound(contentGroup, "Sounds/woesj2", 1f);

            // Phonts is initialized before the sprite registrations and before the base call.
            Phonts.Initialize();
            content.Register(contentGroup, "Sprites/pijltjes");
            content.Register(contentGroup, "Sprites/generating_background");
            content.Register(contentGroup, "Sprites/background");
            content.Register(contentGroup, "Sprites/creatures");
            content.Register(contentGroup, "Sprites/rect");
            content.Register(contentGroup, "Sprites/circle");

            // The base call comes last so that every registration above is already in place when
            // the base class handles the content.
            base.LoadContent(content);
        }

        protected override void OnExit(object sender, EventArgs e)
        {
            // Music is stopped before the base exit handling runs.
            Music.Stop(false);
            base.OnExit(sender, e);
        }

        /// <summary>
        /// Stukje tekst wat bijna ook in Phantom zelf had gezeten.
        /// Is nodig om altijd gewoon rt als render target te
        /// zetten en te clearen.
        /// </summary>
        private void DoPreRender()
        {
            // Runs before each frame's scene drawing, so everything drawn afterwards goes into rt
            // instead of the backbuffer.
            this.GraphicsDevice.SetRenderTarget(rt);
            // Clearing with BackgroundColor (white, set in Initialize) stops the previous frame's
            // contents from showing through, since rt preserves its contents.
            this.GraphicsDevice.Clear(this.BackgroundColor);
        }

        /// <summary>
        /// Zie commentaar bij DoPreRender.
        /// </summary>
        /// <param name="info"></param>
        public override void Render(RenderInfo info)
        {
            // Draws the scene; through the PreRender hook it ends up in rt, not on screen.
            base.Render(info);

            // Maak de texture af naar de backbuffer
            this.GraphicsDevice.SetRenderTarget(null);
            // Unbinding rt makes the backbuffer the target again, and rt can only be sampled as a
            // texture once it is no longer bound.
            this.GraphicsDevice.Clear(this.BackgroundColor);

            // Ruis
            this.GraphicsDevice.SamplerStates[1] = SamplerState.LinearClamp;
            // SpriteBatch binds the drawn texture to slot 0, so ruis goes in slot 1, where the
            // effect can sample it next to rt. Its sampler state is set here because Begin and End
            // only set slot 0, so slot 1 keeps LinearClamp.
            this.GraphicsDevice.Textures[1] = ruis;

            // Eerst renderen
            batch.Begin(
                SpriteSortMode.Immediate,
                BlendState.NonPremultiplied);
            // The first pass draws rt unchanged at the origin; at full resolution it covers the
            // whole backbuffer.
            batch.Draw(rt, Vector2.Zero, Color.White);
            batch.End();

            // Effecten toepassen
            batch.Begin(
                SpriteSortMode.Immediate,
                BlendState.NonPremultiplied,
                null,
                null,
                null,
                fx);
            // The second pass draws rt again through fx on top of the first, with
            // non-premultiplied blending. Where the effect outputs partial alpha, the plain image
            // from the first pass shows through, and where alpha is zero the result equals the
            // first pass.
            batch.Draw(rt, Vector2.Zero, Color.White);
            batch.End();
        }
    }
}
