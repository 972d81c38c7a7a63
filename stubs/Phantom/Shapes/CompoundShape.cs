// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Phantom.Shapes
{
    /// <summary>
    /// Several shapes at offsets from the entity's position, turning with it.
    /// </summary>
    public class CompoundShape : Shape
    {
        internal readonly List<Shape> Parts = new List<Shape>();
        private readonly List<Vector2> offsets = new List<Vector2>();

        public void AddShape(Vector2 offset, Shape shape)
        {
            Parts.Add(shape);
            offsets.Add(offset);
        }

        public override float RoughRadius
        {
            get
            {
                float radius = 0;
                for (int i = 0; i < Parts.Count; i++)
                    radius = Math.Max(radius, offsets[i].Length() + Parts[i].RoughRadius);
                return radius;
            }
        }

        internal override void Place(Vector2 position, float orientation)
        {
            base.Place(position, orientation);
            for (int i = 0; i < Parts.Count; i++)
                Parts[i].Place(position + Rotate(offsets[i], orientation), orientation);
        }

        internal override Vector2 PlacedDistanceTo(Vector2 point)
        {
            Vector2 best = new Vector2(float.MaxValue, 0);
            foreach (Shape part in Parts)
            {
                Vector2 distance = part.PlacedDistanceTo(point);
                if (distance.LengthSquared() < best.LengthSquared())
                    best = distance;
            }
            return best;
        }

        internal override Vector2 PlacedEdgeIntersection(Vector2 point)
        {
            return Closest(point, false);
        }

        internal override Vector2 PlacedClosestVertice(Vector2 point)
        {
            return Closest(point, true);
        }

        private Vector2 Closest(Vector2 point, bool vertices)
        {
            Vector2 best = Center;
            float bestDistance = float.MaxValue;
            foreach (Shape part in Parts)
            {
                Vector2 candidate = vertices ? part.PlacedClosestVertice(point) : part.PlacedEdgeIntersection(point);
                float distance = Vector2.DistanceSquared(candidate, point);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = candidate;
                }
            }
            return best;
        }
    }
}
