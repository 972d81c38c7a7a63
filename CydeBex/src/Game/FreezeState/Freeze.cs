/*
 * A transparent overlay state, pushed over a PlayState, that slows play toward a near-stop and
 * shows FreezeInfo. Once Restart is called, it ramps back to full speed and pops itself. Propagate
 * is false, and Update drives the play state directly with scaled time.
 */
using System;
using System.Linq;
using Phantom.Core;
using Phantom.Graphics;
using CydeBex.Game.World;
using Phantom.Audio;

namespace CydeBex.Game.FreezeState
{
    public class Freeze : GameState
    {
        /// <summary>
        /// This is the time multiplier. It falls from 1 toward 0, then climbs back to 1 after
        /// Restart.
        /// </summary>
        private float speed = 1;

        public Freeze(PlayState playState)
        {
            this.playState = playState;

            this.Transparent = true;
            this.Propagate = false;

            RenderLayer renderLayer = new RenderLayer(new Renderer(1, Renderer.ViewportPolicy.Maintain, Renderer.RenderOptions.Canvas));

            renderLayer.AddComponent(new FreezeInfo());

            this.AddComponent(renderLayer);

            Sound.Play("slowdown", 0.1f, 0);
        }

        PlayState playState;
        bool starting;
        bool spedupsoundmade;

        public override void Update(float elapsed)
        {
            base.Update(elapsed);

            if (!starting)
            {
                // Math.Min keeps speed from going below 0.
                speed -= Math.Min(elapsed, speed);
            }
            else
            {
                if (!spedupsoundmade)
                {
                    spedupsoundmade = true;
                    Sound.Play("speedup", 0.1f, 0);
                }

                // Clamping to 1 - speed lands exactly on 1, so the equality test can succeed. For
                // example, speed 0.95 with elapsed 0.1 adds only 0.05.
                speed += Math.Min(elapsed, 1 - speed);
                if (speed == 1)
                {
                    PhantomGame.Game.PopState();
                }
            }

            // The play state never runs slower than a fifth of real time. At speed 0 with elapsed
            // 0.016, it gets 0.0032.
            playState.Update(Math.Max(elapsed / 5, speed * elapsed));
        }

        /// <summary>
        /// FreezeInfo calls this to begin the speed-up.
        /// </summary>
        internal void Restart()
        {
            starting = true;
        }
    }
}
