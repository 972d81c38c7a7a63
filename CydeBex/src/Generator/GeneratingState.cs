/*
 * Loading screen that starts island generation, shows its percentage on a label over a background
 * image, and waits for the generator to leave the Generating status. It then builds a PlayState
 * from the generated map, converting it to a title screen if asked, and places it beside itself.
 * Finally it fades its background out over 1.2 seconds and pops itself.
 */
using System;
using Phantom.Core;
using Phantom.GameUI;
using Phantom.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using CydeBex.Graphics;

namespace CydeBex.Generator
{
	public class GeneratingState : GameState
	{
		private UILayer uiLayer;
		private Label progress;
        private bool title;
        /// <summary>
        /// Zero means generation is still being watched; a positive value means OnDone has run and
        /// the fade-out is counting down.
        /// </summary>
        private float fadeTimer = 0f;
        private RenderGewoonEenPlaatje bg;

        public GeneratingState(bool title)
		{
            Phantom.Audio.Music.Stop(false);

            this.title = title;

            AddComponent(uiLayer = new UILayer(new Renderer(1, Renderer.ViewportPolicy.Logical, Renderer.RenderOptions.None)));
            uiLayer.AddComponent(bg = new RenderGewoonEenPlaatje(Sprites.generating_background));

            // This is a static setting, so it stays changed for other UI layers as well.
            UILayer.DefaultFontScale = 2;
            uiLayer.AddComponent(progress = new Label("Generating: 0%", new Vector2(PhantomGame.Game.Width * 0.5f, PhantomGame.Game.Height * 0.5f), Color.Black));

			IslandGenerator.Instance.BuildPlace();
        }

		public override void Update(float elapsed)
		{
            if (fadeTimer > 0f) {
                fadeTimer -= elapsed;
                // With the 1.2 second start, alpha stays clamped at 1 for the first 0.2 s, then
                // falls to 0 over the last second.
                bg.Alpha = MathHelper.Clamp (fadeTimer / 1f, 0f, 1f);
                if (fadeTimer <= 0f) {
                    PhantomGame.Game.PopState ();
                }
            } else {
                // Any status other than Generating counts as finished. OnDone sets fadeTimer above
                // zero, so this branch runs it only once.
                if (IslandGenerator.Instance.Status == GeneratorStatus.Generating)
                    progress.Name = "Generating: " + IslandGenerator.Instance.Progress+"%";
                else {
                    progress.Name = "Generating: 100%";
                    OnDone ();
                }
            }
            
            base.Update(elapsed);
		}

		public override void Render(RenderInfo info)
		{
			base.Render(info);
		}

		private void OnDone()
		{
            var newState = new CydeBex.Game.World.PlayState (IslandGenerator.Instance.Map);
            if(title)
                newState.ConvertToTitle();

            // Propagate and Transparent let the new state show and keep running during the fade.
            Propagate = true;
            Transparent = true;
            progress.Destroyed = true;

            // Popping this state after the fade leaves the new play state running.
            PhantomGame.Game.PushBefore(this, newState);

            fadeTimer = 1.2f;
		}

        public class RenderGewoonEenPlaatje : Component {

            public RenderGewoonEenPlaatje(Phantom.Graphics.Sprite sprite) {
                this.sprite = sprite;
            }

            public float Alpha = 1f;

            private Sprite sprite;

            public override void Render(RenderInfo info)
            {
                // Draws frame 0 at the screen centre with scale one, using the fade alpha.
                sprite.RenderFrame(info, 0, PhantomGame.Game.Size * 0.5f, 0f, Vector2.One, Color.White, Alpha, false);
                base.Render(info);
            }
        }
	}
}
