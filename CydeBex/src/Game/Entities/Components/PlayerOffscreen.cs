/*
 * Keeps a player who has left the camera's view from staying lost. Render works out the visible
 * rectangle from the camera position, zoom and viewport, widened by the player's shape radius.
 * When the player is outside it, Render draws an arrow pinned to the screen edge that points at
 * the player, and stores the world point under that arrow. Update reads the off-screen flag and
 * that point as Render left them: it pulls the player toward the point and, after a 3-second
 * countdown, places them there. Because of this, the pull always acts on the view from the
 * previous frame.
 */
using CydeBex.Graphics;
using CydeBex.Graphics.Sprites;
using Microsoft.Xna.Framework;
using Phantom;
using Phantom.Cameras;
using Phantom.Core;
using Phantom.Graphics;
using Phantom.Misc;
using Phantom.Shapes;

namespace CydeBex.Game.Entities.Components
{
    public class PlayerOffscreen : Component
    {
        /// <summary>
        /// Distance in screen pixels kept between the arrow and the screen border.
        /// </summary>
        public const float padding = 35;
        public static readonly Vector2 Up = new Vector2(0,-1);
        public static readonly Vector2 Down = new Vector2(0, 1);
        public static readonly Vector2 Left = new Vector2(-1, 0);
        public static readonly Vector2 Right = new Vector2(1, 0);
        private Player player;
        private float size;
        private Camera camera;
        private bool outofscreen;
        private float timer;
        private ArrowDirection direction;
        private Vector2 lastOutOfScreenPosition;

        public PlayerOffscreen(Player player)
        {
            this.player = player;
            // The player's Shape radius widens the visible box, so the arrow appears only once the
            // whole shape is off screen. The player must already carry a Shape when this is
            // constructed.
            this.size = this.player.GetComponentByType<Shape>().RoughRadius;
        }
        public override void OnAdd(Component parent)
        {
            base.OnAdd(parent);
            // Render uses this camera, so OnAdd must run before the first Render.
            this.camera = this.player.GetAncestor<GameState>().Camera;
        }
        public override void Update(float elapsed)
        {
            // On the first off-screen update the timer is 0 and is set to 3; the updates after
            // that count it down.
            if(outofscreen && timer <= 0)
            {
                timer = 3;
            }
            else if (outofscreen && timer > 0)
            {
                timer -= elapsed;
                // Each update in which JustMoved is false adds 10 to the velocity toward the
                // stored point. When JustMoved is true, the countdown restarts at 3.
                if(this.player.JustMoved == false)
                {
                    this.player.Mover.Velocity += PhantomUtils.SafeNormalize(lastOutOfScreenPosition - this.player.Position) * 10;
                }
                else
                {
                    timer = 3;
                }

                if (timer <= 0)
                {
                    // When the countdown ends, the player is placed at the last arrow point, which
                    // lies inside the padded screen area.
                    this.player.Position = lastOutOfScreenPosition;
                }
            }
            else
            {
                // Being on screen cancels any countdown in progress.
                timer = 0;
            }
            base.Update(elapsed);
        }


        public override void Render(RenderInfo info)
        {
            if (info != null)
            {
                var pos = this.player.Position;
                var cam = this.camera;
                // Half the view size in world units: a 1280×720 viewport at zoom 2 gives
                // (320,180).
                var camsize = new Vector2(info.Width, info.Height) * 0.5f * (1 / cam.Zoom);
                // Top-left corner of the unwidened view, used as the origin for converting world
                // to screen coordinates.
                var mincampos = cam.Position - camsize;
                camsize += (Vector2.One)*this.size;
                Vector2 campos = cam.Position - camsize;
                Vector2 campos2 = cam.Position + camsize;

                direction = ArrowDirection.None;
                outofscreen = true;

                // Left is tested before Up, so a player past both the left and top edges gets
                // Left. The direction only picks which axis is pinned to the edge.
                if (pos.X < campos.X)
                {
                    direction = ArrowDirection.Left;
                }
                else if (pos.Y < campos.Y)
                {
                    direction = ArrowDirection.Up;
                }
                else if (pos.X > campos2.X)
                {
                    direction = ArrowDirection.Right;
                }
                else if (pos.Y > campos2.Y)
                {
                    direction = ArrowDirection.Down;
                }
                else
                {
                    outofscreen = false;
                    base.Render(info);
                    return;
                }

                var arrowPos = (pos - mincampos) * cam.Zoom;

                switch (direction)
                {
                    case ArrowDirection.Up:
                        arrowPos.Y = PlayerOffscreen.padding;
                        break;
                    case ArrowDirection.Left:
                        arrowPos.X = PlayerOffscreen.padding;
                        break;
                    case ArrowDirection.Right:
                        arrowPos.X = PhantomGame.Game.Width - PlayerOffscreen.padding;
                        break;
                    case ArrowDirection.Down:
                        arrowPos.Y = PhantomGame.Game.Height - PlayerOffscreen.padding;
                        break;
                }
                // The other axis is clamped too, so the arrow stays on screen near corners. A
                // player far up and to the left gets X pinned to 35, and a negative Y clamped to
                // 35.
                arrowPos.X = MathHelper.Clamp(arrowPos.X, PlayerOffscreen.padding, PhantomGame.Game.Width - PlayerOffscreen.padding);
                arrowPos.Y = MathHelper.Clamp(arrowPos.Y, PlayerOffscreen.padding, PhantomGame.Game.Height - PlayerOffscreen.padding);

                // Angle from the arrow's screen point toward the player's screen point; it is
                // turned a quarter turn before drawing.
                float theta = PhantomUtils.Angle((pos - mincampos) * cam.Zoom - arrowPos);

                // Turns the arrow's screen position back into world units; this is the point
                // Update pulls the player to.
                lastOutOfScreenPosition = arrowPos / cam.Zoom + mincampos;
                // Frame 0 is drawn in white, then frame 1 over it in the player's colour.
                Arrows.RenderFrame(info, 0, arrowPos, theta + MathHelper.TwoPi * 0.25f, 0.25f,Color.White);
                Arrows.RenderFrame(info, 1, arrowPos, theta + MathHelper.TwoPi * 0.25f, 0.25f,player.PlayerColor);
            }
            base.Render(info);
        }
        private enum ArrowDirection : int
        {
            None = 0,
            Up = 1,
            Down = 2,
            Left = 3,
            Right = 4,
        }
    }
}
