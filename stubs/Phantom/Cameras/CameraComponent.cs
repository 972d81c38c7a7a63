// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using Phantom.Core;

namespace Phantom.Cameras
{
    /// <summary>
    /// A component of a camera.
    /// </summary>
    public class CameraComponent : Component
    {
        private Camera camera;

        /// <summary>
        /// The camera this component was added to.
        /// </summary>
        public Camera Camera
        {
            get { return camera; }
        }

        public override void OnAdd(Component parent)
        {
            camera = parent as Camera;
            base.OnAdd(parent);
        }
    }
}
