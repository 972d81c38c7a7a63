/*
 * Steers a Player toward an optional DesiredPosition, which Render recomputes each time it runs. A
 * ray is drawn from the last known sheep center through the player, and its crossing with a
 * rectangle inset 140 units inside the camera view becomes the target. Update then accelerates the
 * player toward that point and clears the target on arrival. For character index 5, a console
 * command can set the target instead.
 */
using System;
using System.Linq;
using CydeBex.Game.Entities;
using CydeBex.Game.World;
using Phantom.Core;
using Phantom.Cameras;
using Phantom.Graphics;
using Phantom.Misc;
using Microsoft.Xna.Framework;
using Phantom;

namespace CydeBex.Game.Entities.Components
{
    public class SimpleAutoPilot : EntityComponent
    {
        protected Player player;
        protected PlayState state;
        Rectangle Line;

        public Vector2? DesiredPosition { get; protected set; }

        public override void OnAdd(Component parent)
        {
            base.OnAdd(parent);

            this.DesiredPosition = null;
            this.player = this.Entity as Player;
            this.state = Entity.GetAncestor<PlayState>();

            if (player.CharacterIndex == 5)
            {
                // The command sets this player's target to player 0's current position, but the
                // next Render that finds a crossing overwrites it.
                PhantomGame.Game.Console.Register("summon", "", (string[] args) =>
                {
                    this.DesiredPosition = state.Entities.Players[0].Position;
                });
            }
        }

        public override void Update(float elapsed)
        {
            SteerDesiredPosition(elapsed);

            base.Update(elapsed);
        }

        void SteerDesiredPosition(float elapsed)
        {
            if (DesiredPosition != null)
            {
                Vector2 correction = DesiredPosition.Value - player.Position;

                // Being within 40 units counts as arrival, so the target is cleared and no more
                // force is applied.
                if (correction.LengthSquared() < 40 * 40)
                {
                    this.DesiredPosition = null;
                }
                else
                {
                    Vector2 acceleration = PhantomUtils.SafeNormalize(correction);
                    // Acceleration grows with distance but never drops below 200. At 500 units
                    // away it adds 500 × elapsed; at 100 units away it still adds 200 × elapsed.
                    player.Mover.Velocity += acceleration * elapsed * Math.Max(correction.Length(), 200);

                    if (correction.LengthSquared() > 0.2f * 0.2f)
                    {
                        // A velocity component below -20 along the steering direction means the
                        // player is moving away from the target, which selects the lower damping.
                        if (Vector2.Dot(acceleration, player.Mover.Velocity) < -20f)
                        {
                            player.Mover.Damping = 0.01f;
                        }
                        else
                        {
                            player.Mover.Damping = 0.2f;
                        }
                    }
                    else
                    {
                        player.Mover.Damping = 0.001f;
                    }
                }
            }
        }

        public override void Render(RenderInfo info)
        {
            Camera camera = info.Camera;
            float margin = 140;
            Vector2 topLeft = new Vector2(camera.Left + margin, camera.Top + margin);
            Vector2 topRight = new Vector2(camera.Right - margin, camera.Top + margin);
            Vector2 bottomLeft = new Vector2(camera.Left + margin, camera.Bottom - margin);
            Vector2 bottomRight = new Vector2(camera.Right - margin, camera.Bottom - margin);

            // Repeating topLeft closes the loop, so the four consecutive pairs are the four edges.
            Vector2[] rectangle = new Vector2[]
            {
                topLeft, topRight, bottomRight, bottomLeft, topLeft
            };

            info.Canvas.StrokeColor = Color.HotPink;
            info.Canvas.FillColor = player.PlayerColor;
            info.Canvas.LineWidth = 3;

            
            Vector2 intercept = Vector2.Zero;
            Vector2 sheepPosition = CameraSheepFollowComponent.LastKnownSheepCenter;
            // Pushes the sheep-to-player direction out by twice the render width, giving a long
            // segment from the sheep for the edge test.
            Vector2 target = sheepPosition + PhantomUtils.SafeNormalize(player.Position - sheepPosition) * info.Width * 2;
            for (int i = 1; i < rectangle.Length; i++)
            {
                Vector2 from = rectangle[i - 1]; Vector2 to = rectangle[i];

                // The first edge reported as crossed wins; if no edge is crossed, DesiredPosition
                // keeps its previous value.
                if (PhantomUtils.GetIntersection(sheepPosition, target, from, to, ref intercept))
                {
                    DesiredPosition = intercept;
                    break;
                }
            }

            base.Render(info);
        }
    }
}
