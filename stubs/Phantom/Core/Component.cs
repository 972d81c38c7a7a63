// Stand-in for the Phantom engine (not in the repo): written only from its callers.
using System.Collections.Generic;
using Phantom.Graphics;
using Phantom.Physics;

namespace Phantom.Core
{
    /// <summary>
    /// A node in the component tree: a parent, an ordered list of children, lifecycle hooks,
    /// Update/Render recursion and messages passed down the tree.
    /// </summary>
    public class Component
    {
        private List<Component> components = new List<Component>();

        public Component Parent { get; private set; }

        public IEnumerable<Component> Components
        {
            get { return components; }
        }

        /// <summary>
        /// When set, the parent drops this component on its next update.
        /// </summary>
        public bool Destroyed { get; set; }

        public PropertyCollection Properties
        {
            get { return properties ?? (properties = new PropertyCollection()); }
        }

        private PropertyCollection properties;

        public virtual void AddComponent(Component child)
        {
            InsertComponent(components.Count, child);
        }

        public void InsertComponent(int index, Component child)
        {
            child.Parent = this;
            components.Insert(index, child);
            child.OnAdd(this);
            child.NotifyAncestryChanged();
            OnComponentAdded(child);
        }

        public void RemoveComponent(Component child)
        {
            if (!components.Remove(child))
                return;
            child.Parent = null;
            child.OnRemove();
            child.NotifyAncestryChanged();
            OnComponentRemoved(child);
        }

        public void ClearComponents()
        {
            while (components.Count > 0)
                RemoveComponent(components[components.Count - 1]);
        }

        public T GetComponentByType<T>() where T : Component
        {
            for (int i = 0; i < components.Count; i++)
            {
                T found = components[i] as T;
                if (found != null)
                    return found;
            }
            return null;
        }

        public List<T> GetAllComponentsByTypeAsList<T>() where T : Component
        {
            List<T> result = new List<T>();
            for (int i = 0; i < components.Count; i++)
            {
                T found = components[i] as T;
                if (found != null)
                    result.Add(found);
            }
            return result;
        }

        public void RemoveAllComponentsByType<T>() where T : Component
        {
            foreach (T child in GetAllComponentsByTypeAsList<T>())
                RemoveComponent(child);
        }

        public T GetAncestor<T>() where T : Component
        {
            for (Component ancestor = Parent; ancestor != null; ancestor = ancestor.Parent)
            {
                T found = ancestor as T;
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Called right after this component has been attached to parent.
        /// </summary>
        public virtual void OnAdd(Component parent)
        {
        }

        /// <summary>
        /// Called right after this component has been detached from its parent.
        /// </summary>
        public virtual void OnRemove()
        {
        }

        /// <summary>
        /// Called on this component and its whole subtree whenever one of its ancestors changes.
        /// </summary>
        public virtual void OnAncestryChanged()
        {
        }

        protected virtual void OnComponentAdded(Component component)
        {
        }

        protected virtual void OnComponentRemoved(Component component)
        {
        }

        private void NotifyAncestryChanged()
        {
            OnAncestryChanged();
            for (int i = 0; i < components.Count; i++)
                components[i].NotifyAncestryChanged();
        }

        /// <summary>
        /// Drops destroyed children and updates the others, in order. Children added meanwhile
        /// are updated from the next frame on.
        /// </summary>
        public virtual void Update(float elapsed)
        {
            if (components.Count == 0)
                return;
            foreach (Component child in components.ToArray())
            {
                if (child.Parent != this)
                    continue;
                if (child.Destroyed)
                    RemoveComponent(child);
                else
                    child.Update(elapsed);
            }
        }

        public virtual void Render(RenderInfo info)
        {
            RenderChildren(info);
        }

        /// <summary>
        /// Renders the children in order (what Render does unless overridden); a RenderLayer's
        /// Renderer calls this once per pass.
        /// </summary>
        internal void RenderChildren(RenderInfo info)
        {
            for (int i = 0; i < components.Count; i++)
                components[i].Render(info);
        }

        /// <summary>
        /// Passes the message to the children, in order, until one consumes it.
        /// </summary>
        public virtual void HandleMessage(Message message)
        {
            if (components.Count == 0)
                return;
            foreach (Component child in components.ToArray())
            {
                if (message.Consumed)
                    return;
                child.HandleMessage(message);
            }
        }

        public void HandleMessage(int type, object data = null)
        {
            HandleMessage(new Message(type, data));
        }

        /// <summary>
        /// Whether this component lets the entity it belongs to collide with other: only if all
        /// of its children agree.
        /// </summary>
        public virtual bool CanCollideWith(Entity other)
        {
            for (int i = 0; i < components.Count; i++)
            {
                if (!components[i].CanCollideWith(other))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Called after a resolved collision with other; passed on to the children.
        /// </summary>
        public virtual void AfterCollisionWith(Entity other, CollisionData collision)
        {
            for (int i = 0; i < components.Count; i++)
                components[i].AfterCollisionWith(other, collision);
        }
    }
}
