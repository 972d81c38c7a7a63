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
    /// Entities without a Mover do not move and are put in the grid once (again only when they are moved or change shape).
    /// </summary>
    public class TiledIntegrator : Integrator
    {
        private const int CellLimit = 1 << 20;
        private const int LargeCellCount = 1024;

        private class Body
        {
            public Entity Entity;
            public int Id;
            public bool Removed;
            public bool InGrid;
            public int MinX, MinY, MaxX, MaxY;
            public Vector2 Position;
            public float Orientation;
            public Shape Shape;
            public float Radius;
            public int Stamp;
        }

        private class Grid
        {
            public readonly Dictionary<long, List<Body>> Cells = new Dictionary<long, List<Body>>();
            public readonly List<Body> Large = new List<Body>();
            private readonly List<List<Body>> used;

            /// <summary>
            /// A refillable grid remembers its filled cells so that Clear is cheap.
            /// </summary>
            public Grid(bool refillable)
            {
                if (refillable)
                    used = new List<List<Body>>();
            }

            public void Insert(Body body)
            {
                if ((long)(body.MaxX - body.MinX + 1) * (body.MaxY - body.MinY + 1) > LargeCellCount)
                {
                    Large.Add(body);
                    return;
                }
                for (int x = body.MinX; x <= body.MaxX; x++)
                {
                    for (int y = body.MinY; y <= body.MaxY; y++)
                    {
                        List<Body> cell;
                        if (!Cells.TryGetValue(Key(x, y), out cell))
                            Cells.Add(Key(x, y), cell = new List<Body>());
                        if (cell.Count == 0 && used != null)
                            used.Add(cell);
                        cell.Add(body);
                    }
                }
            }

            public void Remove(Body body)
            {
                if ((long)(body.MaxX - body.MinX + 1) * (body.MaxY - body.MinY + 1) > LargeCellCount)
                {
                    Large.Remove(body);
                    return;
                }
                for (int x = body.MinX; x <= body.MaxX; x++)
                {
                    for (int y = body.MinY; y <= body.MaxY; y++)
                    {
                        List<Body> cell;
                        if (Cells.TryGetValue(Key(x, y), out cell))
                            cell.Remove(body);
                    }
                }
            }

            public void Clear()
            {
                if (used == null)
                {
                    Cells.Clear();
                }
                else
                {
                    for (int i = 0; i < used.Count; i++)
                        used[i].Clear();
                    used.Clear();
                }
                Large.Clear();
            }

            private static long Key(int x, int y)
            {
                return ((long)x << 32) | (uint)y;
            }
        }

        private readonly int physicsExecutionCount;
        private readonly float tileSize;
        private int columns;
        private int rows;

        private readonly List<Body> bodies = new List<Body>();
        private readonly Dictionary<Entity, Body> lookup = new Dictionary<Entity, Body>();
        private readonly List<Body> moving = new List<Body>();
        private readonly List<Body> searching = new List<Body>();
        private readonly Grid fixedGrid = new Grid(false);
        private readonly Grid movingGrid = new Grid(true);
        private readonly HashSet<long> pairs = new HashSet<long>();
        private int nextId;
        private int stamp;

        public TiledIntegrator(int physicsExecutionCount, float tileSize)
        {
            this.physicsExecutionCount = Math.Max(1, physicsExecutionCount);
            this.tileSize = tileSize;
        }

        internal override void AddEntity(Entity entity)
        {
            if (lookup.ContainsKey(entity))
                return;
            Body body = new Body();
            body.Entity = entity;
            body.Id = nextId++;
            bodies.Add(body);
            lookup.Add(entity, body);
        }

        internal override void RemoveEntity(Entity entity)
        {
            Body body;
            if (lookup.TryGetValue(entity, out body))
            {
                body.Removed = true;
                lookup.Remove(entity);
            }
        }

        /// <summary>
        /// The layer's size in pixels: from now on the grid covers it, and entities outside it share its border tiles.
        /// </summary>
        internal override void ChangeSize(float width, float height)
        {
            columns = width > 0 ? (int)Math.Ceiling(width / tileSize) : 0;
            rows = height > 0 ? (int)Math.Ceiling(height / tileSize) : 0;
            fixedGrid.Clear();
            for (int i = 0; i < bodies.Count; i++)
                bodies[i].InGrid = false;
        }

        internal override void Integrate(float elapsed)
        {
            Sort();
            float step = elapsed / physicsExecutionCount;
            for (int pass = 0; pass < physicsExecutionCount; pass++)
            {
                for (int i = 0; i < moving.Count; i++)
                {
                    Entity entity = moving[i].Entity;
                    Mover mover = entity.Mover;
                    if (!moving[i].Removed && !entity.Destroyed && mover != null)
                        mover.Integrate(step);
                }

                movingGrid.Clear();
                for (int i = 0; i < moving.Count; i++)
                {
                    Body body = moving[i];
                    Shape shape = body.Entity.Shape;
                    if (!body.Removed && body.Entity.Collidable && shape != null)
                    {
                        Place(body, shape.RoughRadius);
                        movingGrid.Insert(body);
                    }
                }

                pairs.Clear();
                for (int i = 0; i < searching.Count; i++)
                    Search(searching[i]);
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

                if (body.InGrid && (hasMover || shape != body.Shape || radius != body.Radius || entity.Position != body.Position || entity.Orientation != body.Orientation))
                {
                    fixedGrid.Remove(body);
                    body.InGrid = false;
                }
                if (body.Removed)
                    continue;
                bodies[kept++] = body;

                if (hasMover)
                {
                    moving.Add(body);
                }
                else if (shape != null && !body.InGrid)
                {
                    Place(body, radius);
                    body.Shape = shape;
                    body.Orientation = entity.Orientation;
                    fixedGrid.Insert(body);
                    body.InGrid = true;
                }
                if (entity.InitiateCollision && (hasMover || shape != null))
                    searching.Add(body);
            }
            bodies.RemoveRange(kept, bodies.Count - kept);
        }

        private void Place(Body body, float radius)
        {
            Vector2 position = body.Entity.Position;
            body.Position = position;
            body.Radius = radius;
            body.MinX = Cell(position.X - radius, columns);
            body.MaxX = Cell(position.X + radius, columns);
            body.MinY = Cell(position.Y - radius, rows);
            body.MaxY = Cell(position.Y + radius, rows);
        }

        private int Cell(float value, int count)
        {
            float cell = value / tileSize;
            if (!(cell > -CellLimit))
                cell = -CellLimit;
            if (cell > CellLimit)
                cell = CellLimit;
            int index = (int)Math.Floor(cell);
            if (count > 0)
                index = Math.Min(Math.Max(index, 0), count - 1);
            return index;
        }

        private void Search(Body body)
        {
            Entity entity = body.Entity;
            if (body.Removed || entity.Destroyed || !entity.Collidable)
                return;
            Shape shape = entity.Shape;
            if (shape == null)
                return;

            stamp++;
            body.Stamp = stamp;
            float radius = shape.RoughRadius;
            Vector2 position = entity.Position;
            int minX = Cell(position.X - radius, columns);
            int maxX = Cell(position.X + radius, columns);
            int minY = Cell(position.Y - radius, rows);
            int maxY = Cell(position.Y + radius, rows);
            bool large = (long)(maxX - minX + 1) * (maxY - minY + 1) > LargeCellCount;

            for (int g = 0; g < 2; g++)
            {
                Grid grid = g == 0 ? fixedGrid : movingGrid;
                for (int i = 0; i < grid.Large.Count; i++)
                    Visit(body, grid.Large[i]);
                if (large)
                {
                    foreach (List<Body> cell in grid.Cells.Values)
                    {
                        for (int i = 0; i < cell.Count; i++)
                            Visit(body, cell[i]);
                    }
                    continue;
                }
                for (int x = minX; x <= maxX; x++)
                {
                    for (int y = minY; y <= maxY; y++)
                    {
                        List<Body> cell;
                        if (!grid.Cells.TryGetValue(((long)x << 32) | (uint)y, out cell))
                            continue;
                        for (int i = 0; i < cell.Count; i++)
                            Visit(body, cell[i]);
                    }
                }
            }
        }

        private void Visit(Body body, Body other)
        {
            if (other.Stamp == stamp || other.Removed)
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
            long pair = body.Id < other.Id ? ((long)body.Id << 32) | (uint)other.Id : ((long)other.Id << 32) | (uint)body.Id;
            if (!pairs.Add(pair))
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
            for (int i = 0; i < bodies.Count; i++)
            {
                Entity entity = bodies[i].Entity;
                if (bodies[i].Removed || entity.Destroyed)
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
