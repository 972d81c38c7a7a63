/*
 * A player power that ties a rope from the player to another player or a tree it touches while the
 * action is held. On first use, Hold creates five RopePart entities and adds them to the
 * EntityLayer. Each frame, Update spreads those parts along the line and keeps a tied player
 * within 200 units by moving both ends. Update calls BreakHolding when a tree is farther than 200,
 * after 5 s, or when the action is released. RopePart collisions call CheckCollision and
 * BreakHolding, so those entities share this rope's state.
 */
using System;
using System.Collections.Generic;
using Phantom.Core;
using CydeBex.Game.World;
using Microsoft.Xna.Framework;
using Phantom.Physics;
using Phantom.Misc;
using Microsoft.Xna.Framework.Graphics;
using Phantom.Graphics;
using CydeBex.Graphics.Sprites;
using CydeBex.Game.Entities.Components;

namespace CydeBex.Game.Entities.PlayerPowers
{
    public class Rope : Component
    {
        Player player = null;
        /// <summary>
        /// The tied entity, or null when no rope is attached.
        /// </summary>
        Entity holding = null;
        Vector2 size;
        /// <summary>
        /// Created once on the first hold and reused for every later one; between holds the parts
        /// are deactivated, not removed.
        /// </summary>
        List<RopePart> ropeParts = null;
        /// <summary>
        /// Seconds left before the rope snaps on its own.
        /// </summary>
        float timeOut = 0;

        public override void OnAdd(Component parent)
        {
            base.OnAdd(parent);
            this.player = parent as Player;
            player.PlayerColor = PhantomUtils.ToColor(0xC9EFF5);
        }

        public override void AfterCollisionWith(Entity other, CollisionData collision)
        {
            base.AfterCollisionWith(other, collision);
            // A rope starts only when the player touches a player or tree with the action held and
            // nothing already tied.
            if (holding == null && player.DoAction)
            {
                if (other is Player || other is Entities.Statics.Tree)
                {
                    Hold(other);
                }
            }
        }

        private void Hold(Entity other)
        {
            holding = other;
            // Every hold lasts at most 5 seconds.
            timeOut = 5;
            if (ropeParts == null)
            {
                ropeParts = new List<RopePart>();
                for (int i = 0; i < 5; i++)
                {
                    RopePart part = new RopePart(player.Position, this);
                    ropeParts.Add(part);
                    // The first hold needs an EntityLayer ancestor to host the parts.
                    this.GetAncestor<EntityLayer>().AddComponent(part);
                }
            }
            Phantom.Audio.Sound.Play("rope-attach" + PhantomGame.Randy.Next(4), -1.0f);
        }

        public override void OnRemove()
        {
            if (holding != null)
            {
                BreakHolding();
            }
            base.OnRemove();
        }

        public override void Update(float elapsed)
        {
            base.Update(elapsed);
            if (holding != null)
            {
                Vector2 diff = holding.Position - player.Position;
                size = new Vector2(0, 0);
                size.X = diff.Length();
                // Thickness falls with length: 11 at length 0, 7 at 100 and 3 at 200.
                size.Y = (1 - size.X / 200) * 8 + 3;
                for (int i = 0; i < ropeParts.Count; i++)
                {
                    // Parts sit at the centres of equal segments. With five parts these are 0.1,
                    // 0.3, 0.5, 0.7 and 0.9 of the way to the tied entity.
                    float off = (i + 0.5f) / ropeParts.Count;
                    ropeParts[i].Active = true;
                    ropeParts[i].Position = player.Position + off * (holding.Position - player.Position);
                    ropeParts[i].Orientation = PhantomUtils.Angle(holding.Position - player.Position);
                }
                if (diff.LengthSquared() > 200 * 200)
                {
                    if (holding is Player)
                    {
                        Vector2 direction = (holding.Position - player.Position);
                        float len = direction.Length();
                        direction.Normalize();
                        // Each end moves half the excess toward the other. At length 240, each
                        // moves 20 and the gap returns to 200.
                        holding.Position -= (len - 200) * 0.5f * direction;
                        player.Position += (len - 200) * 0.5f * direction;
                    }
                    else
                    {
                        // This leaves holding null, which the check below tests so the rope does
                        // not break twice in one frame.
                        BreakHolding();
                    }
                }
                timeOut -= elapsed;
                // Releasing the action or running out of time breaks the rope.
                if (holding != null && (timeOut < 0 || !player.DoAction))
                {
                    BreakHolding();
                }
            }
            else
            {
                if (ropeParts != null)
                {
                    // With nothing tied, the parts stay inactive and are parked on the player each
                    // frame.
                    for (int i = 0; i < ropeParts.Count; i++)
                    {
                        ropeParts[i].Active = false;
                        ropeParts[i].Position = player.Position;
                    }
                }
            }
        }

        public override void Render(RenderInfo info)
        {
            base.Render(info);
            if (info.Pass == CydeBex.Game.World.PlayState.ENTITY_LAYER)
            {
                float z_part = (1 + player.Z / 10);
                if (player.IsBeingControlled)
                {
                    Creatures2.RenderFrame(info, 16, player.Position);
                }
                Creatures2.RenderFrame(info, 10, player.Position);
                Color c1 = Color.Lerp(Color.Black, Color.Transparent, 0.5f);
                Creatures2.RenderFrame(info, 4, player.Position + new Vector2(5, 7) * z_part, player.Orientation, 1, c1);
            }
            if (info.Pass == CydeBex.Game.World.PlayState.ENTITY_LAYER)
            {
                if (holding != null)
                {
                    Vector2 center = (player.Position + holding.Position) * 0.5f;
                    float angle = PhantomUtils.Angle(player.Position - holding.Position);
                    // The rope bar is centred midway between the ends. Its length is size.X and
                    // its thickness is size.Y from Update.
                    Rect.RenderFrame(info, 0, center, size, angle, PhantomUtils.ToColor(0xF4EE55));
                }
            }
            if (info.Pass == CydeBex.Game.World.PlayState.ABSOLUTE_LAYER)
            {
                Vector2 shadowDiff = (player.Position - info.Camera.Position) * 0.01f;
                Creatures2.RenderFrame(info, 4, player.Position + shadowDiff, player.Orientation, 1);
            }

        }

        /// <summary>
        /// The parts must already exist, which Hold ensures before holding is first set. The snap
        /// sound plays on every call, including calls from RopePart.
        /// </summary>
        public void BreakHolding()
        {
            holding = null;
            for (int i = 0; i < ropeParts.Count; i++)
            {
                ropeParts[i].Active = false;
            }
            Phantom.Audio.Sound.Play("rope-snap" + PhantomGame.Randy.Next(2), -1.0f);
        }

        /// <summary>
        /// Rope parts pass through the tied entity and the owning player; everything else may
        /// collide.
        /// </summary>
        internal bool CheckCollision(Entity other)
        {
            if (other == holding)
            {
                return false;
            }
            if (other == player)
            {
                return false;
            }
            return true;
        }
    }
}
