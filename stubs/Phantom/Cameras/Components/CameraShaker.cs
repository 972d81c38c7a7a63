// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using System;
using Microsoft.Xna.Framework;
using Phantom.Core;

namespace Phantom.Cameras.Components
{
    /// <summary>
    /// Shakes the camera on CameraMessages.Shake (Data: Vector2(intensity, duration in seconds)),
    /// dying out over the duration.
    /// </summary>
    public class CameraShaker : CameraComponent
    {
        private const float PixelsPerIntensity = 10;

        private float intensity;
        private float duration;
        private float remaining;
        private Vector2 offset;

        public override void HandleMessage(Message message)
        {
            if (message.Type == CameraMessages.Shake && message.Data is Vector2)
            {
                Vector2 shake = (Vector2)message.Data;
                intensity = shake.X;
                duration = Math.Max(shake.Y, 0.0001f);
                remaining = shake.Y;
                message.Handle();
            }
            base.HandleMessage(message);
        }

        public override void Update(float elapsed)
        {
            Camera.Position -= offset;
            offset = Vector2.Zero;
            if (remaining > 0)
            {
                remaining -= elapsed;
                float amplitude = intensity * PixelsPerIntensity * Math.Max(0, remaining / duration);
                float angle = (float)(Phantom.Core.PhantomGame.Randy.NextDouble() * Math.PI * 2);
                offset = new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle)) * amplitude;
                Camera.Position += offset;
            }
            base.Update(elapsed);
        }
    }
}
