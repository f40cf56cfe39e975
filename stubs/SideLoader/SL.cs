// Stand-in for SideLoader: SL, the loader of the SLPacks and the raiser of its load events, and SLPack; not the real library.
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using SideLoader.Model;

namespace SideLoader
{
    public static class SL
    {
        public static readonly ManualLogSource Log = new ManualLogSource("SideLoader");
        public static event Action OnPacksLoaded;
        public static event Action OnGameplayResumedAfterLoading;
        public static bool PacksLoaded { get; private set; }
        /// The packs by name: every folder under a loaded plugin's folder "SideLoader".
        public static readonly Dictionary<string, SLPack> Packs = new();
        internal static readonly List<ContentTemplate> Pending = new();

        public static SLPack GetSLPack(string name) => name != null && Packs.TryGetValue(name, out var p) ? p : null;

        /// Host call: loads the packs, applies the templates that waited for them, then raises OnPacksLoaded.
        /// Called again it reloads the packs; templates applied before stay applied.
        public static void LoadPacks()
        {
            Packs.Clear();
            foreach (var plugin in Chainloader.PluginInfos.Values)
            {
                var root = Path.Combine(Path.GetDirectoryName(plugin.Location) ?? "", "SideLoader");
                if (!Directory.Exists(root)) continue;
                foreach (var dir in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal))
                    Packs[Path.GetFileName(dir)] = new SLPack { FolderPath = dir };
            }
            Log.LogMessage($"Loaded {Packs.Count} pack(s): {string.Join(", ", Packs.Keys)}");
            PacksLoaded = true;
            var waiting = Pending.ToList();
            Pending.Clear();
            foreach (var t in waiting) Apply(t);
            OnPacksLoaded?.Invoke();
        }

        internal static void Apply(ContentTemplate t)
        {
            try { t.Apply(); }
            catch (Exception ex) { Log.LogError($"Applying {t.GetType().Name} failed: {ex}"); }
        }

        /// Host call, after each load of a scene: raises OnQuestLoaded for the custom quests the world host holds, then OnGameplayResumedAfterLoading.
        public static void RaiseGameplayResumedAfterLoading()
        {
            SL_Quest.RaiseLoaded();
            OnGameplayResumedAfterLoading?.Invoke();
        }
    }

    /// Copies of prefabs, registered in ResourcesPrefabManager's tables.
    internal static class Prefabs
    {
        /// An inactive copy, an asset like its original (in no scene).
        internal static T Clone<T>(T orig, string name) where T : Component
        {
            var go = UnityEngine.Object.Instantiate(orig.gameObject, orig.transform.parent);
            go.SetActive(false);
            if (!orig.transform.parent) Engine.MarkAsset(go);
            go.name = name;
            return go.GetComponent<T>();
        }

        /// Adds or replaces the prefab in the table ITEM_PREFABS, EFFECTPRESET_PREFABS or STATUSEFFECT_PREFABS.
        internal static void Register(string table, object key, object prefab)
        {
            var dict = (IDictionary)typeof(ResourcesPrefabManager).GetField(table, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);
            dict[Convert.ChangeType(key, dict.GetType().GetGenericArguments()[0], CultureInfo.InvariantCulture)] = prefab;
        }
    }

    /// A content pack: a folder whose Items/<SubfolderName>/Textures hold the icons of its item templates.
    public class SLPack
    {
        public string FolderPath { get; internal set; }
    }
}

namespace SideLoader.Model
{
    /// A template applies at once after the packs are loaded; applied before, it waits for them.
    public abstract class ContentTemplate
    {
        public void ApplyTemplate()
        {
            if (SL.PacksLoaded) SL.Apply(this);
            else if (!SL.Pending.Contains(this)) SL.Pending.Add(this);
        }
        internal abstract void Apply();
    }
}
