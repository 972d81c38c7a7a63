/*
 * A splash state showing one sprite on a stretched UI layer. After 0.5s, any key or any button on
 * any of four gamepads replaces it with a GeneratingState. After 2s, it is replaced regardless of
 * input.
 */
using Phantom.Core;
using Phantom.Graphics;
using Phantom.GameUI;
using CydeBex.Generator;
using Microsoft.Xna.Framework;
using CydeBex.Graphics;
using Microsoft.Xna.Framework.Input;


namespace CydeBex.Game.Menu
{
    public class Splash : GameState
    {
        private UILayer uiLayer;
        private RenderGewoonEenPlaatje bg;
        private float timer = 0f;

        public override void OnAdd(Component parent)
        {
            this.AddComponent(uiLayer = new UILayer(new Renderer(1, Renderer.ViewportPolicy.Stretch, Renderer.RenderOptions.None), 1));
            uiLayer.AddComponent(bg = new RenderGewoonEenPlaatje(Sprites.Splash));

            base.OnAdd(parent);
        }
        public override void Update(float elapsed)
        {
            timer += elapsed;

            // Input is ignored for the first half second.
            if (timer > 0.5f)
            {
                #region KLIK
                if (Keyboard.GetState().GetPressedKeys().Length > 0)
                    go();

                // Indices 0–3 cast to PlayerIndex One through Four.
                for (int i = 0; i < 4; ++i)
                {
                    GamePadState gs = GamePad.GetState((PlayerIndex)i);
                    foreach (Buttons b in InputComponent.AllGamePadButtons)
                    {
                        if (gs.IsButtonDown(b))
                        {
                            go();
                            // Returning skips base.Update once the state has been replaced.
                            return;
                        }
                    }
                }
                #endregion
            }
            if (timer > 2f)
                go();

            base.Update(elapsed);
        }

        private void go()
        {
            // The splash is popped and the generator state pushed in one step.
            PhantomGame.Game.PopAndPushState(new GeneratingState(true));
        }


        /// <summary>
        /// A component that draws frame 0 of a single sprite, centred on the game size at 95%
        /// scale.
        /// </summary>
        public class RenderGewoonEenPlaatje : Component
        {
            Sprite sprite;
            public RenderGewoonEenPlaatje(Sprite sprite)
            {
                this.sprite = sprite;
            }
            public override void Render(RenderInfo info)
            {
                sprite.RenderFrame(info, 0, PhantomGame.Game.Size * 0.5f, 0, Vector2.One * 0.95f, Color.White, 1, false);
                base.Render(info);
            }
        }
    }
}
