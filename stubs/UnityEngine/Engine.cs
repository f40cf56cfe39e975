// Stand-in for UnityEngine: the host's frame loop (Start, Update, coroutines, agents, LateUpdate, end-of-frame Destroy; messages found by reflection); not the real library.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        static readonly List<MonoBehaviour> behaviours = new();
        internal static readonly List<Object> pending = new();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();

        /// <summary>
        /// No FixedUpdate message is ever sent in this loop, unlike Unity's player loop.
        /// </summary>
        public static void Frame()
        {
            Time.Advance();
            foreach (var b in Snapshot()) if (!b.m_started && b.isActiveAndEnabled) { b.m_started = true; if (Message(b, "Start") is IEnumerator e) b.StartCoroutine(e); }
            foreach (var b in Snapshot()) if (b.m_started && b.isActiveAndEnabled) Message(b, "Update");
            Coroutine.StepAll();
            AI.NavMeshAgent.StepAll();
            foreach (var b in Snapshot()) if (b.m_started && b.isActiveAndEnabled) Message(b, "LateUpdate");
            var due = pending.ToArray();
            pending.Clear();
            foreach (var obj in due) if (obj) DestroyNow(obj);
            behaviours.RemoveAll(b => b.m_destroyed);
        }

        public static void Run(float seconds)
        {
            int n = Math.Max(1, (int)Math.Round(seconds / Time.FrameDelta));
            for (int i = 0; i < n; i++) Frame();
        }

        static MonoBehaviour[] Snapshot() => behaviours.ToArray();

        internal static MethodInfo Find(Type type, string name)
        {
            lock (messages)
            {
                if (messages.TryGetValue((type, name), out var m)) return m;
                for (var t = type; t is not null && m is null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                return messages[(type, name)] = m;
            }
        }

        internal static object Message(Object target, string name)
        {
            var m = Find(target.GetType(), name);
            if (m is null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
        }

        internal static void Added(Component c)
        {
            if (c is not MonoBehaviour b) return;
            behaviours.Add(b);
            if (c.m_go.activeInHierarchy) Wake(b);
        }

        static void Wake(Behaviour b)
        {
            if (!b.m_awoken) { b.m_awoken = true; Message(b, "Awake"); }
            if (b.enabled && !b.m_destroyed && b.m_go.activeInHierarchy) Message(b, "OnEnable");
        }

        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            foreach (var c in go.comps.ToArray())
            {
                if (c.m_destroyed || c is not Behaviour b) continue;
                if (nowActive) { if (b is MonoBehaviour) Wake(b); }
                else
                {
                    if (b.m_awoken && b.enabled) Message(b, "OnDisable");
                    Coroutine.StopWhere(r => r.owner == b);
                }
            }
            foreach (var ch in go.transform.children.ToArray())
                if (ch.m_go.m_active && !ch.m_destroyed) ActiveChanged(ch.m_go, nowActive);
        }

        public static T MarkAsset<T>(T obj) where T : Object
        {
            var go = (obj as GameObject ?? (obj as Component)?.m_go)?.transform.root.m_go;
            if (go is null) return obj;
            bool was = go.activeInHierarchy;
            go.m_scene = 0;
            if (was) ActiveChanged(go, false);
            return obj;
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed) return;
            // A Transform passed here destroys its whole GameObject, whereas Unity refuses to
            // destroy a Transform and only logs an error.
            if (obj is GameObject go)
            {
                bool active = go.activeInHierarchy;
                foreach (var ch in go.transform.children.ToArray()) DestroyNow(ch.m_go);
                go.m_destroyed = true;
                foreach (var c in go.comps.ToArray()) Remove(c, active);
                go.transform.m_parent?.children.Remove(go.transform);
            }
            else if (obj is Transform t) DestroyNow(t.m_go);
            else if (obj is Component c) { c.m_go.comps.Remove(c); Remove(c, c.m_go.activeInHierarchy); }
            else { obj.m_destroyed = true; Message(obj, "OnDisable"); Message(obj, "OnDestroy"); }
            Object.Live.Remove(obj);
        }

        static void Remove(Component c, bool active)
        {
            c.m_destroyed = true;
            Object.Live.Remove(c);
            if (c is not MonoBehaviour b) return;
            Coroutine.StopWhere(r => r.owner == b);
            if (b.m_awoken && active && b.enabled) Message(b, "OnDisable");
            if (b.m_awoken) Message(b, "OnDestroy");
        }
    }
}
