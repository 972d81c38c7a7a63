/*
 * A player power that, on action once a one-second cooldown has passed, launches every sheep,
 * hunter or other player within 80 units inside a cone ahead of the player. Each target is
 * revealed first if it has a SecretWolf, then pushed away and given Launched(20). While this
 * component is attached, the player's Pull is 1.5 times higher and its velocity halves every
 * second. The sweeping timer set by an attack drives the claw frames drawn in Render.
 */
using System;
using System.Linq;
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
    public class KillPredators : EntityComponent
    {
        Player player = null;
        PlayState state = null;
        /// <summary>
        /// This starts at 1, so the first attack waits at least a second after the power is added.
        /// </summary>
        float cooldown = 1;
        /// <summary>
        /// Seconds left of the swipe animation. Each attack sets it to 0.25.
        /// </summary>
        float sweeping = 0;

        public override void OnAdd(Component parent)
        {
            base.OnAdd(parent);
            this.player = parent as Player;
            // OnRemove divides by the same factor, restoring the earlier Pull.
            this.player.Pull *= 1.5f;
            player.PlayerColor = PhantomUtils.ToColor(0xFFF39B);
        }

        public override void OnAncestryChanged()
        {
            this.state = GetAncestor<PlayState>();
            base.OnAncestryChanged();
        }

        public override void Update(float elapsed)
        {
            // pow(0.5, elapsed) halves velocity per second regardless of frame rate. Two 0.5 s
            // frames each multiply by about 0.707, giving 0.5 overall.
            player.Mover.Velocity *= (float)Math.Pow(0.5, elapsed);
            sweeping -= Math.Min(sweeping, elapsed);
            // An attack needs the cooldown below zero. Holding the action therefore attacks about
            // once a second.
            if (cooldown < 0)
            {
                if (player.DoAction)
                {
                    AttackClosestSheep();
                    cooldown = 1;
                }
            }
            else
            {
                // The cooldown counts down only while it is not yet negative, so it stays just
                // below zero until the next attack.
                cooldown -= elapsed;
            }
            base.Update(elapsed);
        }

        public override void OnRemove()
        {
            base.OnRemove();
            player.Pull /= 1.5f;
        }

        private void AttackClosestSheep()
        {
            sweeping = 0.25f;
            // This is a squared distance, so the reach is 80 units.
            float bestscore = 6400;
            foreach (Entity e in state.Entities.GetEntitiesInRect(player.Position + new Vector2(-250, -250), player.Position + new Vector2(250, 250), true))
            {
                if (e is Sheep || e is Hunter || e is Player)
                {
                    // The player itself is a Player and is excluded.
                    if (e == this.player)
                        continue;
                    var score = Vector2.DistanceSquared(player.Position, e.Position);
                    if (score < bestscore)
                    {
                        var angle = PhantomUtils.Angle(e.Position - this.player.Position);
                        angle = PhantomUtils.AngleDifference(angle, player.Orientation);
                        const float angleOfView = (float)Math.PI * 0.4f; /* angle of view in radians */
                        if (Math.Abs(angle) < angleOfView)
                        {
                            if (e.GetComponentByType<SecretWolf>() != null)
                            {
                                e.GetComponentByType<SecretWolf>().SetState(WolfState.Revealed);
                            }
                            // bestscore is never lowered, so every target that qualifies is hit,
                            // not just the closest one.
                            Kill(e);
                        }
                    }
                }
            }
            // The roar plays on every attack, even when nothing was hit.
            Phantom.Audio.Sound.Play("roar" + PhantomGame.Randy.Next(3), -1.0f);
        }

        private void Kill(Entity other)
        {
            // The target is pushed 100 units of velocity away from this entity, along the line
            // between them.
            Vector2 direction = PhantomUtils.SafeNormalize(other.Position - Entity.Position);
            other.Mover.Velocity += direction * 100;
            other.AddComponent(new Launched(20));
        }

        public override void Render(RenderInfo info)
        {
            base.Render(info);
            if (info.Pass == CydeBex.Game.World.PlayState.ENTITY_LAYER)
            {
                float z_part = (1 + player.Z / 10);
                if (player.IsBeingControlled)
                {
                    Creatures2.RenderFrame(info, 14, player.Position);
                }
                Creatures2.RenderFrame(info, 8, player.Position);
                Color c1 = Color.Lerp(Color.Black, Color.Transparent, 0.5f);
                // bounce runs from 0 to 1 with the walk cycle, so the overlay offset scales
                // between 0.75 and 1 of (5, 7).
                float bounce = Math.Abs((float)Math.Cos(player.WalkCycle * 0.25f));
                Creatures2.RenderFrame(info, 2, player.Position + new Vector2(5, 7) * (0.75f + bounce * 0.25f) * z_part, player.Orientation, 1, c1);
            }
            if (info.Pass == CydeBex.Game.World.PlayState.ABSOLUTE_LAYER)
            {
                float bounce = Math.Abs((float)Math.Cos(player.WalkCycle * 0.25f));
                Vector2 shadowDiff = (player.Position - info.Camera.Position) * 0.01f * (0.75f + bounce * 0.25f);
                Creatures2.RenderFrame(info, 2, player.Position + shadowDiff, player.Orientation, 1);

                // sweeping never exceeds 0.25, so the claws show while it lies strictly between
                // 0.1 and 0.25, roughly the first 0.15 s after an attack. At exactly 0.25 the
                // remainder is 0.
                if (sweeping%0.25f > 0.1f)
                {
                    // The two claw frames sit 50 units out, along the facing rotated by -0.4 and
                    // +0.4 radians.
                    Creatures3.RenderFrame(info, 86, player.Position + shadowDiff + PhantomUtils.RotateBy(player.Direction,-0.4f) * 50, player.Orientation + (float)Math.PI * 0.4f, 1);
                    Creatures3.RenderFrame(info, 87, player.Position + shadowDiff + PhantomUtils.RotateBy(player.Direction,0.4f) * 50, player.Orientation + (float)Math.PI * 0.6f, 1);
                }
            }
        }


    }
}
