// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Phantom.Core;
using Phantom.Shapes;

namespace Phantom.Physics
{
    /// <summary>
    /// Moves entities by their Mover and pushes overlapping shapes apart, finding them through a grid of square tiles.
    /// Entities without a Mover do not move and are put in a grid of their own once (again only when they are moved
    /// or change shape); those with a Mover are put in the moving grid at every pass.
    /// </summary>
    public class TiledIntegrator : Integrator
    {
        private class Body
        {
            public Entity Entity;
            public bool Removed;

            /// <summary>
            /// Whether it is in the fixed grid, put there with this shape, radius, position and orientation.
            /// </summary>
            public bool Fixed;
            public Shape Shape;
            public float Radius;
            public Vector2 Position;
            public float Orientation;

            /// <summary>
            /// The last search that met it, and the last pass in which it searched itself.
            /// </summary>
            public int Stamp;
            public int Searched;
        }

        private readonly int physicsExecutionCount;
        private readonly float tileSize;
        private int columns;
        private int rows;

        private readonly List<Body> bodies = new List<Body>();
        private readonly List<Body> moving = new List<Body>();
        private readonly List<Body> searching = new List<Body>();
        private readonly Dictionary<long, List<Body>> fixedGrid = new Dictionary<long, List<Body>>();
        private readonly Dictionary<long, List<Body>> movingGrid = new Dictionary<long, List<Body>>();
        private readonly List<long> cells = new List<long>();
        private int stamp;
        private int pass;

        public TiledIntegrator(int physicsExecutionCount, float tileSize)
        {
            this.physicsExecutionCount = Math.Max(1, physicsExecutionCount);
            this.tileSize = tileSize;
        }

        internal override void AddEntity(Entity entity)
        {
            Body body = new Body();
            body.Entity = entity;
            bodies.Add(body);
        }

        /// <summary>
        /// The body is dropped at the next Integrate, as the entity may be removed while the grids are searched.
        /// </summary>
        internal override void RemoveEntity(Entity entity)
        {
            Body body = bodies.Find(b => b.Entity == entity && !b.Removed);
            if (body != null)
                body.Removed = true;
        }

        /// <summary>
        /// The layer's size in pixels: from now on the grid covers it, and entities outside it share its border tiles.
        /// </summary>
        internal override void ChangeSize(float width, float height)
        {
            columns = (int)Math.Ceiling(width / tileSize);
            rows = (int)Math.Ceiling(height / tileSize);
            fixedGrid.Clear();
            foreach (Body body in bodies)
                body.Fixed = false;
        }

        internal override void Integrate(float elapsed)
        {
            Sort();
            float step = elapsed / physicsExecutionCount;
            for (int i = 0; i < physicsExecutionCount; i++)
            {
                foreach (Body body in moving)
                {
                    Mover mover = body.Entity.Mover;
                    if (!body.Removed && !body.Entity.Destroyed && mover != null)
                        mover.Integrate(step);
                }

                foreach (List<Body> cell in movingGrid.Values)
                    cell.Clear();
                foreach (Body body in moving)
                {
                    Shape shape = body.Entity.Shape;
                    if (!body.Removed && body.Entity.Collidable && shape != null)
                        Insert(movingGrid, body, body.Entity.Position, shape.RoughRadius);
                }

                pass++;
                foreach (Body body in searching)
                    Search(body);
            }
        }

        /// <summary>
        /// Drops removed entities, sorts the rest into moving and fixed ones, and keeps the fixed ones' grid up to date.
        /// </summary>
        private void Sort()
        {
            moving.Clear();
            searching.Clear();
            int kept = 0;
            for (int i = 0; i < bodies.Count; i++)
            {
                Body body = bodies[i];
                Entity entity = body.Entity;
                Shape shape = body.Removed || entity.Destroyed || !entity.Collidable ? null : entity.Shape;
                bool hasMover = !body.Removed && entity.Mover != null;
                float radius = shape != null ? shape.RoughRadius : 0;

                if (body.Fixed && (hasMover || shape != body.Shape || radius != body.Radius || entity.Position != body.Position || entity.Orientation != body.Orientation))
                {
                    foreach (long key in Cells(body.Position, body.Radius))
                        fixedGrid[key].Remove(body);
                    body.Fixed = false;
                }
                if (body.Removed)
                    continue;
                bodies[kept++] = body;

                if (hasMover)
                {
                    moving.Add(body);
                }
                else if (shape != null && !body.Fixed)
                {
                    body.Shape = shape;
                    body.Orientation = entity.Orientation;
                    Insert(fixedGrid, body, entity.Position, radius);
                    body.Fixed = true;
                }
                if (entity.InitiateCollision && (hasMover || shape != null))
                    searching.Add(body);
            }
            bodies.RemoveRange(kept, bodies.Count - kept);
        }

        private void Insert(Dictionary<long, List<Body>> grid, Body body, Vector2 position, float radius)
        {
            body.Position = position;
            body.Radius = radius;
            foreach (long key in Cells(position, radius))
            {
                List<Body> cell;
                if (!grid.TryGetValue(key, out cell))
                    grid.Add(key, cell = new List<Body>());
                cell.Add(body);
            }
        }

