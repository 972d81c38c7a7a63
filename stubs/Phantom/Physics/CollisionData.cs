// Stand-in for the Phantom engine (not in the repo): written only from its callers.
namespace Phantom.Physics
{
    /// <summary>
    /// Handed to AfterCollisionWith; the project reads none of its details.
    /// </summary>
    public class CollisionData
    {
    }
}
