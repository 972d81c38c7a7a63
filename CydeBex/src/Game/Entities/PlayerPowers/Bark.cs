/*
 * Gives a player a barking power. The action input plays a bark sound at most once per quarter
 * second and raises the player's Pull to 3 for three seconds, and Render draws the dog sprites
 * with a walking shadow and a bark mark. It must be added to a Player, because OnAdd casts its
 * parent and every method reads it.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Phantom;
using Phantom.Graphics;
using Phantom.Misc;
using Phantom.Cameras;
using Phantom.Physics;
using Phantom.Audio;

using CydeBex.Game.Entities;
using CydeBex.Game.Entities.Components;
using CydeBex.Game.World;
using CydeBex.Graphics.Sprites;

using Phantom.Core;

namespace CydeBex.Game.Entities.PlayerPowers
{
    class Bark : EntityComponent
    {
        Player player;
        /// <summary>
        /// Bark cooldown in seconds; the Math.Min below clamps it to exactly 0 so the == 0 test can
        /// pass.
        /// </summary>
        float barking = 0f;

        public override void OnAdd(Component parent)
        {
            base.OnAdd(parent);

            player = parent as Player;

            player.PlayerColor = PhantomUtils.ToColor(0xE4F08B);
        }

        /// <summary>
        /// While positive, Pull is 3, and once negative it is 1; the starting 0.5 gives Pull 3 for
        /// the first half second.
        /// </summary>
        float effectTime = 0.5f;

        public override void Update(float elapsed)
        {
            barking -= Math.Min( barking , elapsed );



            if (barking == 0 && player.DoAction)
            {
                barking += 0.25f;
                Sound.Play("waf" + PhantomGame.Randy.Next(4), -1, 0);
            }

            if (effectTime < 0)
            {
                player.Pull = 1;
            }
            else
            {
                effectTime -= elapsed;
                player.Pull = 3;
            }

            // Only an expired effect can be restarted, so holding the action doesn't extend it.
            if (player.DoAction && effectTime < 0)
            {
                effectTime = 3f;
            }

            base.Update(elapsed);
        }

        public override void Render(RenderInfo info)
        {
            base.Render(info);

            if ( info.Pass == PlayState.ENTITY_LAYER )
            {
                // Raises the shadow offset with the player's height: Z = 10 doubles it.
                float z = (1 + player.Z / 10);
                if (player.IsBeingControlled)
                {
                    Creatures2.RenderFrame(info, 13, player.Position);
                }
                Creatures2.RenderFrame(info, 7, player.Position);

                Color color = Color.Lerp(Color.Black, Color.Transparent, 0.5f);

                // covered lies in 0–1 and scales the shadow between 75% and 100% of its (5, 7)
                // offset.
                float covered = (float)(Math.Abs(Math.Cos(player.WalkCycle * 0.5f)));

                Creatures2.RenderFrame(info, 1, player.Position + (new Vector2(5, 7) * (0.75f + 0.25f * covered)) * z, player.Orientation, 1f, color);

            }

            if ( info.Pass == PlayState.ABSOLUTE_LAYER)
            {
                float covered = (float)(Math.Abs(Math.Cos(player.WalkCycle * 0.5f)));
                // Camera-relative parallax lifts the top sprite away from the view centre as the
                // player walks.
                Vector2 shadowDistance = (player.Position - info.Camera.Position) * 0.01f * covered;

                Creatures2.RenderFrame(info, 1, player.Position + shadowDistance, player.Orientation, 1f);
                // The mark shows while the remainder is above 0.1, i.e. for the first 0.15 s of
                // each 0.25 s bark, 40 units ahead of the player.
                if (barking % 0.25f > 0.1f)
                {
                    Creatures3.RenderFrame(info, 79, player.Position + shadowDistance + player.Direction * 40, player.Orientation + (float)Math.PI / 2, 1f);
                }
            }
        }
    }
}
