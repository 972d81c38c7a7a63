// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using System;
using Microsoft.Xna.Framework;

namespace Phantom.Shapes
{
    /// <summary>
    /// Outline through the given vertices, relative to the entity's position.
    /// </summary>
    public class Polygon : Shape
    {
        public Polygon(Vector2[] vertices)
        {
            Outline = vertices;
        }

        public override float RoughRadius
        {
            get
            {
                float radius = 0;
                for (int i = 0; i < Outline.Length; i++)
                    radius = Math.Max(radius, Outline[i].Length());
                return radius;
            }
        }
    }
}
