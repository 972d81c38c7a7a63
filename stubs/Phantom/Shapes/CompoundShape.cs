// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Phantom.Shapes
{
    /// <summary>
    /// Several shapes at offsets from the entity's position, turning with it. It only collides: the
    /// project asks DistanceTo, EdgeIntersection and ClosestVertice of single shapes alone.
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
    }
}
