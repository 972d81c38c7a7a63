/*
 * One segment of a rope: a 25-by-5 box that the owning Rope moves each frame and switches on or
 * off through Active. It never starts collisions, only answers them. When inactive it ignores
 * everything. When active it collides with sheep and most entities, and leaves trees, rocks and
 * players to Rope.CheckCollision.
 */
using Phantom.Core;
using Microsoft.Xna.Framework;
using Phantom.Shapes;
using Phantom.Physics;
using Phantom.Graphics;
using Phantom.Misc;
using Microsoft.Xna.Framework.Graphics;
using CydeBex.Game.Entities.Components;
using CydeBex.Game.Entities.PlayerPowers;

namespace CydeBex.Game.Entities
{
    public class RopePart : Entity
    {
        /// <summary>
        /// Set by Rope: true while something is tied, false otherwise.
        /// </summary>
        public bool Active = false;
        Rope rope = null;

        public RopePart(Vector2 position, Rope rope)
            : base(position)
        {
            this.AddComponent(new OABB(new Vector2(25, 5)));
            this.rope = rope;
            // Other entities must initiate collisions with this part.
            this.InitiateCollision = false;
            this.Mass = 1000;
        }

        /// <summary>
        /// Rope parts never collide with one another.
        /// </summary>
        public override bool CanCollideWith(Entity other)
        {
            if (!Active)
                return false;
            if (other is RopePart)
                return false;
            if (other is Sheep)
                return true;
            if (other is Entities.Statics.Tree || other is Entities.Statics.Rock)
                return rope.CheckCollision(other);
            if (other is Player)
                return rope.CheckCollision(other);
            return true;
        }

        public override void AfterCollisionWith(Entity other, CollisionData collision)
        {
            base.AfterCollisionWith(other, collision);
            // Contact with a tree or rock snaps the whole rope. CheckCollision excludes the tied
            // tree, so that tree does not snap it.
            if (other is Entities.Statics.Tree || other is Entities.Statics.Rock)
            {
                rope.BreakHolding();
            }
        }
    }
}
