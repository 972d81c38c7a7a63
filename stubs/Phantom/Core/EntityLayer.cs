// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Phantom.Graphics;
using Phantom.Physics;

namespace Phantom.Core
{
    /// <summary>
    /// A render layer of entities that its integrator moves and collides.
    /// </summary>
    public class EntityLayer : RenderLayer
    {
        private Integrator integrator;

        public EntityLayer(Renderer renderer, Integrator integrator)
            : base(renderer)
        {
            this.integrator = integrator;
        }

        protected override void OnComponentAdded(Component component)
        {
            base.OnComponentAdded(component);
            if (component is Entity)
                integrator.AddEntity((Entity)component);
        }

        protected override void OnComponentRemoved(Component component)
        {
            base.OnComponentRemoved(component);
            if (component is Entity)
                integrator.RemoveEntity((Entity)component);
        }

        /// <summary>
        /// Updates the children (static scenery too: trees shake and shed leaves),
        /// then lets the integrator move and collide the entities.
        /// </summary>
        public override void Update(float elapsed)
        {
            base.Update(elapsed);
            integrator.Integrate(elapsed);
        }

        /// <summary>
        /// Message 999: the layer's Properties Width and Height (pixels) have changed.
        /// </summary>
        public override void HandleMessage(Message message)
        {
            if (message.Type == 999)
            {
                integrator.ChangeSize(Properties.GetFloat("Width", 0), Properties.GetFloat("Height", 0));
                message.Handle();
            }
            base.HandleMessage(message);
        }

        /// <summary>
        /// The entities in the box; with partial set, also those whose shape only reaches into it.
        /// </summary>
        public IEnumerable<Entity> GetEntitiesInRect(Vector2 topLeft, Vector2 bottomRight, bool partial)
        {
            return integrator.GetEntitiesInRect(topLeft, bottomRight, partial);
        }
    }
}
