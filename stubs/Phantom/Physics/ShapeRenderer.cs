// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using Phantom.Core;

namespace Phantom.Physics
{
    /// <summary>
    /// Only looked up by type (Boid.cs); nothing in the project adds one.
    /// </summary>
    public class ShapeRenderer : Component
    {
    }
}
