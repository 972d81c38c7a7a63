/*
 * A player power that lets the player lift a sheep while the action button is held. A sheep is
 * grabbed in one of two ways: AfterCollisionWith takes one the player touches, and Update takes
 * the nearest sheep within 50 units inside a cone around the player's facing. While the action
 * stays on, Update pins the carried sheep 20 units ahead and CanCollideWith excludes it from
 * collisions. Releasing the action drops it. OnAncestryChanged caches the PlayState that the
 * search reads.
 */
using System;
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
    public class Hugger : EntityComponent
    {
        /// <summary>
        /// The held sheep, or null. It is cleared on every frame the action is off.
        /// </summary>
        Sheep carrying = null;
        Player player = null;
        PlayState state = null;

        public override void OnAdd(Component parent)
        {
            base.OnAdd(parent);
            this.player = parent as Player;
            // The parent must be a Player, since player is used without a null check here and in
            // every later method.
            player.PlayerColor = PhantomUtils.ToColor(0xFFCBB3);
        }

        public override void OnAncestryChanged()
        {
            this.state = GetAncestor<PlayState>();
            base.OnAncestryChanged();
        }

        public override bool CanCollideWith(Entity other)
        {
            // The carried sheep is moved by setting its position, so it is kept out of collisions
            // with its carrier.
            if (other == carrying)
                return false;
            return base.CanCollideWith(other);
        }

        public override void AfterCollisionWith(Entity other, CollisionData collision)
        {
            base.AfterCollisionWith(other, collision);
            // Touching a sheep with the action held grabs it. Removing its Launched components and
            // setting Z to 0 ends any flight it was in.
            if (carrying == null && other is Sheep)
            {
                if (player.DoAction)
                {
                    carrying = other as Sheep;
                    this.carrying.RemoveAllComponentsByType<Launched>();
                    this.carrying.Z = 0;
                }
            }
        }

        public override void Update(float elapsed)
        {
            base.Update(elapsed);
            if (player.DoAction && carrying == null)
            {
                // This is a squared distance, so only sheep within 50 units qualify, although the
                // search rectangle spans 500 units.
                float bestscore = 2500;
                foreach (Entity e in state.Entities.GetEntitiesInRect(player.Position + new Vector2(-250, -250), player.Position + new Vector2(250, 250), true))
                {
                    if (e is Sheep)
                    {
                        var score = Vector2.DistanceSquared(player.Position, e.Position);
                        if (score < bestscore)
                        {
                            var angle = PhantomUtils.Angle(e.Position - player.Position);
                            angle = PhantomUtils.AngleDifference(angle, player.Orientation);
                            // 0.4π is 72° either side of the facing, a 144° cone.
                            const float angleOfView = (float)Math.PI * 0.4f; /* angle of view in radians */
                            if (Math.Abs(angle) < angleOfView)
                            {
                                bestscore = score;
                                // bestscore shrinks to each accepted sheep's squared distance, so
                                // the closest sheep in the cone wins.
                                carrying = e as Sheep;
                            }
                        }
                    }
                }
                if (carrying != null)
                {
                    // The search runs only while nothing is carried, so this lift sound plays once
                    // per pickup.
                    Phantom.Audio.Sound.Play("lift" + PhantomGame.Randy.Next(5), -1.0f);
                }
            }
            if (player.DoAction && carrying != null)
            {
                // A carried sheep that has a SecretWolf component is set to Revealed on every
                // frame it is held.
                if (carrying.GetComponentByType<SecretWolf>() != null)
                {
                    carrying.GetComponentByType<SecretWolf>().SetState(WolfState.Revealed);
                }
                // The sheep sits 20 units along the player's Direction.
                carrying.Position = player.Position + (player.Direction) * 20;
            }
            else
            {
                // Releasing the action drops the sheep; it also clears carrying when nothing was
                // found.
                carrying = null;
            }
        }

        public override void Render(RenderInfo info)
        {
            base.Render(info);
            if (info.Pass == CydeBex.Game.World.PlayState.ENTITY_LAYER)
            {
                // z_part grows with height: at Z = 10 the dark overlay offset doubles.
                float z_part = (1 + player.Z / 10);
                if (player.IsBeingControlled)
                {
                    // Frame 15 is drawn only while this player is being controlled.
                    Creatures2.RenderFrame(info, 15, player.Position);
                }
                Creatures2.RenderFrame(info, 9, player.Position);
                Color c1 = Color.Lerp(Color.Black, Color.Transparent, 0.5f);
                Creatures2.RenderFrame(info, 3, player.Position + new Vector2(5, 7) * 1.5f * z_part, player.Orientation, 1, c1);
            }
            if (info.Pass == CydeBex.Game.World.PlayState.ABSOLUTE_LAYER)
            {
                // The absolute-layer shadow shifts by 1% of the player's offset from the camera,
                // times 1.5. For example, 200 units right of the camera gives a 3-unit shift.
                Vector2 shadowDiff = (player.Position - info.Camera.Position) * 0.01f;
                Creatures2.RenderFrame(info, 3, player.Position + shadowDiff * 1.5f, player.Orientation, 1);
            }

        }


    }
}
