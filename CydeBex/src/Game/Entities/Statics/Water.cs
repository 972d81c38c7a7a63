/*
 * A pond drawn over four passes. Pass 2 draws a pale outer disc, pass 3 a tinted disc, pass 4 a
 * lighter sprite, and pass 5 another disc. The pass 3 and 4 layers are shifted against the camera,
 * and layers 3–5 pulse in size with a per-instance timer. The colour computed on pass 3 is reused
 * on passes 4 and 5, so pass 3 must run first in each frame.
 */
using CydeBex.Game.World;
using CydeBex.Graphics.Particles;
using Microsoft.Xna.Framework;
using Phantom;
using Phantom.Core;
using Phantom.Graphics;
using Phantom.Misc;
using System;
using CydeBex.Graphics;
using CydeBex.Graphics.Sprites;

namespace CydeBex.Game.Entities.Statics
{
    public class Water : Entity
    {
        /// <summary>
        /// Shared by all ponds; here it only shifts the tint phase.
        /// </summary>
        public static float Timer;
        float radius;
        float timer;
        Color color;
        public Water(Vector2 position) : base(position)
        {
            InitiateCollision = false;
            this.UpdateBehaviour = Phantom.Core.Entity.UpdateBehaviours.Never;
            radius = 42 + (PhantomUtils.NextFloat(PhantomGame.Randy) * 10);
            AddComponent(new Phantom.Shapes.Circle(radius));
            // A random phase so ponds pulse out of step.
            timer = PhantomUtils.NextFloat(PhantomGame.Randy) * 1000;
        }
        public override void Render(RenderInfo info)
        {
            base.Render(info);
            if (info.Pass == 2)
            {
                CydeBex.Graphics.Sprites.Circle.RenderFrame(info, 0, Position, new Vector2(radius * 2.8f, radius * 2.8f), 0, PhantomUtils.ToColor(0xC5BCA9));
            }

            if (info.Pass == 3)
            {
                // The blend toward white is 0.05 ± 0.05, so it stays between 0 and 0.1 and varies
                // with position and Timer.
                color = Color.Lerp(PhantomUtils.ToColor(8315112), Color.White, 0.05f + ((float)(Math.Cos(Position.X * 3f + Position.Y * 10f + Timer)) * 0.05f));
                var dif = ((Position - info.Camera.Position) * 0.02f);
                // The instance timer advances only on pass 3, and passes 4 and 5 read the value
                // left there.
                timer += info.Elapsed * 0.3f;
                var randomPulse = 1f + (float)Math.Cos(timer * 3) * 0.1f;
                CydeBex.Graphics.Sprites.Circle.RenderFrame(info, 0, Position - dif, new Vector2(radius * 2 * randomPulse, radius * 2 * randomPulse), 0, color);
            }

            if (info.Pass == 4)
            {
                var dif = ((Position - info.Camera.Position) * 0.02f);
                var randomPulse = 1f + (float)Math.Cos(timer * 3 + 0.1f) * 0.2f;
                CydeBex.Graphics.Sprites.Water.RenderFrame(info, 0, Position - dif, new Vector2(radius * 1.75f * randomPulse, radius * 1.75f * randomPulse), 0, Color.Lerp(color, Color.White, 0.25f + ((float)(Math.Cos(timer * 2f)) * 0.25f)));
            }

            if (info.Pass == 5)
            {
                var dif = ((Position - info.Camera.Position) * 0.02f);
                var randomPulse = 1f + (float)Math.Cos(timer * 3) * 0.1f;
                // Since pulse2 equals dif, Position - dif + pulse2 is just Position: the pass 5
                // disc sits unshifted on the pond centre.
                var pulse2 = dif * 1f;
                CydeBex.Graphics.Sprites.Circle.RenderFrame(info, 0, Position - dif + pulse2, new Vector2(radius * 1.8f * randomPulse, radius * 1.8f * randomPulse), 0, color);
            }
        }
    }
}
