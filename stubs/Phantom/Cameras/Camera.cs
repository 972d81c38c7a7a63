// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using Microsoft.Xna.Framework;
using Phantom.Core;

namespace Phantom.Cameras
{
    /// <summary>
    /// The view of a game state: Position is the world point at the centre of the screen. Its camera
    /// components move Position towards Target.
    /// </summary>
    public class Camera : Component
    {
        public Vector2 Position;
        public Vector2 Target;
        public float Zoom = 1;

        public float Left
        {
            get { return Position.X - HalfSize.X; }
        }

        public float Right
        {
            get { return Position.X + HalfSize.X; }
        }

        public float Top
        {
            get { return Position.Y - HalfSize.Y; }
        }

        public float Bottom
        {
            get { return Position.Y + HalfSize.Y; }
        }

        /// <summary>
        /// Half the screen, in world units.
        /// </summary>
        private Vector2 HalfSize
        {
            get { return Phantom.Core.PhantomGame.Game.Size * (0.5f / Zoom); }
        }

        /// <summary>
        /// Messages.SetPosition (Data: Vector2) makes the camera jump there; every message also goes to the camera components.
        /// </summary>
        public override void HandleMessage(Message message)
        {
            if (message.Type == Messages.SetPosition && message.Data is Vector2)
            {
                Position = Target = (Vector2)message.Data;
                message.Handle();
            }
            base.HandleMessage(message);
        }
    }
}
