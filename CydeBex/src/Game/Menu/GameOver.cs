/*
 * A game-over screen state that draws a title and a prompt on a canvas render layer. It polls the
 * keyboard and the four gamepads every frame. When button A on any pad or Space is held, it pops
 * back to the PlayState and replaces that with a new GeneratingState(true).
 */
using Phantom.Core;
using Phantom.Graphics;
using Microsoft.Xna.Framework;
using CydeBex.Graphics;
using CydeBex.Game.World;
using CydeBex.Generator;
using Microsoft.Xna.Framework.Input;

namespace CydeBex.Game.Menu
{
    public class GameOver : GameState
    {
        class TitleRenderer : Component
        {
            public override void Render(RenderInfo info)
            {
                base.Render(info);
                string text = "Game Over!";
                // Half the measured size is passed as the origin so the text centers on its
                // position, at 20% of the height for the title and 30% for the prompt.
                Vector2 stringCorrection = Phonts.FreezeFontLarge.MeasureString(text) * 0.5f;
                Phonts.FreezeFontLarge.DrawString(info, text, new Vector2(info.Width * 0.5f, info.Height * 0.2f), Color.Blue, 1, 0, stringCorrection, Phonts.FreezeFontOutlineLarge, Color.SkyBlue);

                text = "Any key to continue";
                stringCorrection = Phonts.FreezeFontLarge.MeasureString(text) * 0.5f;
                Phonts.FreezeFontLarge.DrawString(info, text, new Vector2(info.Width * 0.5f, info.Height * 0.3f), Color.Blue, 0.5f, 0, stringCorrection, Phonts.FreezeFontOutlineLarge, Color.SkyBlue);
            }


            public override void Update(float elapsed)
            {
                base.Update(elapsed);

                KeyboardState kbState = Keyboard.GetState();

                // Checks held state rather than a new press, so input already held when this state
                // appears triggers it on the first update.
                if (GamePad.GetState(PlayerIndex.One).Buttons.A == ButtonState.Pressed
                    || GamePad.GetState(PlayerIndex.Two).Buttons.A == ButtonState.Pressed
                    || GamePad.GetState(PlayerIndex.Three).Buttons.A == ButtonState.Pressed
                    || GamePad.GetState(PlayerIndex.Four).Buttons.A == ButtonState.Pressed
                    || kbState.IsKeyDown(Keys.Space))
                {
                    // The PlayState is popped back to first, so the PopAndPushState that follows
                    // swaps the PlayState out for the generator.
                    PhantomGame.Game.PopStateUntil<PlayState>();
                    PhantomGame.Game.PopAndPushState(new GeneratingState(true));
                }
            }
        }

        public override void OnAdd(Component parent)
        {
            base.OnAdd(parent);
            // Set before the render layer is added; the title renderer is the only component this
            // state creates.
            this.Transparent = true;
            this.Propagate = false;

            RenderLayer renderLayer = new RenderLayer(new Renderer(1, Renderer.ViewportPolicy.Maintain, Renderer.RenderOptions.Canvas));

            renderLayer.AddComponent(new TitleRenderer());

            this.AddComponent(renderLayer);
        }
    }
}