        /// <summary>
        /// The keys of the tiles under the square around the circle.
        /// </summary>
        private List<long> Cells(Vector2 position, float radius)
        {
            cells.Clear();
            int maxX = Cell(position.X + radius, columns);
            int maxY = Cell(position.Y + radius, rows);
            for (int x = Cell(position.X - radius, columns); x <= maxX; x++)
            {
                for (int y = Cell(position.Y - radius, rows); y <= maxY; y++)
                    cells.Add(((long)x << 32) | (uint)y);
            }
            return cells;
        }

        private int Cell(float value, int count)
        {
            int index = (int)Math.Floor(value / tileSize);
            return count > 0 ? MathHelper.Clamp(index, 0, count - 1) : index;
        }

        private void Search(Body body)
        {
            Entity entity = body.Entity;
            Shape shape = entity.Shape;
            if (body.Removed || entity.Destroyed || !entity.Collidable || shape == null)
                return;

            stamp++;
            body.Stamp = stamp;
            body.Searched = pass;
            foreach (long key in Cells(entity.Position, shape.RoughRadius))
            {
                List<Body> cell;
                if (fixedGrid.TryGetValue(key, out cell))
                {
                    for (int i = 0; i < cell.Count; i++)
                        Visit(body, cell[i]);
                }
                if (movingGrid.TryGetValue(key, out cell))
                {
                    for (int i = 0; i < cell.Count; i++)
                        Visit(body, cell[i]);
                }
            }
        }

        /// <summary>
        /// Collides the two if they overlap, unless other has already searched in this pass (and so met body).
        /// </summary>
        private void Visit(Body body, Body other)
        {
            if (other.Stamp == stamp || other.Searched == pass || other.Removed)
                return;
            other.Stamp = stamp;

            Entity a = body.Entity;
            Entity b = other.Entity;
            if (!a.Collidable || !b.Collidable || a.Destroyed || b.Destroyed)
                return;
            Shape shapeA = a.Shape;
            Shape shapeB = b.Shape;
            if (shapeA == null || shapeB == null)
                return;
            float reach = shapeA.RoughRadius + shapeB.RoughRadius;
            if (Vector2.DistanceSquared(a.Position, b.Position) > reach * reach)
                return;
            if (!a.CanCollideWith(b) || !b.CanCollideWith(a))
                return;

            shapeA.Place(a.Position, a.Orientation);
            shapeB.Place(b.Position, b.Orientation);
            Vector2 normal;
            float depth;
            if (!Shape.Overlap(shapeA, shapeB, out normal, out depth))
                return;

            PushApart(a, b, normal, depth);
            CollisionData collision = new CollisionData();
            a.AfterCollisionWith(b, collision);
            b.AfterCollisionWith(a, collision);
        }

        /// <summary>
        /// Moves both out of each other in inverse proportion to their mass (an entity without a Mover does not move),
        /// and takes out the speed at which they approached (the Movers' bounce gives some of it back, their friction
        /// brakes the sliding).
        /// </summary>
        private static void PushApart(Entity a, Entity b, Vector2 normal, float depth)
        {
            Mover moverA = a.Mover;
            Mover moverB = b.Mover;
            float inverseA = moverA != null ? 1f / Math.Max(a.Mass, 0.0001f) : 0;
            float inverseB = moverB != null ? 1f / Math.Max(b.Mass, 0.0001f) : 0;
            float total = inverseA + inverseB;
            if (total <= 0)
                return;

            a.Position += normal * (depth * inverseA / total);
            b.Position -= normal * (depth * inverseB / total);

            Vector2 relative = (moverA != null ? moverA.Velocity : Vector2.Zero) - (moverB != null ? moverB.Velocity : Vector2.Zero);
            float approach = Vector2.Dot(relative, normal);
            if (approach >= 0)
                return;
            float bounce = moverA != null && moverB != null ? Math.Min(moverA.Bounce, moverB.Bounce) : (moverA ?? moverB).Bounce;
            float friction = moverA != null && moverB != null ? Math.Max(moverA.Friction, moverB.Friction) : (moverA ?? moverB).Friction;
            Vector2 impulse = normal * (-(1 + bounce) * approach) - (relative - normal * approach) * MathHelper.Clamp(friction, 0, 1);
            if (moverA != null)
                moverA.Velocity += impulse * (inverseA / total);
            if (moverB != null)
                moverB.Velocity -= impulse * (inverseB / total);
        }

        internal override List<Entity> GetEntitiesInRect(Vector2 topLeft, Vector2 bottomRight, bool partial)
        {
            List<Entity> result = new List<Entity>();
            foreach (Body body in bodies)
            {
                Entity entity = body.Entity;
                if (body.Removed || entity.Destroyed)
                    continue;
                float radius = partial && entity.Shape != null ? entity.Shape.RoughRadius : 0;
                Vector2 position = entity.Position;
                if (position.X + radius >= topLeft.X && position.X - radius <= bottomRight.X && position.Y + radius >= topLeft.Y && position.Y - radius <= bottomRight.Y)
                    result.Add(entity);
            }
            return result;
        }
    }
}
