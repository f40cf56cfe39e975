// Stand-in for UnityEngine: GameObject, a named, activatable holder of components in a scene; not the real library.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> comps = new();
        internal bool m_active = true;
        internal int m_scene;
        readonly Transform m_transform;

        public GameObject(string name)
        {
            m_name = name;
            m_scene = SceneManager.ActiveHandle;
            m_transform = new Transform();
            Attach(m_transform);
        }

        public Transform transform => m_transform;
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (m_transform.m_parent is null ? m_scene != 0 : m_transform.m_parent.m_go.activeInHierarchy);
        public int layer { get; set; }
        public Scene scene => new Scene(m_transform.root.m_go.m_scene);

        public void SetActive(bool value)
        {
            if (m_active == value) return;
            bool was = activeInHierarchy;
            m_active = value;
            if (was != activeInHierarchy) Engine.ActiveChanged(this, !was);
        }

        internal void Attach(Component c) { c.m_go = this; comps.Add(c); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            Engine.Added(c);
            return c;
        }

        internal IEnumerable<Component> Alive() => comps.Where(c => !c.m_destroyed);
        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var ch in m_transform.children.ToArray())
                foreach (var g in ch.m_go.Tree(includeInactive)) yield return g;
        }

        public T GetComponent<T>() => Alive().OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Alive().OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive) => Tree(includeInactive).SelectMany(g => g.Alive()).OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Tree(includeInactive).SelectMany(g => g.Alive()).OfType<T>().ToArray();
        public T GetComponentInParent<T>()
        {
            for (var t = m_transform; t is not null; t = t.m_parent)
                if (t.m_go.activeInHierarchy && t.m_go.GetComponent<T>() is { } c) return c;
            return default;
        }

        public static GameObject Find(string name)
        {
            var path = name.TrimStart('/').Split('/');
            foreach (var go in Alive<GameObject>().Where(g => g.InScene && g.m_name == path[0] && g.m_transform.m_parent is null))
            {
                var t = go.m_transform.Find(string.Join("/", path.Skip(1)));
                if (t && t.m_go.activeInHierarchy) return t.m_go;
            }
            // This fallback can return an inactive object with the given name, whereas Unity's
            // Find returns only active objects.
            return path.Length == 1 ? Alive<GameObject>().FirstOrDefault(g => g.InScene && g.m_name == name) : null;
        }
    }
}
