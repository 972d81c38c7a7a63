// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using Phantom.Core;

namespace Phantom.Cameras.Components
{
    /// <summary>
    /// Sets the camera's Target to the entity's position.
    /// </summary>
    public class FollowEntity : CameraComponent
    {
        private Entity target;

        public FollowEntity(Entity target)
        {
            this.target = target;
        }

        public override void Update(float elapsed)
        {
            Camera.Target = target.Position;
            base.Update(elapsed);
        }
    }
}
