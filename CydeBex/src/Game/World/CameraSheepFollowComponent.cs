/*
 * Steers a camera toward the average position of the sheep it can currently see, leading that
 * point by 100 units along their average heading. Each update averages the sheep inside a padded
 * view box (every sheep on the first update), falls back to one random sheep when none are inside,
 * and stores the center in a shared static field. On the first update it also snaps the camera
 * straight to its target before the base component runs.
 */
using System;
using System.Linq;
using Phantom;
using Phantom.Cameras;
using Microsoft.Xna.Framework;
using CydeBex.Game.Entities;
using Phantom.Core;
using Phantom.Misc;

namespace CydeBex.Game.World
{
    /// <summary>
    /// Camera component that follows the center of the sheep, while ignoring any that the camera can't see.
    /// </summary>
    public class CameraSheepFollowComponent :  CameraComponent
    {
        /// <summary>
        /// Static, so it is shared by all instances; it stays zero until an update finds at least
        /// one sheep.
        /// </summary>
        public static Vector2 LastKnownSheepCenter = Vector2.Zero;
        BoidEntityLayer entities;
        private bool firstrun;

        public CameraSheepFollowComponent(BoidEntityLayer entities)
        {
            this.entities = entities;
            firstrun = true;
        }

        public bool IsPointOnScreen(Vector2 p, float padding = 0)
        {
            // Half the viewport size in world units; for example, 800x600 at zoom 2 gives (200,
            // 150).
            var hBounds = new Vector2(PhantomGame.Game.Width, PhantomGame.Game.Height) * 0.5f * (1f / Camera.Zoom);
            // Padding shrinks the box on every side, so a sheep within 32 units of an edge counts
            // as off screen.
            var min = Camera.Position - hBounds + Vector2.One * padding;
            var max = Camera.Position + hBounds - Vector2.One * padding;
            if (p.X < min.X)
                return false;
            if (p.Y < min.Y)
                return false;
            if (p.X > max.X)
                return false;
            if (p.Y > max.Y)
                return false;
            return true;
        }

        public override void Update(float elapsed)
        {
            Vector2 center = Vector2.Zero;
            Vector2 avgVelocity = Vector2.Zero;

            int sheepcount = entities.Sheep.Count;
            if (sheepcount > 0)
            {
                int on = 0;

                for (int i = sheepcount - 1; i >= 0; i--)
                {
                    var s = entities.Sheep[i];
                    // On the first update, every sheep counts regardless of where the camera is.
                    if (firstrun || IsPointOnScreen(s.Position, 32))
                    {
                        center += s.Position;
                        avgVelocity += s.Mover.Velocity;
                        on++;
                    }
                }

                if (on == 0)
                {
                    // A new random sheep is chosen on each update while none are visible, so the
                    // target can jump between sheep.
                    var s = entities.Sheep[PhantomGame.Randy.Next(entities.Sheep.Count)];

                    center = s.Position;
                    avgVelocity = s.Mover.Velocity;
                }
                else
                {
                    center /= (float)on;
                    avgVelocity /= (float)on;
                }

                LastKnownSheepCenter = center;

                Camera.Target = center + PhantomUtils.SafeNormalize(avgVelocity) * 100;

                if (firstrun)
                {
                    firstrun = false;
                    // Snapping here starts the camera on the flock instead of moving there from
                    // its old position.
                    Camera.Position = Camera.Target;
                }
            }
            // Runs even with no sheep, leaving the previous target in place.
            base.Update(elapsed);
        }
    }
}
