/*
 * Gives a player an inverted pull and a bell that rings on each fresh press of the action key, and
 * draws its sprites. OnAdd negates Pull and OnRemove negates it again, so the two must pair up to
 * restore the original value. Update mirrors DoAction into IsPulling and runs a one-second bell
 * timer. Render uses that timer for a blinking marker and scales sprite offsets with the walk
 * cycle.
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

namespace CydeBex.Game.Entities.PlayerPowers
{
    public class PullPower : Component
    {
        Player player = null;

        public override void OnAdd(Component parent)
        {
            base.OnAdd(parent);
            this.player = parent as Player;
            this.player.Pull *= -1;
            player.PlayerColor = PhantomUtils.ToColor(0xFFC1D5);
        }

        float bell = 0;
        bool actedLastFrame=false;
        public override void Update(float elapsed)
        {
            player.IsPulling = player.DoAction;
            // The clamp makes bell land on exactly zero, which the equality test below relies on.
            bell -= Math.Min(bell, elapsed);
            if (bell == 0 && player.DoAction)
            {
                // Holding the key re-arms the timer every second but plays the sound only on the
                // first frame of a press.
                if (!actedLastFrame)
                {
                    Phantom.Audio.Sound.Play("bell" + PhantomGame.Randy.Next(3), -1.0f);
                }
                bell++;
            }
            actedLastFrame = player.DoAction;
            base.Update(elapsed);
        }

        public override void OnRemove()
        {
            base.OnRemove();
            this.player.Pull *= -1;
        }

        public override void Render(RenderInfo info)
        {
            base.Render(info);
            if (info.Pass == CydeBex.Game.World.PlayState.ENTITY_LAYER)
            {
                float z_part = (1 + player.Z / 10);
                if (player.IsBeingControlled)
                {
                    Creatures2.RenderFrame(info, 17, player.Position);
                }
                Creatures2.RenderFrame(info, 11, player.Position);
                Color c1 = Color.Lerp(Color.Black, Color.Transparent, 0.5f);
                // Ranges from 0 to 1, so the offset below shifts between half and full size as the
                // walk cycle advances.
                float bounce = Math.Abs((float)Math.Cos(player.WalkCycle * 0.5f));
                Creatures2.RenderFrame(info, 5, player.Position + new Vector2(5, 7) * (0.5f + bounce * 0.5f) * z_part, player.Orientation, 1, c1);
            }
            if (info.Pass == CydeBex.Game.World.PlayState.ABSOLUTE_LAYER)
            {
                float bounce = Math.Abs((float)Math.Cos(player.WalkCycle * 0.5f));
                Vector2 shadowDiff = (player.Position - info.Camera.Position) * 0.01f * bounce;
                Creatures2.RenderFrame(info, 5, player.Position + shadowDiff * 0.5f, player.Orientation, 1);
                // As bell counts down from 1, this holds for 0.15 of each 0.25 seconds, which
                // blinks the marker. At bell = 0 the remainder is 0, so nothing is drawn.
                if (bell % 0.25f > 0.1f)
                {
                    Creatures3.RenderFrame(info, 98, player.Position + shadowDiff - player.Direction * 40, 0, 1);
                }
            }
        }
    }
}
