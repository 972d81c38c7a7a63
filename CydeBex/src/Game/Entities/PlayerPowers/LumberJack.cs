/*
 * Lets a player chop a tree they touched while holding the action key, and draws that player's
 * sprites. A collision with a Tree while DoAction is set stores it as the target. Update then
 * shakes the target every 0.5 seconds until the tree is destroyed, starting on the first frame
 * because timeOut begins at zero. Render draws layered frames that depend on the player's height
 * and the camera.
 */
using System;
using System.Linq;
using Phantom.Core;
using Phantom.Misc;
using Phantom.Physics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Phantom.Graphics;
using CydeBex.Graphics.Sprites;
using CydeBex.Game.Entities.Components;
using CydeBex.Game.Entities.Statics;

namespace CydeBex.Game.Entities.PlayerPowers
{
    public class LumberJack : EntityComponent
    {
        float timeOut = 0;

        Player player = null;
        Tree target = null;

        public override void OnAdd(Component parent)
        {
            base.OnAdd(parent);
            this.player = parent as Player;
        }

        public override void AfterCollisionWith(Entity other, CollisionData collision)
        {
            base.AfterCollisionWith(other, collision);
            if (other is Tree && player.DoAction)
            {
                // The target is only replaced by another tree or cleared once destroyed, so
                // chopping continues after the action key is released.
                target = other as Tree;
            }
        }

        private void Chop()
        {
            // The shake points from the chopper toward the tree.
            Vector2 dir = target.Position - Entity.Position;
            dir.Normalize();
            target.Shake(dir);
            timeOut=0.5f;
        }

        public override void Update(float elapsed)
        {
            base.Update(elapsed);
            if (target != null && target.Destroyed)
            {
                target = null;
            }
            if (target != null)
            {
                // Clamping with Math.Min brings the timer to exactly zero instead of going
                // negative.
                timeOut -= Math.Min(timeOut, elapsed);
                if (timeOut <= 0)
                {
                    Chop();
                }
            }
        }

        public override void Render(RenderInfo info)
        {
            base.Render(info);
            if (info.Pass == CydeBex.Game.World.PlayState.ENTITY_LAYER)
            {
                // Height widens the offset of the half-transparent copy: Z = 10 doubles (5,7) to
                // (10,14).
                float z_part = (1 + player.Z / 10);
                if (player.IsBeingControlled)
                {
                    Creatures2.RenderFrame(info, 15, player.Position);
                }
                Creatures2.RenderFrame(info, 9, player.Position, 0, 1, Color.Red);
                Color c1 = Color.Lerp(Color.Black, Color.Transparent, 0.5f);
                Creatures2.RenderFrame(info, 3, player.Position + new Vector2(5, 7) * z_part, player.Orientation, 1, c1);
            }
            if (info.Pass == CydeBex.Game.World.PlayState.ABSOLUTE_LAYER)
            {
                // Offset grows with distance from the camera, 1.5% of it here.
                Vector2 shadowDiff = (player.Position - info.Camera.Position) * 0.01f;
                Creatures2.RenderFrame(info, 3, player.Position + shadowDiff * 1.5f, player.Orientation, 1, Color.Red);
            }
        }


    }
}
