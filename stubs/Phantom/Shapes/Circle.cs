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

        public override Vector2 DistanceTo(Vector2 point)
        {
            Vector2 delta = point - Entity.Position;
            float distance = delta.Length();
            if (distance <= Radius)
                return Vector2.Zero;
            return delta * ((distance - Radius) / distance);
        }

        public override Vector2 EdgeIntersection(Vector2 point)
        {
            Vector2 delta = point - Entity.Position;
            if (delta.LengthSquared() < 1e-8f)
                return Entity.Position + new Vector2(Radius, 0);
            return Entity.Position + Vector2.Normalize(delta) * Radius;
        }

        public override Vector2 ClosestVertice(Vector2 point)
        {
            return EdgeIntersection(point);
        }
    }
}
