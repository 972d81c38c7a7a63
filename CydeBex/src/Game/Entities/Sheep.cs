/*
 * A flocking sheep entity. The constructor gives it a non-leader boid, a collision shape, its own
 * renderer and a mover started with a random vector scaled by 100. Update plays footstep sounds
 * while the mover is travelling fast.
 */
using Phantom.Graphics;
using Microsoft.Xna.Framework;
using Phantom.Core;
using CydeBex.Game.Entities.Boids;
using Phantom.Misc;
using Phantom.Shapes;
using Phantom.Audio;
using CydeBex.Game.Entities.Components;

namespace CydeBex.Game.Entities
{
    public class Sheep : Entity
    {
        public SheepRenderer Renderer;
        public float Z;

        public Sheep(Vector2 position) : base(position)
        {
            stepTimer = 0.01f;
            AddComponent(new Boid(false));

            CompoundShape shape = new CompoundShape();

            // Two overlapping circles whose centres are 14 apart along x give an oblong body.
            shape.AddShape(new Vector2(-7, 0), new Circle(14));
            shape.AddShape(new Vector2(7, 0), new Circle(14));

            AddComponent(shape);

            AddComponent(Renderer = new CydeBex.Game.Entities.Components.SheepRenderer());
            AddComponent(new Mover(PhantomUtils.Flatten(PhantomUtils.GetRandom()) * 100, 0.5f, 1f, 0f));
        }

        public float stepTimer;

        public override void Update(float elapsed)
        {
            // This compares squared lengths to avoid a square root. At speed 60, 3600 > 2500, so
            // steps play.
            if (Mover.Velocity.LengthSquared() > 50 * 50)
            {
                if (stepTimer > 0)
                {
                    // After the threshold is crossed, the first step comes 0.01s later and then
                    // one every 0.1s.
                    if ((stepTimer -= elapsed) <= 0)
                    {
                        // Next(5) yields 0–4, so one of five step sounds is chosen.
                        Sound.Play("step" + PhantomGame.Randy.Next(5), 0.8f);
                        stepTimer = 0.1f;
                    }
                }
            }
            else
            {
                // Re-arming to 0.01 makes the next run start stepping almost at once.
                stepTimer = 0.01f;
            }

            base.Update(elapsed);
        }
    }
}
