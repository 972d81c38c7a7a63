// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using System;
using Microsoft.Xna.Framework;
using Phantom.Shapes;

namespace Phantom.Core
{
    /// <summary>
    /// A positioned object in an entity layer. Its shape and mover are among its components.
    /// </summary>
    public class Entity : Component
    {
        public enum UpdateBehaviours
        {
            Always,
            Passive,
            Never
        }

        public Vector2 Position;
        public float Orientation;
        public float Mass = 1;

        /// <summary>
        /// Whether the entity takes part in collisions at all.
        /// </summary>
        public bool Collidable = true;

        /// <summary>
        /// Whether the entity searches for collisions itself; when false it is only hit by others.
        /// </summary>
        public bool InitiateCollision = true;

        /// <summary>
        /// Never: static scenery, which never moves (it has no Mover).
        /// </summary>
        public UpdateBehaviours UpdateBehaviour = UpdateBehaviours.Always;

        private Mover mover;
        private Shape shape;

        public Entity(Vector2 position)
        {
            Position = position;
        }

        /// <summary>
        /// Unit vector of Orientation.
        /// </summary>
        public Vector2 Direction
        {
            get { return new Vector2((float)Math.Cos(Orientation), (float)Math.Sin(Orientation)); }
        }

        public Mover Mover
        {
            get
            {
                if (mover != null && mover.Destroyed)
                    mover = FindLast<Mover>();
                return mover;
            }
        }

        public Shape Shape
        {
            get
            {
                if (shape != null && shape.Destroyed)
                    shape = FindLast<Shape>();
                return shape;
            }
        }

        protected override void OnComponentAdded(Component component)
        {
            base.OnComponentAdded(component);
            if (component is Mover)
                mover = (Mover)component;
            if (component is Shape)
                shape = (Shape)component;
        }

        protected override void OnComponentRemoved(Component component)
        {
            base.OnComponentRemoved(component);
            if (component == mover)
                mover = FindLast<Mover>();
            if (component == shape)
                shape = FindLast<Shape>();
        }

        private T FindLast<T>() where T : Component
        {
            T found = null;
            foreach (Component component in Components)
            {
                if (component is T && !component.Destroyed)
                    found = (T)component;
            }
            return found;
        }
    }
}
