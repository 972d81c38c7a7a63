// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using Microsoft.Xna.Framework;

namespace Phantom.Shapes
{
    public class Circle : Shape
    {
        internal readonly float Radius;

        public Circle(float radius)
        {
            Radius = radius;
        }

        public override float RoughRadius
        {
            get { return Radius; }
        }

        internal override Vector2 PlacedDistanceTo(Vector2 point)
        {
            Vector2 delta = point - Center;
            float distance = delta.Length();
            if (distance <= Radius)
                return Vector2.Zero;
            return delta * ((distance - Radius) / distance);
        }

        internal override Vector2 PlacedEdgeIntersection(Vector2 point)
        {
            Vector2 delta = point - Center;
            if (delta.LengthSquared() < 1e-8f)
                return Center + new Vector2(Radius, 0);
            return Center + Vector2.Normalize(delta) * Radius;
        }

        internal override Vector2 PlacedClosestVertice(Vector2 point)
        {
            return PlacedEdgeIntersection(point);
        }
    }
}
