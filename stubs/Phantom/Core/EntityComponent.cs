// Stand-in for the Phantom engine (not in the repo): written only from its callers.
namespace Phantom.Core
{
    /// <summary>
    /// A component that belongs to an entity.
    /// </summary>
    public class EntityComponent : Component
    {
        private Entity entity;

        /// <summary>
        /// The entity this component was added to.
        /// </summary>
        public Entity Entity
        {
            get { return entity; }
        }

        public override void OnAdd(Component parent)
        {
            entity = parent as Entity;
            base.OnAdd(parent);
        }
    }
}
