// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Phantom.Graphics
{
    /// <summary>
    /// Immediate-mode vector drawing in the current pass, with the same transform as its Renderer's
    /// SpriteBatch. Each call that draws ends that batch, draws triangles through a BasicEffect and
    /// begins the batch again, so the order of sprites and shapes is kept.
    /// </summary>
    public class Canvas
    {
        public Color FillColor = Color.White;

        public Color StrokeColor = Color.Black;

        public float LineWidth = 1;

        private Renderer renderer;
        private List<List<Vector2>> path = new List<List<Vector2>>();
        private BasicEffect effect;
        private VertexPositionColor[] vertices = new VertexPositionColor[384];
        private int count;

        internal Canvas(Renderer renderer)
        {
            this.renderer = renderer;
        }

        /// <summary>
        /// Starts a new path.
        /// </summary>
        public void Begin()
        {
            path.Clear();
        }

        public void MoveTo(Vector2 position)
        {
            path.Add(new List<Vector2> { position });
        }

        public void MoveTo(float x, float y)
        {
            MoveTo(new Vector2(x, y));
        }

        public void LineTo(Vector2 position)
        {
            if (path.Count == 0)
                path.Add(new List<Vector2>());
            path[path.Count - 1].Add(position);
        }

        public void LineTo(float x, float y)
        {
            LineTo(new Vector2(x, y));
        }

        /// <summary>
        /// Draws the lines of the path with StrokeColor and LineWidth (a path is closed only by
        /// a LineTo back to its start).
        /// </summary>
        public void Stroke()
        {
            foreach (List<Vector2> points in path)
            {
                for (int i = 1; i < points.Count; i++)
                    AddLine(points[i - 1], points[i], StrokeColor);
            }
            Flush();
        }

        /// <summary>
        /// Fills each part of the path as a polygon with FillColor.
        /// </summary>
        public void Fill()
        {
            foreach (List<Vector2> points in path)
                AddPolygon(points, FillColor);
            Flush();
        }

        public void FillCircle(Vector2 center, float radius)
        {
            int segments = Segments(radius);
            Vector2 previous = center + new Vector2(radius, 0);
            for (int i = 1; i <= segments; i++)
            {
                Vector2 next = center + Around(i, segments) * radius;
                AddTriangle(center, previous, next, FillColor);
                previous = next;
            }
            Flush();
        }

        public void StrokeCircle(Vector2 center, float radius)
        {
            int segments = Segments(radius);
            float inner = Math.Max(0, radius - LineWidth * 0.5f);
            float outer = radius + LineWidth * 0.5f;
            for (int i = 0; i < segments; i++)
            {
                Vector2 a = Around(i, segments);
                Vector2 b = Around(i + 1, segments);
                AddQuad(center + a * inner, center + a * outer, center + b * outer, center + b * inner, StrokeColor);
            }
            Flush();
        }

        public void FillRect(Vector2 center, Vector2 halfSize, float angle)
        {
            Vector2[] corners = Corners(center, halfSize, angle);
            AddQuad(corners[0], corners[1], corners[2], corners[3], FillColor);
            Flush();
        }

        public void StrokeRect(Vector2 center, Vector2 halfSize, float angle)
        {
            Vector2[] corners = Corners(center, halfSize, angle);
            for (int i = 0; i < 4; i++)
                AddLine(corners[i], corners[(i + 1) % 4], StrokeColor);
            Flush();
        }

        public void StrokeLine(Vector2 a, Vector2 b)
        {
            AddLine(a, b, StrokeColor);
            Flush();
        }

        private static int Segments(float radius)
        {
            return MathHelper.Clamp((int)radius, 12, 64);
        }

        private static Vector2 Around(int i, int segments)
        {
            float angle = MathHelper.TwoPi * i / segments;
            return new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));
        }

        private static Vector2[] Corners(Vector2 center, Vector2 halfSize, float angle)
        {
            Matrix rotation = Matrix.CreateRotationZ(angle);
            return new[]
            {
                center + Vector2.Transform(new Vector2(-halfSize.X, -halfSize.Y), rotation),
                center + Vector2.Transform(new Vector2(halfSize.X, -halfSize.Y), rotation),
                center + Vector2.Transform(new Vector2(halfSize.X, halfSize.Y), rotation),
                center + Vector2.Transform(new Vector2(-halfSize.X, halfSize.Y), rotation),
            };
        }

        /// <summary>
        /// A segment LineWidth wide, lengthened by half the width at both ends so that joined
        /// segments leave no gap at the corners.
        /// </summary>
        private void AddLine(Vector2 a, Vector2 b, Color color)
        {
            Vector2 along = b - a;
            if (along == Vector2.Zero)
                return;
            along.Normalize();
            along *= LineWidth * 0.5f;
            Vector2 side = new Vector2(-along.Y, along.X);
            a -= along;
            b += along;
            AddQuad(a + side, b + side, b - side, a - side, color);
        }

        private void AddQuad(Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color color)
        {
            AddTriangle(a, b, c, color);
            AddTriangle(a, c, d, color);
        }

        private void AddTriangle(Vector2 a, Vector2 b, Vector2 c, Color color)
        {
            if (count + 3 > vertices.Length)
                Array.Resize(ref vertices, vertices.Length * 2);
            vertices[count++] = new VertexPositionColor(new Vector3(a, 0), color);
            vertices[count++] = new VertexPositionColor(new Vector3(b, 0), color);
            vertices[count++] = new VertexPositionColor(new Vector3(c, 0), color);
        }

        /// <summary>
        /// Triangulates a simple polygon (convex or not) by clipping ears.
        /// </summary>
        private void AddPolygon(List<Vector2> points, Color color)
        {
            int n = points.Count;
            if (n > 1 && points[n - 1] == points[0])
                n--;
            if (n < 3)
                return;

            float area = 0;
            for (int i = 0; i < n; i++)
                area += Cross(points[i], points[(i + 1) % n]);

            List<int> left = new List<int>();
            for (int i = 0; i < n; i++)
                left.Add(i);

            while (left.Count > 3)
            {
                int ear = -1;
                for (int i = 0; i < left.Count && ear < 0; i++)
                {
                    Vector2 a = points[left[(i + left.Count - 1) % left.Count]];
                    Vector2 b = points[left[i]];
                    Vector2 c = points[left[(i + 1) % left.Count]];
                    if (Cross(b - a, c - b) * area <= 0)
                        continue;
                    bool empty = true;
                    foreach (int j in left)
                    {
                        Vector2 p = points[j];
                        if (p != a && p != b && p != c && Inside(p, a, b, c))
                        {
                            empty = false;
                            break;
                        }
                    }
                    if (empty)
                        ear = i;
                }
                if (ear < 0)
                    break;
                AddTriangle(points[left[(ear + left.Count - 1) % left.Count]], points[left[ear]], points[left[(ear + 1) % left.Count]], color);
                left.RemoveAt(ear);
            }

            for (int i = 2; i < left.Count; i++)
                AddTriangle(points[left[0]], points[left[i - 1]], points[left[i]], color);
        }

        private static float Cross(Vector2 a, Vector2 b)
        {
            return a.X * b.Y - a.Y * b.X;
        }

        private static bool Inside(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            float d1 = Cross(b - a, p - a);
            float d2 = Cross(c - b, p - b);
            float d3 = Cross(a - c, p - c);
            return (d1 >= 0 && d2 >= 0 && d3 >= 0) || (d1 <= 0 && d2 <= 0 && d3 <= 0);
        }

        private void Flush()
        {
            if (count == 0)
                return;
            GraphicsDevice device = renderer.Device;
            if (effect == null)
            {
                effect = new BasicEffect(device);
                effect.VertexColorEnabled = true;
            }

            renderer.EndBatch();
            Viewport viewport = device.Viewport;
            effect.World = renderer.Transform;
            effect.View = Matrix.Identity;
            effect.Projection = Matrix.CreateOrthographicOffCenter(0, viewport.Width, viewport.Height, 0, 0, -1);
            device.BlendState = BlendState.AlphaBlend;
            device.DepthStencilState = DepthStencilState.None;
            device.RasterizerState = RasterizerState.CullNone;
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                device.DrawUserPrimitives(PrimitiveType.TriangleList, vertices, 0, count / 3);
            }
            count = 0;
            renderer.BeginBatch();
        }
    }
}
