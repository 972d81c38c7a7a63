// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using System;
using Microsoft.Xna.Framework;
using Phantom.Core;

namespace Phantom.Shapes
{
    /// <summary>
    /// The outline of an entity, placed at the entity's position and turned by its orientation.
    /// </summary>
    public abstract class Shape : EntityComponent
    {
        internal Vector2 Center;

        /// <summary>
        /// Corners relative to the entity (null for shapes without corners), and placed in the world.
        /// </summary>
        internal Vector2[] Outline;
        internal Vector2[] Corners;

        /// <summary>
        /// Radius of a circle around the entity's position that holds the whole shape.
        /// </summary>
        public abstract float RoughRadius { get; }

        internal virtual void Place(Vector2 position, float orientation)
        {
            Center = position;
            if (Outline == null)
                return;
            if (Corners == null || Corners.Length != Outline.Length)
                Corners = new Vector2[Outline.Length];
            for (int i = 0; i < Outline.Length; i++)
                Corners[i] = position + Rotate(Outline[i], orientation);
        }

        /// <summary>
        /// Vector from the nearest point of the shape to the point (zero inside).
        /// </summary>
        public virtual Vector2 DistanceTo(Vector2 point)
        {
            Place(Entity.Position, Entity.Orientation);
            if (Contains(point))
                return Vector2.Zero;
            Vector2 closest, edgeNormal;
            ClosestOnOutline(point, out closest, out edgeNormal);
            return point - closest;
        }

        /// <summary>
        /// Point where the line from the entity's position towards the point leaves the shape.
        /// </summary>
        public virtual Vector2 EdgeIntersection(Vector2 point)
        {
            Place(Entity.Position, Entity.Orientation);
            Vector2 direction = point - Center;
            float best = -1;
            for (int i = 0; i < Corners.Length; i++)
            {
                Vector2 p = Corners[i];
                Vector2 edge = Corners[(i + 1) % Corners.Length] - p;
                float cross = direction.X * edge.Y - direction.Y * edge.X;
                if (Math.Abs(cross) < 1e-8f)
                    continue;
                Vector2 toEdge = p - Center;
                float t = (toEdge.X * edge.Y - toEdge.Y * edge.X) / cross;
                float u = (toEdge.X * direction.Y - toEdge.Y * direction.X) / cross;
                if (t >= 0 && u >= 0 && u <= 1)
                    best = Math.Max(best, t);
            }
            return best < 0 ? Center : Center + direction * best;
        }

        /// <summary>
        /// The corner of the shape closest to the point (for a circle: the closest point of its outline).
        /// </summary>
        public virtual Vector2 ClosestVertice(Vector2 point)
        {
            Place(Entity.Position, Entity.Orientation);
            Vector2 closest = Center;
            float best = float.MaxValue;
            for (int i = 0; i < Corners.Length; i++)
            {
                float distance = Vector2.DistanceSquared(Corners[i], point);
                if (distance < best)
                {
                    best = distance;
                    closest = Corners[i];
                }
            }
            return closest;
        }

