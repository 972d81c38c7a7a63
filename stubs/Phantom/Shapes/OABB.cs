// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using Microsoft.Xna.Framework;

namespace Phantom.Shapes
{
    /// <summary>
    /// Oriented box around the entity's position; it turns with the entity's Orientation.
    /// </summary>
    public class OABB : Shape
    {
        private readonly float roughRadius;

        public OABB(Vector2 halfSize)
        {
            Outline = new Vector2[]
            {
                new Vector2(-halfSize.X, -halfSize.Y),
                new Vector2(halfSize.X, -halfSize.Y),
                new Vector2(halfSize.X, halfSize.Y),
                new Vector2(-halfSize.X, halfSize.Y)
            };
            roughRadius = halfSize.Length();
        }

        public override float RoughRadius
        {
            get { return roughRadius; }
        }
    }
}
