/*
 * Places a static rock with a randomly chosen size, sprite frame, height and rotation, then draws
 * it across three render passes. Pass 4 draws a dark shadow offset by the rock's height and scale,
 * plus a fading crater and water splash for small rocks while the cool-down lasts. Passes 5 and 6
 * draw the rock's two sprite layers, each shifted away from the camera by a different amount.
 */
using Phantom;
using Phantom.Core;
using Phantom.Graphics;
using Phantom.Misc;
using Phantom.Shapes;
using Microsoft.Xna.Framework;
using Phantom.Physics;
using CydeBex.Game.World;

namespace CydeBex.Game.Entities.Statics
{
    public class Rock : Entity
    {
        float radius, height;
        int frame;
        float orientation;
        float scale;
        float coolDown;
        float craterTimer;
        public Rock(Vector2 position, float scale, float coolDown) : base(position)
        {
            InitiateCollision = false;
            this.coolDown = coolDown;
            this.UpdateBehaviour = Phantom.Core.Entity.UpdateBehaviours.Never;
            radius = 10 + (PhantomUtils.NextFloat(PhantomGame.Randy) * 10);
            // Larger rocks get lower frame indices, and the int cast truncates: a radius of 13
            // gives 2 - 0.99 = 1.01, so frame 1, while any radius above about 16 clamps to 0.
            frame = (int)MathHelper.Clamp(2 - (radius - 10) * 0.33f, 0, 4);
            height = 4 + (PhantomUtils.NextFloat(PhantomGame.Randy) * 4);
            orientation = PhantomUtils.NextFloat(PhantomGame.Randy) * (float)System.Math.PI;
            AddComponent(new Phantom.Shapes.Circle(radius*2 * scale));
            this.scale = scale;
            // Crater size factor lies in [1, 2). It scales the circle sprite directly and the
            // water sprite at double that.
            crater = PhantomUtils.NextFloat(PhantomGame.Randy) + 1;
            craterTimer += 5;
        }
        public float crater {get;set;}

        public override void Update(float elapsed)
        {
            craterTimer -= elapsed;
            base.Update(elapsed);
        }

        public override void Render(RenderInfo info)
        {
            base.Render(info);
            if (info.Pass == 4)
            {
                if (scale < 0.6f)
                {
                    if(this.coolDown > 0)
                    {
                        // The subtraction is capped at the remaining cool-down, so it stops at
                        // zero and never goes negative.
                        coolDown -= System.Math.Min(coolDown, info.Elapsed);
                        CydeBex.Graphics.Sprites.Circles.RenderFrame(info, 17, Position, 0, crater, Color.Lerp(Color.Transparent, Color.Black, 0.1f * coolDown));
                        CydeBex.Graphics.Sprites.Water.RenderFrame(info, 0, Position, 0, crater * 2, Color.Lerp(Color.Transparent, Color.Black, 0.1f * coolDown));
                    }
                    // For rocks with scale under 0.6, the shadow offset is negated, so it falls on
                    // the opposite side.
                    CydeBex.Graphics.Sprites.Landscape128.RenderFrame(info, frame * 2, Position + new Vector2(height * 5f / 7f, height) * -1.5f * scale * scale, orientation, scale, Color.Lerp(Color.Black, Color.Transparent, 0.7f));
                }
                else
                {
                    CydeBex.Graphics.Sprites.Landscape128.RenderFrame(info, frame * 2, Position + new Vector2(height * 5f / 7f, height) * 1.5f * scale * scale, orientation, scale, Color.Lerp(Color.Black, Color.Transparent, 0.7f));
                }
            }
            
            if (info.Pass == 5)
                {
                // This is a parallax offset that grows with distance from the camera and with the
                // square of the scale.
                var dif = ((Position - info.Camera.Position) * 0.01f) * scale * scale; 
                CydeBex.Graphics.Sprites.Landscape128.RenderFrame(info, frame * 2, Position + dif , orientation, scale, Color.White);
                }
            if (info.Pass == 6)
                {
                // The top layer uses four times the pass-5 parallax factor, so it shifts further
                // than the base layer.
                var dif = ((Position - info.Camera.Position) * 0.04f) * scale * scale;
                CydeBex.Graphics.Sprites.Landscape128.RenderFrame(info, frame*2+1, Position + dif, orientation, scale, Color.White);
                }
        }
    }
}
