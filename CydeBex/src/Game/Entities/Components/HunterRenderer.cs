/*
 * Draws a hunter as four rotated sprite frames plus a matching shadow set, with smoothed body
 * heading, a head that leads slightly, and a wiggling tail. Update eases the drawn orientation
 * toward the hunter's real one and advances a wiggle phase that speeds up with velocity and with
 * the Hunting or Eating state. It also moves an up value between -1 and 1 that shifts one frame.
 * Render has two modes: while Z is above zero everything is drawn on the last pass, scaled by
 * height, with a shadow that drifts away. On the ground, shadows go on pass 4 and the tinted body
 * on pass 5.
 */
using System;
using Phantom.Core;
using Phantom.Graphics;
using CydeBex.Graphics.Sprites;
using Phantom.Utils;
using Microsoft.Xna.Framework;
using Phantom.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Phantom.Misc;
using CydeBex.Game.World;

namespace CydeBex.Game.Entities.Components
{
    public class HunterRenderer : Component
    {
        Hunter hunter;

        /// <summary>
        /// Tint applied only to the body frame on the grounded pass-5 draw; the other frames stay
        /// white.
        /// </summary>
        public Color Color = Color.White;

        float distance;
        float width1;
        float width2;
        Vector2 shadowDistance;
        int body;
        int head;
        float scale;
        float bodyScale;
        /// <summary>
        /// Drawn heading, trailing the hunter's real Orientation so turns look smooth.
        /// </summary>
        float orientation;
        float headOrientation;
        float tailOrientation;
        float wiggle;

        float wiggleSpeed = 4;
        float wiggleWidth = 0.3f;

        /// <summary>
        /// Blend value that tends toward -1 when the hunter is slow and toward +1 when it is fast,
        /// used to offset one frame and its shadow.
        /// </summary>
        float up = 1;

        public HunterRenderer()
        {
            this.body = 0;
            this.head = 0;
            this.scale = 1f;
            this.bodyScale = 1;
        }

        public override void OnAdd(Component parent)
        {
            base.OnAdd(parent);
            this.hunter = parent as Hunter;
            // Random per-hunter values are rolled here; the difference of two random floats gives
            // a spread centred on the base value.
            this.distance = 6f + 2f * (PhantomUtils.NextFloat(PhantomGame.Randy) - PhantomUtils.NextFloat(PhantomGame.Randy));
            this.width1 = 10f + 1f * (PhantomUtils.NextFloat(PhantomGame.Randy) - PhantomUtils.NextFloat(PhantomGame.Randy));
            this.width2 = 10f + 1f * (PhantomUtils.NextFloat(PhantomGame.Randy) - PhantomUtils.NextFloat(PhantomGame.Randy));

            this.shadowDistance = new Vector2(5f, 7f);

            // Starts the drawn heading at the hunter's current heading so the first frames do not
            // swing in from zero.
            this.orientation = hunter.Orientation;
        }

        public override void Update(float elapsed)
        {
            base.Update(elapsed);
            // Closes 5% of the angle gap per Update call, so the easing rate depends on the frame
            // rate rather than on elapsed time.
            this.orientation += PhantomUtils.AngleDifference(orientation, hunter.Orientation)*0.05f;
            // The head turns toward the target heading by three times the remaining gap, clamped
            // to ±0.05 radians.
            this.headOrientation = orientation + MathHelper.Clamp(PhantomUtils.AngleDifference(orientation, hunter.Orientation) * 3f, -0.05f, 0.05f);
            this.tailOrientation = orientation;
            tailOrientation += (float)Math.Cos(this.wiggle) * wiggleWidth;
            // Phase speed is 4 rad/s plus 1% of the hunter's speed; Hunting adds 30 and Eating
            // adds 40, which makes the tail lash.
            this.wiggle += (this.wiggleSpeed + hunter.Mover.Velocity.Length() * 0.01f)*elapsed;
            if (hunter.GetState() == HunterState.Hunting)
                this.wiggle += elapsed * 30;
            if (hunter.GetState() == HunterState.Eating)
                this.wiggle += elapsed * 40;

            // Between speeds 20 and 30 neither rule runs, so up holds its value; below 20 it
            // decays toward -1, above 30 toward +1, each time keeping 90% of the old value.
            if (this.hunter.Mover.Velocity.LengthSquared() < 20*20)
                this.up = this.up * 0.9f + -0.1f;
            if (this.hunter.Mover.Velocity.LengthSquared() > 30*30)
                this.up = this.up * 0.9f + 0.1f;
        }

