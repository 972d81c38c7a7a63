/*
 * Steers one sheep as a flocking boid and makes it flee from players, hunters and obstacles it has
 * bumped into. Each Update collects the sheep of the parent BoidEntityLayer that lie within
 * ViewDistance and inside the view cone. It blends the separation, cohesion and alignment pulls
 * into the entity's velocity. Flight runs as a separate channel. Messages, collisions and nearby
 * players or hunters raise wantFleeSpeed and steer fleeDirection. fleeSpeed eases toward
 * wantFleeSpeed and, while above 0.01, pulls the velocity along fleeDirection. Finally the heading
 * turns toward the velocity at a capped rate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Phantom.Core;
using Microsoft.Xna.Framework;
using Phantom.Misc;
using Phantom.Graphics;
using Phantom.Shapes;
using Phantom.Physics;
using CydeBex.Game.Entities;
using CydeBex.Game.World;
using Microsoft.Xna.Framework.Input;
using CydeBex.Game.Entities.Statics;

namespace CydeBex.Game.Entities.Boids
{
    class Boid : EntityComponent
    {
        /// <summary>
        /// Half-angle of the view cone in radians, so PiOver2 lets a boid see everything within 90
        /// degrees either side of its heading.
        /// </summary>
        public float FieldOfVision = MathHelper.PiOver2;
        /// <summary>
        /// Stored squared so it can be compared with DistanceSquared without a square root; 150 *
        /// 150 means a range of 150 units.
        /// </summary>
        public float ViewDistance = 150 * 150;
        private IList<Entity> Neightbors = new List<Entity>();

        BoidEntityLayer layer;
        bool special;
        public bool Zombie;
        
        public Boid(bool special)
        {
            this.special = special;
        }

        public override void OnAdd(Component parent)
        {
            base.OnAdd(parent);
            sheep = parent as Sheep;
        }

        public override void OnAncestryChanged()
        {
            base.OnAncestryChanged();

            // Update reads layer.Sheep, layer.Players and layer.Hunters, so the entity must sit
            // directly inside a BoidEntityLayer before it is updated.
            if (Parent != null)
                layer = Entity.Parent as BoidEntityLayer;
        }

        Vector2 fleeDirection;
        /// <summary>
        /// Target flee strength, which the checks below only ever raise with Math.Max and which
        /// Update drains by elapsed each frame.
        /// </summary>
        float wantFleeSpeed;
        float fleeSpeed;

        Sheep sheep;
        public override void AfterCollisionWith(Entity other, CollisionData collision)
        {
            if (other is Tree || other is Rock || other is Water)
            {
                // Remembered so that each later Update keeps pushing the boid away from this
                // obstacle.
                fearForAwhile = other;
            }

            base.AfterCollisionWith(other, collision);
        }

        Entity fearForAwhile;

        public override void HandleMessage(Message message)
        {
            Vector2 hunterPosition = Vector2.Zero;

            // A message of type 1 carries a position, and fleeDirection is set to point from this
            // entity toward it.
            if (message.Is(1, ref hunterPosition))
            {
                fleeDirection = PhantomUtils.SafeNormalize(hunterPosition - Entity.Position);
                wantFleeSpeed = Math.Max(wantFleeSpeed, 0.1f);
            }
           

            base.HandleMessage(message);
        }

        public override void Update(float elapsed)
        {
            // The list is rebuilt from scratch every frame, so neighbors never carry over between
            // updates.
            Neightbors.Clear();

            Vector2 myPos = Entity.Position;

            for (int i = layer.Sheep.Count - 1; i >= 0; --i)
            {
                Entity potNeighbor = layer.Sheep[i];

                if (Entity != potNeighbor && Vector2.DistanceSquared(myPos, potNeighbor.Position) <= ViewDistance)
                {
                    Vector2 dif = potNeighbor.Position - myPos;
                    float angle = dif.Angle();
                    // Compares the bearing to the neighbor with the boid's own heading; only the
                    // size of the gap matters, not its side.
                    angle = Math.Abs(angle.AngleDifference(Entity.Orientation));

                    if (angle <= FieldOfVision)
                    {
                        Neightbors.Add(potNeighbor);
                    }
                }
            }

            // Cohesion divides by the neighbor count, so the steering rules run only when at least
            // one neighbor was seen.
            if (Neightbors.Count > 0)
            {
                Vector2 dir = Vector2.Zero;

                dir += Seperation(Neightbors, 3.5f);
                dir += Cohesion(Neightbors, 15.8f);
                dir += Alignment(Neightbors, 8.8f);

                // Moves the velocity 20% of the way toward the combined steering vector each
                // frame, which smooths out sudden changes.
                Entity.Mover.Velocity = dir * 0.2f + Entity.Mover.Velocity * 0.8f;
            }

            if (fearForAwhile != null)
            {
                fleeDirection += (Entity.Position - fearForAwhile.Position).SafeNormalize();
                fleeDirection = fleeDirection.SafeNormalize();
                wantFleeSpeed = Math.Max(wantFleeSpeed, 0.5f);
            }

            if (Zombie)
            {
                SwampPlayer(layer.Players);
            }
            else
            {
                MoveAwayFromPlayer(layer.Players);
                MoveAwayFromHunters(layer.Hunters);
            }

            // Eases fleeSpeed 10% of the way toward the target each frame, for example 0 rises to
            // 0.1 when wantFleeSpeed is 1. The next line drains the target by elapsed, and
            // Math.Min stops it below zero.
            fleeSpeed = fleeSpeed * 0.9f + wantFleeSpeed * 0.1f;
            wantFleeSpeed -= Math.Min(wantFleeSpeed, elapsed);

            if (fleeSpeed > 0.01f)
            {
                // For example, with velocity zero, fleeDirection (1,0) and fleeSpeed 1, the new
                // velocity is 60 * 1 * 0.2 = 12 along x.
                Entity.Mover.Velocity = fleeDirection * 60 * fleeSpeed * 0.2f + Entity.Mover.Velocity * 0.8f;

                Entity.HandleMessage(41, Microsoft.Xna.Framework.Color.Green);
            }
            else
            {
                // Fear of the last obstacle is dropped only here, once flight has faded.
                fearForAwhile = null;
            }

            // Limits turning to 2 radians per second, so at elapsed 0.016 the heading moves at
            // most 0.032 radians toward the velocity.
            float diff = MathHelper.Clamp(Entity.Orientation.AngleDifference(Entity.Mover.Velocity.Angle()), -elapsed * 2, elapsed * 2);

            if (sheep.Z == 0)
            {
                Entity.Orientation += diff;
            }

            base.Update(elapsed);
        }

        /// <summary>
        /// Moves all nearby boids away from each other
        /// </summary>
        public Vector2 Seperation(IList<Entity> neighbors, float weight)
        {
            // Starts at this boid's own position. If no neighbor is closer than 50 units, the
            // returned difference is the zero vector handed to SafeNormalize.
            Vector2 avg = Entity.Position;

            float minDist = 50 * 50;

            Vector2 myPos = Entity.Position;

            for (int i = neighbors.Count - 1; i >= 0; --i)
            {
                Entity neighbor = neighbors[i];

                if (Vector2.DistanceSquared(myPos, neighbor.Position) < minDist)
                {
                    minDist = Vector2.DistanceSquared(myPos, neighbor.Position);
                    avg = neighbor.Position;
                }
            }

            // Only the single closest neighbor inside 50 units counts, and the result points
            // directly away from it.
            return (myPos - avg).SafeNormalize() * weight;
        }

        /// <summary>
        /// Moves all boids towards eachother
        /// </summary>
        public Vector2 Cohesion(IList<Entity> neighbors, float weight)
        {
            Vector2 avg = Vector2.Zero;

            for (int i = neighbors.Count - 1; i >= 0; --i)
                avg += neighbors[i].Position;

            // Needs at least one neighbor, which Update guarantees.
            avg /= neighbors.Count;

            avg -= Entity.Position;
            avg = avg.SafeNormalize();

            return avg * weight;
        }

        /// <summary>
        /// Aligns all boids heading
        /// </summary>
        public Vector2 Alignment(IList<Entity> neighbors, float weight)
        {
            Vector2 avg = Vector2.Zero;
            int count = 0;

            for (int i = neighbors.Count - 1; i >= 0; --i)
            {
                // Ignores neighbors slower than 10 units (100 squared), so near-still sheep do not
                // drag the heading.
                if (neighbors[i].Mover.Velocity.LengthSquared() > 10 * 10)
                {
                    avg += neighbors[i].Mover.Velocity;
                    count++;
                }
            }

            if (count > 0)
            {
                // Only the direction survives the normalization below, so this division affects
                // only the length before normalizing.
                avg /= count;
            }

            avg = avg.SafeNormalize();

            return avg * weight;
        }

        public Vector2 CheatCohesion(float weight)
        {
            // Aims at the shared center position kept by CameraSheepFollowComponent instead of at
            // the neighbors.
            Vector2 avg = CameraSheepFollowComponent.LastKnownSheepCenter - Entity.Position;

            avg = avg.SafeNormalize();

            return avg * weight;
        }

        public void MoveAwayFromPlayer(IList<Player> players)
        {
            Vector2 fleeDir = Vector2.Zero;

            int count = 0;
            for (int i = 0; i < players.Count; ++i)
            {
                // Only players with an InputComponent attached scare the boid.
                if (players[i].IsBeingControlled)
                {
                    // See if we're in range
                    Vector2 dif = Entity.Position - players[i].Position;
                    if (dif.LengthSquared() < 100 * 100)
                    {
                        if (players[i].IsPulling)
                        {
                            // While pulling, the player's Pull is negated and the boid is drawn
                            // toward the player instead of pushed away.
                            wantFleeSpeed = Math.Max(wantFleeSpeed, -players[i].Pull);
                            fleeDir -= dif;
                        }
                        else
                        {
                            wantFleeSpeed = Math.Max(wantFleeSpeed, players[i].Pull);
                            fleeDir += dif;
                        }
                        count++;
                    }
                }
            }

            if (count > 0)
            {
                // The new direction is averaged with the existing fleeDirection by adding the two
                // unit vectors and normalizing again.
                fleeDirection += fleeDir.SafeNormalize();
                fleeDirection = fleeDirection.SafeNormalize();
            }
        }

        public void SwampPlayer(IList<Player> players)
        {
            Vector2 fleeDir = Vector2.Zero;

            int count = 0;
            for (int i = 0; i < players.Count; ++i)
            {
                // See if we're in range
                Vector2 dif = Entity.Position - players[i].Position;
                // Used instead of the fleeing checks when Zombie is set. It takes every player
                // within 200 units, controlled or not, and steers toward them at strength of at
                // least 1.5.
                if (dif.LengthSquared() < 200 * 200)
                {
                    wantFleeSpeed = Math.Max(wantFleeSpeed, 1.5f);

                        fleeDir -= dif;
                    
                    count++;
                }
            }

            if (count > 0)
            {
                fleeDirection += fleeDir.SafeNormalize();
                fleeDirection = fleeDirection.SafeNormalize();
            }
        }

        public void MoveAwayFromHunters(IList<Hunter> hunters)
        {
            Vector2 fleeDir = Vector2.Zero;

            int count = 0;
            for (int i = 0; i < hunters.Count; ++i)
            {
                // See if we're in range
                Vector2 dif = Entity.Position - hunters[i].Position;
                if (dif.LengthSquared() < 150 * 150)
                {
                    wantFleeSpeed = Math.Max(wantFleeSpeed, 1f);
                    // Each hunter within 150 units adds its offset, so nearer hunters on one side
                    // weigh as much as far ones; the sum is normalized afterwards.
                    fleeDir += dif;

                    count++;
                }
            }

            if (count > 0)
            {
                fleeDirection += fleeDir.SafeNormalize();
                fleeDirection = fleeDirection.SafeNormalize();
            }
        }
    }
}
