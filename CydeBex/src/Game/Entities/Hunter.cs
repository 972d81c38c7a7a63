/*
 * Runs a predator that roams near the flock, chases the nearest sheep, knocks it away on contact,
 * and flees from controlled players or from crowded flocks. The state and a countdown timer form a
 * small state machine. SetState sets the duration for each state, Update steers the Mover by
 * state, and when the timer runs out FindTarget chooses between Hunting and Roaming. The entity
 * layer is looked up in OnAncestryChanged and must be present before Update runs, since Update and
 * FindTarget read its Players and Sheep lists.
 */
using System;
using Phantom;
using Phantom.Core;
using Phantom.Misc;
using Phantom.Physics;
using Phantom.Audio;
using Microsoft.Xna.Framework;
using CydeBex.Game.World;
using Phantom.Shapes;
using CydeBex.Game.Entities.Components;
using Phantom.Graphics;
using CydeBex.Game.Entities.Boids;

namespace CydeBex.Game.Entities
{
    public class Hunter : Entity
    {
        HunterState state;
        float timer;
        /// <summary>
        /// Phase offset re-rolled on every SetState, used to vary the roaming direction.
        /// </summary>
        float random;
        public float Z;
        CydeBex.Game.Entities.Components.HunterRenderer Renderer;
        Sheep target;

        /// <summary>
        /// Seconds left to also steer away from the target; FindTarget sets it to 1 when the flock
        /// nearby is crowded.
        /// </summary>
        public float fleeFromTarget { get; set; }

        BoidEntityLayer entities;

        Vector2 flee;

        public Hunter(Vector2 position) : base(position)
        {
            CompoundShape shape = new CompoundShape();
            // Two radius-14 circles 18 units apart give a body elongated along its local x axis.
            shape.AddShape(new Vector2(-9, 0), new Circle(14));
            shape.AddShape(new Vector2(9, 0), new Circle(14));
            
            AddComponent(shape);

            AddComponent(Renderer = new CydeBex.Game.Entities.Components.HunterRenderer());

            AddComponent(new Mover(PhantomUtils.Flatten(PhantomUtils.GetRandom()) * 100, 0.5f, 1f, 0f));

            this.SetState(HunterState.Roaming);

            Sound.Play("howl" + PhantomGame.Randy.Next(2), -1, 0);
        }

        public override void OnAncestryChanged()
        {
            base.OnAncestryChanged();

            this.entities = GetAncestor<BoidEntityLayer>();
        }

        public void SetState(HunterState state)
        {
            this.state = state;
            // The timer gives each state's duration: Eating 3, Hunting 50, Roaming 2, Fleeing 5;
            // any other state keeps the old timer.
            this.random = PhantomUtils.NextFloat(PhantomGame.Randy) * 100;

            switch (state)
            {
                case HunterState.Eating:
                    this.timer = 3;
                    break;
                case HunterState.Hunting:
                    this.timer = 50;
                    break;
                case HunterState.Roaming:
                    this.timer = 2;
                    break;
                case HunterState.Fleeing:
                    this.timer = 5;
                    break;
                default:
                    break;
            }
        }

