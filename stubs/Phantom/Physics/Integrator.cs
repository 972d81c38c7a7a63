// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Phantom.Core;

namespace Phantom.Physics
{
    /// <summary>
    /// Moves and collides the entities of one entity layer.
    /// </summary>
    public abstract class Integrator
    {
        internal abstract void AddEntity(Entity entity);
        internal abstract void RemoveEntity(Entity entity);
        internal abstract void ChangeSize(float width, float height);
        internal abstract void Integrate(float elapsed);
        internal abstract List<Entity> GetEntitiesInRect(Vector2 topLeft, Vector2 bottomRight, bool partial);
    }
}
