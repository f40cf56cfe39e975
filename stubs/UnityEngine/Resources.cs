// Stand-in for UnityEngine: Resources, a path registry that the game's stand-in fills; not the real library.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> registry = new(StringComparer.OrdinalIgnoreCase);

        public static void Register(string path, Object obj) { registry[path] = obj; Engine.MarkAsset(obj); }
        public static Object Load(string path) => registry.TryGetValue(path, out var o) && o ? o : null;
        public static T Load<T>(string path) where T : Object => Load(path) switch { T t => t, GameObject go when typeof(Component).IsAssignableFrom(typeof(T)) => go.GetComponent<T>(), _ => null };
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Alive<T>().ToArray();
    }
}
