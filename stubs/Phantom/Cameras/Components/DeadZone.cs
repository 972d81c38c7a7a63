// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using System;

namespace Phantom.Cameras.Components
{
    /// <summary>
    /// Keeps the camera's Target inside a box of the given size around the camera's Position,
    /// by moving Position once Target leaves the box.
    /// </summary>
    public class DeadZone : CameraComponent
    {
        private float halfWidth;
        private float halfHeight;

        public DeadZone(float width, float height)
        {
            halfWidth = width * 0.5f;
            halfHeight = height * 0.5f;
        }

        public override void Update(float elapsed)
        {
            float dx = Camera.Target.X - Camera.Position.X;
            float dy = Camera.Target.Y - Camera.Position.Y;
            if (Math.Abs(dx) > halfWidth)
                Camera.Position.X += dx - Math.Sign(dx) * halfWidth;
            if (Math.Abs(dy) > halfHeight)
                Camera.Position.Y += dy - Math.Sign(dy) * halfHeight;
            base.Update(elapsed);
        }
    }
}
