// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using System;
using Microsoft.Xna.Framework;

namespace Phantom.Cameras.Components
{
    /// <summary>
    /// Eases the camera's Position towards its Target.
    /// </summary>
    public class LinearLerp : CameraComponent
    {
        private const float Speed = 4;

        public override void Update(float elapsed)
        {
            Camera.Position = Vector2.Lerp(Camera.Position, Camera.Target, Math.Min(1, elapsed * Speed));
            base.Update(elapsed);
        }
    }
}
