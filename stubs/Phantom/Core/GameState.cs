// Stand-in for the Phantom engine (not in the repo): written only from the calls made by the project.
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
        public Camera Camera { get; private set; }

        protected override void OnComponentAdded(Component component)
        {
            base.OnComponentAdded(component);
            if (component is Camera)
                Camera = (Camera)component;
        }

        protected override void OnComponentRemoved(Component component)
        {
            base.OnComponentRemoved(component);
            if (component == Camera)
                Camera = GetComponentByType<Camera>();
        }
    }
}
