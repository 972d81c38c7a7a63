// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using Phantom.Core;

namespace Phantom.Cameras
{
    /// <summary>
    /// A component of a camera.
    /// </summary>
    public class CameraComponent : Component
    {
        /// <summary>
        /// The camera this component was added to.
        /// </summary>
        public Camera Camera { get; private set; }

        public override void OnAdd(Component parent)
        {
            Camera = parent as Camera;
            base.OnAdd(parent);
        }
    }
}
