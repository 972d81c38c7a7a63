/*
 * Keeps an entity's rough circle inside a rectangle by clamping its position on every update.
 * Clamping only happens while both the per-instance flag and the static DoConfine switch are true;
 * CONFINE_TO_BOUNDS and RELEASE_FROM_BOUNDS messages toggle the flag, and BOUNDS_CHANGED replaces
 * the rectangle.
 */
using System;
using Phantom.Core;
using Microsoft.Xna.Framework;

namespace PhantomGrammar.Renderers
{
    public class ConfineToBounds : EntityComponent
    {
        private Rectangle bounds;
        private bool confine = true;
        /// <summary>
        /// Shared by all instances; false disables clamping everywhere, whatever each instance's
        /// own flag says.
        /// </summary>
        public static bool DoConfine = true;

        public ConfineToBounds(Rectangle bounds)
            : base()
        {
            this.bounds = bounds;
        }

        public override void Update(float elapsed)
        {
            base.Update(elapsed);

            if (confine && DoConfine)
            {
                float rad = Entity.Shape.RoughRadius;

                // Example: with Left 0 and radius 10, an X of 4 moves to 10. When the rectangle is
                // narrower than twice the radius, the right check runs second and wins.
                if (Entity.Position.X - rad < bounds.Left)
                {
                    Entity.Position.X = bounds.Left + rad;
                }
                if (Entity.Position.X + rad > bounds.Right)
                {
                    Entity.Position.X = bounds.Right - rad;
                }
                if (Entity.Position.Y - rad < bounds.Top)
                {
                    Entity.Position.Y = bounds.Top + rad;
                }
                if (Entity.Position.Y + rad > bounds.Bottom)
                {
                    Entity.Position.Y = bounds.Bottom - rad;
                }
            }
        }

        public override void HandleMessage(Message message)
        {
            switch (message.Type)
            {
                case MessageType.CONFINE_TO_BOUNDS:
                    confine = true;
                    message.Consume();
                    break;

                case MessageType.RELEASE_FROM_BOUNDS:
                    confine = false;
                    message.Consume();
                    break;

                case MessageType.BOUNDS_CHANGED:
                    bounds = (Rectangle) message.Data;
                    message.Handle();
                    break;
            }
            base.HandleMessage(message);
        }
    }
}
