using Phantom.Core;
using Phantom.Graphics;
using CydeBex.Graphics;
using Microsoft.Xna.Framework;
using CydeBex.Generator;
using Microsoft.Xna.Framework.Input;

namespace CydeBex.Game.Menu
{
    /// <summary>
    /// The title screen component draws the logo and waits for any input to start a new
    /// GeneratingState(false). For 20 seconds the logo sits in the center at scale 0.6. After that
    /// it moves to a bottom-left spot at scale 0.3. Input is ignored during the first second.
    /// </summary>
    public class Title : Component
    {
        private bool hasGamePad;

        public override void OnAdd(Component parent)
        {
            hasGamePad = false;
            for (int i = 0; i < 4; ++i)
            {
                if (GamePad.GetState((PlayerIndex)i).IsConnected)
                {
                    hasGamePad = true;
                    break;
                }
            }

            base.OnAdd(parent);
        }

        float timer = 20;
        /// <summary>
        /// Seconds during which input is ignored; it keeps decreasing each frame, and only its sign
        /// is checked.
        /// </summary>
        float inputDelay = 1;

        public override void Update(float elapsed)
        {
            inputDelay -= elapsed;
            if (timer > 0)
            {
                // Stops counting once it reaches zero or less; Render switches the logo's place
                // only when timer is below zero.
                timer -= elapsed;
            }
            base.Update(elapsed);

            KeyboardState k = Keyboard.GetState();
            bool controllerStart = false;
            for (int i = 0; i < 4; ++i)
            {
                GamePadState gs = GamePad.GetState((PlayerIndex)i);
                // Any listed button on any of the four pads counts, and the loops stop at the
                // first one found.
                foreach (Buttons b in InputComponent.AllGamePadButtons)
                {
                    if (gs.IsButtonDown(b))
                    {
                        controllerStart = true;
                        break;
                    }
                }
                if (controllerStart)
                    break;
            }

            if (inputDelay <= 0)
            {
                // Any pressed key starts the game unless Right Shift is also held.
                if ((controllerStart) || (k.GetPressedKeys().Length > 0 && !k.IsKeyDown(Keys.RightShift)))
                {
                    PhantomGame.Game.PopAndPushState(new GeneratingState(false));
                }
            }
        }

        public override void Render(RenderInfo info)
        {
            Vector2 renderPos = new Vector2(info.Width * 0.5f, info.Height * 0.5f);
            float scale = 0.6f;
            if (timer < 0)
            {
                renderPos = new Vector2(120, info.Height - 120);
                scale = 0.3f;
            }
            Sprites.Logo.RenderFrame(info, 0, renderPos, 0, scale);
            base.Render(info);
        }
    }
}
