// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using Phantom.Cameras;

namespace Phantom.Core
{
    /// <summary>
    /// A state on PhantomGame's stack.
    /// </summary>
    public class GameState : Component
    {
        /// <summary>
        /// When true, the states below are rendered too.
        /// </summary>
        public bool Transparent;

        /// <summary>
        /// When true, the states below are updated too.
        /// </summary>
        public bool Propagate;

        /// <summary>
        /// The Camera among this state's children, or null.
        /// </summary>
        public Camera Camera
        {
            get { return GetComponentByType<Camera>(); }
        }
    }
}