        /// <summary>
        /// Whether the point lies inside the placed corners (even-odd rule).
        /// </summary>
        internal bool Contains(Vector2 point)
        {
            bool inside = false;
            for (int i = 0, j = Corners.Length - 1; i < Corners.Length; j = i++)
            {
                Vector2 a = Corners[i];
                Vector2 b = Corners[j];
                if ((a.Y > point.Y) != (b.Y > point.Y) && point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Closest point on the placed outline, with the outward normal of its edge; returns the distance.
        /// </summary>
        internal float ClosestOnOutline(Vector2 point, out Vector2 closest, out Vector2 edgeNormal)
        {
            closest = Center;
            edgeNormal = Vector2.UnitX;
            float best = float.MaxValue;
            for (int i = 0; i < Corners.Length; i++)
            {
                Vector2 a = Corners[i];
                Vector2 edge = Corners[(i + 1) % Corners.Length] - a;
                float lengthSquared = edge.LengthSquared();
                float t = lengthSquared > 0 ? MathHelper.Clamp(Vector2.Dot(point - a, edge) / lengthSquared, 0, 1) : 0;
                Vector2 onEdge = a + edge * t;
                float distance = Vector2.DistanceSquared(point, onEdge);
                if (distance < best && lengthSquared > 0)
                {
                    best = distance;
                    closest = onEdge;
                    edgeNormal = Vector2.Normalize(new Vector2(-edge.Y, edge.X));
                    if (Vector2.Dot(edgeNormal, a + edge * 0.5f - Center) < 0)
                        edgeNormal = -edgeNormal;
                }
            }
            return best == float.MaxValue ? 0 : (float)Math.Sqrt(best);
        }

        internal static Vector2 Rotate(Vector2 v, float angle)
        {
            if (angle == 0)
                return v;
            float c = (float)Math.Cos(angle);
            float s = (float)Math.Sin(angle);
            return new Vector2(v.X * c - v.Y * s, v.X * s + v.Y * c);
        }

        /// <summary>
        /// Finds the overlap of two placed shapes: the normal points from b towards a (the way to push a out).
        /// </summary>
        internal static bool Overlap(Shape a, Shape b, out Vector2 normal, out float depth)
        {
            normal = Vector2.Zero;
            depth = 0;
            if (a is CompoundShape || b is CompoundShape)
            {
                bool found = false;
                CompoundShape compound = a as CompoundShape ?? (CompoundShape)b;
                foreach (Shape part in compound.Parts)
                {
                    Vector2 n;
                    float d;
                    if (compound == a ? Overlap(part, b, out n, out d) : Overlap(a, part, out n, out d))
                    {
                        if (!found || d > depth)
                        {
                            normal = n;
                            depth = d;
                            found = true;
                        }
                    }
                }
                return found;
            }

            Circle circleA = a as Circle;
            Circle circleB = b as Circle;
            if (circleA != null && circleB != null)
            {
                Vector2 delta = a.Center - b.Center;
                float distance = delta.Length();
                depth = circleA.Radius + circleB.Radius - distance;
                if (depth <= 0)
                    return false;
                normal = distance > 0.0001f ? delta / distance : Vector2.UnitX;
                return true;
            }
            if (circleA != null)
                return CircleInPolygon(circleA, b, out normal, out depth);
            if (circleB != null)
            {
                bool hit = CircleInPolygon(circleB, a, out normal, out depth);
                normal = -normal;
                return hit;
            }
            return PolygonsOverlap(a, b, out normal, out depth);
        }

        private static bool CircleInPolygon(Circle circle, Shape polygon, out Vector2 normal, out float depth)
        {
            normal = Vector2.Zero;
            depth = 0;
            Vector2 closest;
            Vector2 edgeNormal;
            float distance = polygon.ClosestOnOutline(circle.Center, out closest, out edgeNormal);
            if (polygon.Contains(circle.Center))
            {
                normal = edgeNormal;
                depth = distance + circle.Radius;
                return true;
            }
            if (distance >= circle.Radius)
                return false;
            normal = distance > 0.0001f ? (circle.Center - closest) / distance : edgeNormal;
            depth = circle.Radius - distance;
            return true;
        }

        /// <summary>
        /// Separating axis test over the edge normals of both outlines (a concave polygon acts as its convex outline).
        /// </summary>
        private static bool PolygonsOverlap(Shape a, Shape b, out Vector2 normal, out float depth)
        {
            normal = Vector2.Zero;
            depth = float.MaxValue;
            for (int pass = 0; pass < 2; pass++)
            {
                Vector2[] corners = pass == 0 ? a.Corners : b.Corners;
                for (int i = 0; i < corners.Length; i++)
                {
                    Vector2 edge = corners[(i + 1) % corners.Length] - corners[i];
                    if (edge.LengthSquared() < 1e-8f)
                        continue;
                    Vector2 axis = Vector2.Normalize(new Vector2(-edge.Y, edge.X));
                    float minA, maxA, minB, maxB;
                    Project(a.Corners, axis, out minA, out maxA);
                    Project(b.Corners, axis, out minB, out maxB);
                    float overlap = Math.Min(maxA, maxB) - Math.Max(minA, minB);
                    if (overlap <= 0)
                        return false;
                    if (overlap < depth)
                    {
                        depth = overlap;
                        normal = axis;
                    }
                }
            }
            if (depth == float.MaxValue)
                return false;
            if (Vector2.Dot(a.Center - b.Center, normal) < 0)
                normal = -normal;
            return true;
        }

        private static void Project(Vector2[] corners, Vector2 axis, out float min, out float max)
        {
            min = float.MaxValue;
            max = float.MinValue;
            for (int i = 0; i < corners.Length; i++)
            {
                float p = Vector2.Dot(corners[i], axis);
                min = Math.Min(min, p);
                max = Math.Max(max, p);
            }
        }
    }
}
