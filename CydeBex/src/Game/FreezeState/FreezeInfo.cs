/*
 * A freeze overlay that slides the last spawned danger's name in from the left, holds it, then
 * slides it out to the right. moveIn runs 1→0 over one second, and moveOut runs 0→1 over half a
 * second once leaving. Either a 1.5s hold or pressing A or Space makes the enclosing Freeze
 * restart.
 */
using System;
using System.Linq;
using Phantom.Core;
using Phantom.Utils;
using Phantom.Misc;
using Phantom.Graphics;
using Microsoft.Xna.Framework;
using CydeBex.Graphics;
using Microsoft.Xna.Framework.Input;

namespace CydeBex.Game.FreezeState
{
    public class FreezeInfo : Component
    {
        float moveIn = 1;
        float moveOut = 0;
        bool leaving;
        float pauseTimer;

        public override void Render(RenderInfo info)
        {
            base.Render(info);
            string spawn = World.DangerEventManager.LastSpawnType;
            // Half the text size is passed as the origin, so the string is centred on its
            // position.
            Vector2 stringCorrection = Phonts.FreezeFontLarge.MeasureString(spawn) * 0.5f;

            // With the tween at its ends, moveIn 1 places the text 2000 left of centre, both
            // values at 0 centre it, and moveOut 1 places it 2000 right.
            float addX = TweenFunctions.SinoidInOut(moveIn) * -2000;
            addX += TweenFunctions.SinoidInOut(moveOut) * 2000;

            Phonts.FreezeFontLarge.DrawString(info, spawn, new Vector2(info.Width * 0.5f + addX, info.Height * 0.8f), PhantomUtils.ToColor(0xFFCBB3), 1, 0, stringCorrection, Phonts.FreezeFontOutlineLarge, Color.White);
        }


        public override void Update(float elapsed)
        {
            base.Update(elapsed);

            moveIn -= Math.Min(elapsed, moveIn);
            if (leaving)
            {
                moveOut += Math.Min(elapsed * 2, 1 - moveOut);
            }

            // The hold timer arms only after the slide-in finishes and while no hold is counting.
            if (moveIn <= 0 && pauseTimer <= 0)
            {
                pauseTimer = 1.5f;
            }

            if (pauseTimer > 0)
            {
                if ((pauseTimer -= elapsed) <= 0)
                {
                    GetAncestor<Freeze>().Restart();
                    leaving = true;
                }
            }

            GamePadState gamePadState = GamePad.GetState(PlayerIndex.One);
            KeyboardState kbState = Keyboard.GetState();
            // Input counts only before leaving, so a held key doesn't repeat the restart. Only
            // player one's gamepad is read.
            if (!leaving)
            {
                if (gamePadState.Buttons.A == ButtonState.Pressed || kbState.IsKeyDown(Keys.Space))
                {
                    GetAncestor<Freeze>().Restart();
                    leaving = true;
                }
            }
        }
    }
}
