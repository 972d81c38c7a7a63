// Stand-in for the Phantom engine (not in the repo): written only from its callers.
namespace Phantom.Core
{
    /// <summary>
    /// A component that belongs to an entity.
    /// </summary>
    public class EntityComponent : Component
    {
        /// <summary>
        /// The entity this component was added to.
        /// </summary>
        public Entity Entity { get; private set; }

        public override void OnAdd(Component parent)
        {
            Entity = parent as Entity;
            base.OnAdd(parent);
        }
    }
}
