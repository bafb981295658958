// Stand-in for UnityEngine.GameObject: components, activation and the scene a root object belongs to.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        // Scene handle of a root object; children take their root's.
        internal int m_Scene;
        private Transform m_Transform;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            base.SetName(name);
            m_Scene = SceneManager.GetActiveScene().handle;
            m_Transform = new Transform();
            Attach(m_Transform);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var type in components) AddComponent(type);
        }

        // A copy of source's own components (no children), not yet awake, for Instantiate.
        internal GameObject(GameObject source)
        {
            base.SetName(source.name);
            m_ActiveSelf = source.m_ActiveSelf;
            layer = source.layer;
            foreach (var c in source.m_Components)
            {
                var copy = (Component)c.ShallowCopy();
                copy.Reborn(null);
                copy.ResetCopy();
                copy.m_GameObject = this;
                m_Components.Add(copy);
                if (copy is Transform t) m_Transform = t;
            }
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored here, whereas Unity accepts only layers 0 to 31 and rejects other
        /// values with an error.
        /// </summary>
        public int layer { get; set; }
        public Scene scene => new Scene(Root().m_Scene);
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
            => m_ActiveSelf && (m_Transform.m_Parent == null ? scene.IsValid() : m_Transform.m_Parent.gameObject.activeInHierarchy);

        private GameObject Root()
        {
            Transform t = m_Transform;
            while (t.m_Parent != null) t = t.m_Parent;
            return t.gameObject;
        }

        private void Attach(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return m_Transform;
            if (componentType == typeof(RectTransform) && m_Transform is RectTransform) return m_Transform;
            var c = (Component)Activator.CreateInstance(componentType, true);
            if (c is RectTransform rt)
            {
                // A RectTransform takes the plain Transform's place, keeping its links.
                rt.TakeOver(m_Transform);
                c.m_GameObject = this;
                m_Components[m_Components.IndexOf(m_Transform)] = rt;
                m_Transform.m_Destroyed = true;
                m_Transform = rt;
                return rt;
            }
            Attach(c);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => m_Components.FirstOrDefault(c => !c.m_Destroyed && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => m_Components.Where(c => !c.m_Destroyed && c is T).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => m_Components.Where(c => !c.m_Destroyed && type.IsInstanceOfType(c)).ToArray();
        public T GetComponentInChildren<T>() => m_Transform.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_Transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_Transform.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_Transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_Transform.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_Transform.GetComponentInParent<T>(includeInactive);

        public void SetActive(bool value)
        {
            if (value == m_ActiveSelf) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            if (activeInHierarchy != was) Engine.ActivationChanged(this, !was);
        }

        // Wakes the components of a freshly made copy.
        internal void Activate()
        {
            if (!activeInHierarchy) return;
            foreach (var c in m_Components.ToArray()) if (!c.m_Destroyed) Engine.Wake(c);
        }

        internal override void DestroyNow()
        {
            foreach (var child in m_Transform.m_Children.ToArray()) child.gameObject.DestroyNow();
            bool active = activeInHierarchy;
            foreach (var c in m_Components.ToArray())
            {
                Engine.Unload(c, active);
                c.m_Destroyed = true;
            }
            m_Transform.AttachTo(null);
            m_Destroyed = true;
        }
    }
}
