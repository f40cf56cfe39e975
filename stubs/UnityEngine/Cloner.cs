// Stand-in for UnityEngine: what Object.Instantiate does (copies a hierarchy or an object, pointing inner references at the copy); not the real library.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    static class Cloner
    {
        static readonly Dictionary<Type, FieldInfo[]> fields = new();
        static readonly HashSet<Type> bases = new() { typeof(object), typeof(ValueType), typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject) };
        static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var srcGo = original as GameObject ?? (original as Component)?.m_go;
            if (srcGo is null)
            {
                var copy = (Object)memberwise.Invoke(original, null);
                copy.id = ++Object.nextId; Object.Live.Add(copy);
                map[original] = copy;
                CopyFields(original, copy, map);
                copy.m_name = original.m_name + "(Clone)";
                if (copy is ScriptableObject) { Engine.Message(copy, "Awake"); Engine.Message(copy, "OnEnable"); }
                return copy;
            }
            var pairs = new List<(Component src, Component dst)>();
            var root = CopyTree(srcGo, null, map, pairs);
            foreach (var (s, d) in pairs) CopyFields(s, d, map);
            var (st, rt) = (srcGo.transform, root.transform);
            if (parent is not null) { rt.m_parent = parent; parent.children.Add(rt); }
            if (parent is null || worldPositionStays) { rt.position = st.position; rt.rotation = st.rotation; }
            root.m_name += "(Clone)";
            root.m_active = srcGo.m_active;
            foreach (var (_, d) in pairs) if (!d.m_destroyed) Engine.Added(d);
            return map[original] as Object;
        }

        static GameObject CopyTree(GameObject src, Transform parent, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.m_name) { m_active = parent is not null && src.m_active, layer = src.layer };
            var (st, t) = (src.transform, go.transform);
            map[src] = go; map[st] = t;
            t.localPosition = st.localPosition; t.localRotation = st.localRotation; t.localScale = st.localScale;
            if (parent is not null) { t.m_parent = parent; parent.children.Add(t); }
            foreach (var c in src.Alive().Where(c => c is not Transform))
            {
                var d = (Component)Activator.CreateInstance(c.GetType(), true);
                map[c] = d; go.Attach(d); pairs.Add((c, d));
                if (c is Behaviour b) ((Behaviour)d).enabled = b.enabled;
            }
            foreach (var ch in st.children.Where(ch => !ch.m_destroyed)) CopyTree(ch.m_go, t, map, pairs);
            return go;
        }

        static FieldInfo[] Fields(Type type)
        {
            lock (fields)
            {
                if (fields.TryGetValue(type, out var f)) return f;
                var list = new List<FieldInfo>();
                // The stand-ins' own types keep every field; other assemblies' (the plugin's) only what Unity serializes, the public ones.
                for (var t = type; t is not null && !bases.Contains(t); t = t.BaseType)
                {
                    bool stub = t.Assembly == typeof(Object).Assembly;
                    // For plugin types, public fields marked NonSerialized are still copied here
                    // and private SerializeField fields are not, which is the reverse of Unity.
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(fi => !typeof(Delegate).IsAssignableFrom(fi.FieldType) && (stub || fi.IsPublic && !fi.IsInitOnly)));
                }
                return fields[type] = list.ToArray();
            }
        }

        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            foreach (var f in Fields(src.GetType())) f.SetValue(dst, Map(f.GetValue(src), f.GetValue(dst), map));
        }

        static object Map(object v, object fresh, Dictionary<object, object> map)
        {
            if (v is null || v is string || v.GetType().IsPrimitive || v.GetType().IsEnum || v is Type) return v;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            if (map.TryGetValue(v, out var done)) return done;
            var type = v.GetType();
            if (v is Array arr)
            {
                var copy = Array.CreateInstance(type.GetElementType(), arr.Length);
                map[v] = copy;
                for (int i = 0; i < arr.Length; i++) copy.SetValue(Map(arr.GetValue(i), null, map), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                map[v] = copy;
                foreach (var e in (IList)v) copy.Add(Map(e, null, map));
                return copy;
            }
            // Dictionaries are deep-copied here, though Unity does not serialize them and leaves
            // the clone's dictionary as its own initializer made it.
            if (v is IDictionary dict && type.GetConstructor(Type.EmptyTypes) is not null)
            {
                var copy = fresh is IDictionary fd && fresh.GetType() == type && !ReferenceEquals(fresh, v) ? fd : (IDictionary)Activator.CreateInstance(type);
                copy.Clear(); map[v] = copy;
                foreach (DictionaryEntry e in dict) copy[Map(e.Key, null, map)] = Map(e.Value, null, map);
                return copy;
            }
            if (fresh is IEnumerable && fresh.GetType() == type && type.Namespace?.StartsWith("System") == true) return fresh;
            if (type.IsValueType || type.IsDefined(typeof(SerializableAttribute), false) && type.Namespace?.StartsWith("System") != true)
            {
                var copy = memberwise.Invoke(v, null);
                // An object referenced twice in the source gets one shared copy here, whereas
                // Unity serializes such classes inline, so each reference gets its own copy.
                if (!type.IsValueType) map[v] = copy;
                CopyFields(v, copy, map);
                return copy;
            }
            // Other classes end up shared with the original here, whereas Unity leaves such
            // unserialized fields at the clone's own initial value.
            return v;
        }
    }
}
