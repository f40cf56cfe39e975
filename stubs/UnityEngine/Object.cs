// Stand-in for UnityEngine: the base of every engine object, with Unity's null semantics; not the real library.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new();
        internal static int nextId;
        internal int id = ++nextId;
        internal bool m_destroyed;
        internal string m_name = "";

        public Object() { Live.Add(this); }

        public string name
        {
            get => this is Component c && c.m_go is not null ? c.m_go.m_name : m_name;
            set { if (this is Component c && c.m_go is not null) c.m_go.m_name = value; else m_name = value; }
        }
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => id;

        public static implicit operator bool(Object o) => o is not null && !o.m_destroyed;
        public static bool operator ==(Object a, Object b) => a is null ? !b : b is null ? !a : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) { if (obj) Engine.pending.Add(obj); }
        public static void DestroyImmediate(Object obj) { if (obj) Engine.DestroyNow(obj); }
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // For a child object this moves its whole root hierarchy to the kept scene, while
            // Unity accepts only root objects and warns about any other.
            if (go) go.transform.root.gameObject.m_scene = SceneManager.DontDestroyHandle;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays);

        internal static IEnumerable<T> Alive<T>() => Live.Where(o => !o.m_destroyed).OfType<T>();
        internal bool InScene => this is not Component && this is not GameObject || (this as GameObject ?? ((Component)this).m_go) is { } go && go.activeInHierarchy && go.scene.IsValid();
        public static T[] FindObjectsOfType<T>() where T : Object => Alive<T>().Where(o => o.InScene).ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Engine.Message(so, "Awake"); Engine.Message(so, "OnEnable");
            return so;
        }
    }
}