        public override void Render(RenderInfo info)
        {
            base.Render(info);
            if (hunter.Z > 0)
            {
                // Height scale: Z of 15 gives 1.5, so the body is drawn 1.5 times larger and the
                // shadow 1.5 times smaller.
                float markoffs = 1 + hunter.Z / 30;
                if (info.Pass == info.Renderer.Passes - 1)
                {
                    Color shadow = Color.Lerp(Color.Black, Color.Transparent, 0.75f);

                    // The shadow offset grows with Z, and the draws below add shadowDistance once
                    // more, so a higher hunter casts its shadow farther away.
                    Vector2 shpos = this.hunter.Position + shadowDistance * (1 + hunter.Z+0.1f);
                    Creatures3.RenderFrame(info, 74 + body * 3, shpos + shadowDistance, orientation + MathHelper.PiOver2, scale / markoffs, shadow);
                    Creatures3.RenderFrame(info, 73 + head * 3, shpos + shadowDistance , headOrientation + MathHelper.PiOver2, 1f / markoffs, shadow);
                    Creatures3.RenderFrame(info, 72 + head * 3, shpos + shadowDistance * (1 + 0.4f*up) + PhantomUtils.FromAngle(orientation) * 12 * scale * bodyScale / markoffs, headOrientation + MathHelper.PiOver2, 1f / markoffs, shadow);
                    Creatures3.RenderFrame(info, 75 + head * 3, shpos + shadowDistance * 1 +- PhantomUtils.FromAngle(orientation) * 13 * scale * bodyScale / markoffs, tailOrientation + MathHelper.PiOver2, 1 / markoffs, shadow);
                    

                    shpos = this.hunter.Position;
                    Creatures3.RenderFrame(info, 74 + body * 3, shpos, orientation + MathHelper.PiOver2, scale * markoffs, Color.White);
                    Creatures3.RenderFrame(info, 73 + head * 3, shpos, headOrientation + MathHelper.PiOver2, 1f * markoffs, Color.White);
                    Creatures3.RenderFrame(info, 72 + head * 3, shpos + PhantomUtils.FromAngle(orientation) * 12 * scale * bodyScale * markoffs, headOrientation + MathHelper.PiOver2, 1f * markoffs, Color.White);
                    Creatures3.RenderFrame(info, 75 + head * 3, shpos - PhantomUtils.FromAngle(orientation) * 24 * scale * bodyScale * markoffs, tailOrientation + MathHelper.PiOver2, 1 * markoffs, Color.White);
                }
            }
            else
            {
                // Grounded hunters draw their shadows on pass 4 so pass 5 can draw the body over
                // them.
                if (info.Pass == 4)
                {
                    Color shadow = Color.Lerp(Color.Black, Color.Transparent, 0.75f);

                    Vector2 shpos = this.hunter.Position;
                    Creatures3.RenderFrame(info, 74 + body * 3, shpos + shadowDistance, orientation + MathHelper.PiOver2, scale, shadow);
                    Creatures3.RenderFrame(info, 73 + head * 3, shpos + shadowDistance, headOrientation + MathHelper.PiOver2, 1f, shadow);
                    Creatures3.RenderFrame(info, 72 + head * 3, (shpos + shadowDistance * (1 + 0.4f * up)) + PhantomUtils.FromAngle(orientation) * 12 * scale * bodyScale, headOrientation + MathHelper.PiOver2, 1f, shadow);
                    Creatures3.RenderFrame(info, 75 + head * 3, (shpos + shadowDistance * 1) +- PhantomUtils.FromAngle(orientation) * 13 * scale * bodyScale, tailOrientation + MathHelper.PiOver2, 1, shadow);
                }
                if (info.Pass == 5)
                {
                    // Offset based on the hunter's distance from the camera centre (0.005 per
                    // unit), scaled by up and applied to one frame only.
                    Vector2 ap = (this.hunter.Position - info.Camera.Position) * 0.005f;
                    Color c = Color;
                    Vector2 shpos = this.hunter.Position;
                    Creatures3.RenderFrame(info, 74 + body * 3, shpos, orientation + MathHelper.PiOver2, scale, c);
                    Creatures3.RenderFrame(info, 73 + head * 3, shpos, headOrientation + MathHelper.PiOver2, 1f, Color.White);
                    Creatures3.RenderFrame(info, 72 + head * 3, shpos + ap * up + PhantomUtils.FromAngle(orientation) * 12 * scale * bodyScale, headOrientation + MathHelper.PiOver2, 1f, Color.White);
                    Creatures3.RenderFrame(info, 75 + head * 3, shpos - PhantomUtils.FromAngle(orientation) * 24 * scale * bodyScale, tailOrientation + MathHelper.PiOver2, 1, Color.White);
                }
            }
        }
    }

}
