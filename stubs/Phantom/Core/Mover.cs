// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using System;
using Microsoft.Xna.Framework;

namespace Phantom.Core
{
    /// <summary>
    /// Gives an entity a velocity; the layer's integrator moves the entity by it.
    /// </summary>
    public class Mover : EntityComponent
    {
        /// <summary>
        /// Pixels per second.
        /// </summary>
        public Vector2 Velocity;

        /// <summary>
        /// The part of the velocity that is left after one second.
        /// </summary>
        public float Damping;

        internal readonly float Bounce;
        internal readonly float Friction;

        public Mover(Vector2 velocity, float damping, float bounce, float friction)
        {
            Velocity = velocity;
            Damping = damping;
            Bounce = bounce;
            Friction = friction;
        }

        /// <summary>
        /// Damps the velocity and moves the entity by it.
        /// </summary>
        internal void Integrate(float elapsed)
        {
            Velocity *= (float)Math.Pow(Math.Max(0, Damping), elapsed);
            Entity.Position += Velocity * elapsed;
        }
    }
}
