/*
 * Shows a HUD arrow at the screen edge pointing toward a target entity whenever that entity is
 * outside the camera's view. AddSelfToHud must run before rendering: it resolves the PlayState
 * used for the camera and adds the arrow to that state's Hud. Update ties the arrow's lifetime to
 * the target's. Each Render works out the visible world rectangle from the camera position, zoom
 * and view size. It picks one edge, pins the arrow to it, and rotates the arrow toward the
 * target's projected screen position.
 */
using Phantom.Core;
using Phantom.Graphics;
using CydeBex.Graphics.Sprites;
using Phantom.Utils;
using Phantom.Cameras;
using Microsoft.Xna.Framework;
using Phantom.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Phantom.Misc;
using CydeBex.Game.World;
using CydeBex.Game.Entities.Boids;

namespace CydeBex.Game.Entities.Components
{
    public class OutOfViewArrow : Component
    {
        /// <summary>
        /// Screen pixels kept between the arrow and any screen edge.
        /// </summary>
        private const float padding = 48;
        Entity target;
        ArrowDirection direction;
        bool outofscreen;
        Color color;
        PlayState state;

        public OutOfViewArrow(Entity target, Color color)
        {
            this.target = target;
            this.color = color;
        }

        /// <summary>
        /// Sets state, which Render dereferences, so this must be called before the first Render.
        /// </summary>
        public void AddSelfToHud()
        {
            state = target.GetAncestor<PlayState>();
            state.Hud.AddComponent(this);
        }

        public override void OnAdd(Component parent)
        {
            base.OnAdd(parent);
        }

        public override void Update(float elapsed)
        {
            base.Update(elapsed);
            // Mirrors the target, so the arrow is removed in the same frame the target is
            // destroyed.
            this.Destroyed = target.Destroyed;
        }

        enum ArrowDirection
        {
            None,
            Up, Down,
            Left, Right,
        }

        public override void Render(RenderInfo info)
        {
            if (info != null)
            {
                Vector2 pos = target.Position;

                Camera cam = state.Camera;
                // Half the view size in world units; zooming in shrinks the visible area.
                Vector2 extents = new Vector2(info.Width, info.Height) * 0.5f * (1f / cam.Zoom);
                Vector2 csp = cam.Position - extents; // Camera Screen Pos

                Vector2 min = cam.Position - extents;
                Vector2 max = cam.Position + extents;

                this.direction = ArrowDirection.None;
                outofscreen = true;
                // The tests run in the order left, up, right, down and the first match wins, so a
                // target beyond the top-left corner gets a Left arrow.
                if (pos.X < min.X)
                {
                    this.direction = ArrowDirection.Left;
                }
                else if (pos.Y < min.Y)
                {
                    this.direction = ArrowDirection.Up;
                }
                else if (pos.X > max.X)
                {
                    this.direction = ArrowDirection.Right;
                }
                else if (pos.Y > max.Y)
                {
                    this.direction = ArrowDirection.Down;
                }
                else
                {
                    outofscreen = false; 
                    base.Render(info);
                    return;
                }

                // World position converted to screen pixels. With zoom 1, a 1280x720 view and the
                // camera at the origin, a target at (-1000, 100) maps to (-360, 460).
                Vector2 p = (pos - csp) * cam.Zoom; // Local position
                switch (this.direction)
                {
                    case ArrowDirection.Up:
                        // Only the axis of the chosen edge is pinned here; the clamps below keep
                        // the other axis on screen. In the example above, X becomes 48 and Y stays
                        // 460.
                        p.Y = padding;
                        break;
                    case ArrowDirection.Left:
                        p.X = padding;
                        break;
                    case ArrowDirection.Right:
                        p.X = PhantomGame.Game.Width - padding;
                        break;
                    case ArrowDirection.Down:
                        p.Y = PhantomGame.Game.Height - padding;
                        break;
                }

                p.X = MathHelper.Clamp(p.X, padding, PhantomGame.Game.Width - padding);
                p.Y = MathHelper.Clamp(p.Y, padding, PhantomGame.Game.Height - padding);

                // The direction runs from the pinned arrow toward the target's unclamped screen
                // position, so the arrow keeps pointing along the true line to the target.
                float angle = PhantomUtils.Angle((pos - csp) * cam.Zoom - p);
                Arrows.RenderFrame(info, 2, p, angle + MathHelper.PiOver2, 0.5f);
                Arrows.RenderFrame(info, 3, p, angle + MathHelper.PiOver2, 0.5f);
            }
            base.Render(info);
        }

    }
}
