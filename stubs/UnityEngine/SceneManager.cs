// Stand-in for UnityEngine.SceneManagement: empty scenes by name; loading one drops the old scene's objects; not the real library.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        public string name => SceneManager.names.TryGetValue(m_Handle, out var n) ? n : null;
        internal int handle => m_Handle;
        public bool IsValid() => SceneManager.loaded.Contains(m_Handle);
        public GameObject[] GetRootGameObjects() { int h = m_Handle; return Object.Alive<GameObject>().Where(g => g.transform.m_parent is null && g.m_scene == h).ToArray(); }
        public bool Equals(Scene o) => m_Handle == o.m_Handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
    }

    public static class SceneManager
    {
        internal const int DontDestroyHandle = 1;
        internal static readonly Dictionary<int, string> names = new() { [DontDestroyHandle] = "DontDestroyOnLoad", [2] = "Startup" };
        internal static readonly List<int> loaded = new() { DontDestroyHandle, 2 };
        internal static int ActiveHandle = 2;
        static int next = 2;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => new(ActiveHandle);
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { if (go && go.transform.m_parent is null && scene.IsValid()) go.m_scene = scene.handle; }

        /// <summary>
        /// Loads at once, accepts any name and raises sceneLoaded before returning, while Unity
        /// completes the load in the next frame and needs the scene to be in the build.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            foreach (int h in loaded.Skip(1).ToArray()) Unload(h);
            ActiveHandle = ++next;
            names[ActiveHandle] = sceneName;
            loaded.Add(ActiveHandle);
            sceneLoaded?.Invoke(GetActiveScene(), LoadSceneMode.Single);
        }

        static void Unload(int handle)
        {
            foreach (var go in new Scene(handle).GetRootGameObjects()) Engine.DestroyNow(go);
            loaded.Remove(handle);
        }
    }
}
