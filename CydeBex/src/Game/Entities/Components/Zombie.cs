/*
 * Turns a Sheep into a spreading zombie. It flags the sheep's Boid and overlay, and slows the
 * sheep while its timer is under 3 seconds. Past 3 seconds, it infects colliding non-zombie sheep
 * or stuns colliding players.
 */
using System;
using Phantom.Core;
using Phantom.Physics;
using CydeBex.Game.Entities.Boids;
using Phantom;
using Phantom.Misc;
namespace CydeBex.Game.Entities.Components
{
    public class Zombie : Component
    {
        float timer;
        Sheep sheep;

        public override void OnAdd(Component parent)
        {
            base.OnAdd(parent);

            this.sheep = parent as Sheep;

            if (sheep == null)
            {
                throw new Exception("Zombie must be added to a Sheep!");
            }

            timer = 0;
            sheep.GetComponentByType<Boid>().Zombie = true;

            sheep.Renderer.Overlay = SheepEffect.Zombie;
        }

        public override void Update(float elapsed)
        {
            base.Update(elapsed);

            timer += elapsed;

            if (timer < 3)
            {
                // Damps by 5% per update rather than per second, so the slowdown depends on the
                // frame rate.
                sheep.Mover.Velocity *= 0.95f;
            }
        }

        public override void AfterCollisionWith(Entity other, CollisionData collision)
        {
            base.AfterCollisionWith(other, collision);

            if (timer > 3)
            {
                if (other is Sheep && other.GetComponentByType<Zombie>() == null)
                {
                    other.AddComponent(new Zombie());
                    // The negative reset acts as a cooldown: a draw of 0.4 gives 3.4 seconds of
                    // slowing before the zombie can infect again.
                    timer = -PhantomUtils.NextFloat(PhantomGame.Randy);
                }
                if (other is Player)
                {
                    timer = -PhantomUtils.NextFloat(PhantomGame.Randy);
                    (other as Player).Stunned = 1f;
                }
            }
        }
    }
}