        public override void Update(float elapsed)
        {
            base.Update(elapsed);

            // Faces its velocity only when grounded.
            if (Mover.Velocity.LengthSquared() > 0)
            {
                if (Z == 0)
                {
                    this.Orientation = PhantomUtils.Angle(this.Mover.Velocity);
                }
            }

            // An eating hunter ignores threats. Each controlled player within 150 units adds a
            // unit vector pointing away, so two players on opposite sides cancel out and cause no
            // flight.
            if (state != HunterState.Eating)
            {
                Vector2 flee = new Vector2(0, 0);
                for (int i = 0; i < entities.Players.Count; i++)
                {
                    if (entities.Players[i].IsBeingControlled)
                    {
                        Vector2 diff = entities.Players[i].Position - Position;
                        if (diff.LengthSquared() < 150 * 150)
                        {
                            diff = PhantomUtils.Normalized(diff);
                            flee -= diff;
                        }
                    }
                }

                // While fleeFromTarget lasts, the current target also repels.
                if (fleeFromTarget > 0)
                {
                    fleeFromTarget -= elapsed;

                    if (target != null)
                    {
                        Vector2 diff = target.Position - Position;
                        diff = PhantomUtils.Normalized(diff);
                        flee -= diff;
                    }
                }

                // Any remaining threat re-enters Fleeing, resetting the 5 s timer, so the hunter
                // keeps fleeing until it has been unthreatened for that long.
                if (flee.LengthSquared() > 0)
                {
                    flee.Normalize();

                    SetState(HunterState.Fleeing);
                    this.flee = flee;
                }
            }

            switch (state)
            {
                case HunterState.Roaming:
                    // Heads for the flock centre plus a 200-unit offset that rotates with the
                    // timer; normalizing keeps the acceleration at 120 per second at any distance.
                    Vector2 diff = CameraSheepFollowComponent.LastKnownSheepCenter - Position;
                    diff += PhantomUtils.FromAngle(this.timer * 0.5f + this.random) * 200;
                    diff.Normalize();
                    Mover.Velocity += elapsed * diff * 120;
                    break;

                case HunterState.Hunting:
                    if (target != null)
                    {
                        // Leads the target by its velocity times distance / 120, i.e. where the
                        // sheep will be by the time a 120-speed chase covers the gap.
                        diff = target.Position - Position;
                        diff += target.Mover.Velocity * diff.Length() / 120;
                        diff.Normalize();
                        Mover.Velocity += elapsed * diff * 120;
                    }
                    else
                    {
                        // A missing target ends Hunting this frame, so FindTarget runs again.
                        timer = 0;
                    }
                        
                    break;

                case HunterState.Fleeing:
                    Mover.Velocity += elapsed * this.flee * 120;

                    break;

                case HunterState.Eating:
                    Mover.Velocity *= 0;
                    break;

            }

            this.timer -= elapsed;

            // After any state runs out, a sheep within 200 units starts a new hunt; otherwise the
            // hunter roams for another 2 s.
            if (timer < 0)
            {
                if (FindTarget())
                {
                    this.SetState(HunterState.Hunting);
                }
                else
                {
                    this.SetState(HunterState.Roaming);
                }
            }
        }

        public override void AfterCollisionWith(Entity other, CollisionData collision)
        {
            base.AfterCollisionWith(other, collision);

            // Only a hunting hunter attacks: it pushes the sheep away at 100, adds a Launched
            // component, then eats for 3 s.
            if (state == HunterState.Hunting && other is Sheep)
            {
                Vector2 direction = PhantomUtils.SafeNormalize(other.Position - Position);
                other.Mover.Velocity += direction * 100;
                other.AddComponent(new Launched(20));

                SetState(HunterState.Eating);

                Sound.Play("growl" + PhantomGame.Randy.Next(4), -1, 0);
            }
        }

        /// <summary>
        /// Picks the nearest sheep strictly within 200 units and counts sheep within 250. With more
        /// than three nearby, it still hunts, but fleeFromTarget is set, so on the next Update the
        /// hunter turns Fleeing away from that target.
        /// </summary>
        bool FindTarget()
        {
            float distance = 200 * 200;
            int nearbyTargets = 0;
            this.target = null;
            for (int i = 0; i < entities.Sheep.Count; i++)
            {
                Vector2 diff = this.entities.Sheep[i].Position - Position;
                float checkDistance = diff.LengthSquared();
                if (checkDistance < distance)
                {
                    this.target = this.entities.Sheep[i];
                    distance = checkDistance;
                }

                if (checkDistance < 250 * 250)
                {
                    nearbyTargets++;
                }
            }

            if (nearbyTargets > 3)
            {
                fleeFromTarget = 1;
            }

            return this.target != null;
        }

        internal HunterState GetState()
        {
            return this.state;
        }
    }
}
