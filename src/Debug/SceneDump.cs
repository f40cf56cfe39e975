using HarmonyLib;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using SideLoader;
using System;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace ImmaculateCovenant.Debug
{
    // "--immcov-dump": loads each of the given scenes (comma-separated after the flag) and writes to the log the places to put content into:
    // the scene-change points, the spawn points, and the characters, dialogue trees and landmarks that are already there.
    internal static class SceneDump
    {
        // Names of things already in the scene that are, or sit next to, a place one might want to stand: the shrine, the wreck, the ship.
        private static readonly string[] Landmarks =
            { "wreck", "ship", "boat", "pylon", "vigil", "leyline", "ley_line", "watcher", "conflux", "immaculate", "hermit", "caravan", "burac" };

        /// <summary>
        /// The scenes come from the argument after the flag, split on commas and not trimmed, so
        /// names are matched exactly as typed.
        /// </summary>
        private static string[] scenes;
        /// <summary>
        /// -1 until the first trip. Go sets it before loading, so OnLoaded can tell which scene was
        /// asked for.
        /// </summary>
        private static int index = -1;
        private static bool started;

        public static void Init()
        {
            var args = Environment.GetCommandLineArgs();
            var at = System.Array.IndexOf(args, "--immcov-dump");
            // The flag needs a following argument, otherwise the dump does not start.
            if (at < 0 || at + 1 >= args.Length)
                return;

            scenes = args[at + 1].Split(',');
            SL.OnGameplayResumedAfterLoading += OnLoaded;
        }

        private static void Log(string s) => Plugin.Log.LogMessage("immcov-dump: " + s);

        private static void OnLoaded()
        {
            if (!started)
            {
                // Wait for the first load to settle before travelling again.
                started = true;
                Plugin.Instance.StartCoroutine(Go(0, 6f));
                return;
            }

            // Only a load of the scene that was asked for is dumped, so any other load the game
            // makes in between is ignored.
            if (index >= 0 && index < scenes.Length && SceneManagerHelper.ActiveSceneName == scenes[index])
                Plugin.Instance.StartCoroutine(DumpThenNext());
        }

        private static IEnumerator Go(int i, float delay)
        {
            yield return new WaitForSecondsRealtime(delay);
            index = i;
            // index then equals scenes.Length, so later loads fail the range check and nothing
            // more is dumped.
            if (i >= scenes.Length) { Log("done"); yield break; }

            Log("travel to " + scenes[i]);
            NetworkLevelLoader.Instance.LoadLevel(scenes[i], 0, 1.5f, false);
        }

        private static IEnumerator DumpThenNext()
        {
            // Give the NPCs their AI states and the dialogue trees their time to start.
            yield return new WaitForSecondsRealtime(5f);
            // A failed dump is logged and the tour still moves on to the next scene.
            try { Dump(SceneManagerHelper.ActiveSceneName); }
            catch (Exception e) { Log("dump failed: " + e); }
            // Runs Go inline as a nested coroutine, so the next trip waits 1 s after the dump.
            yield return Go(index + 1, 1f);
        }

        /// <summary>
        /// Recursive full hierarchy path, e.g. "Root/Props/Wreck".
        /// </summary>
        private static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;
        private static string P(Vector3 v) => $"({v.x:0.0}, {v.y:0.0}, {v.z:0.0})";

        private static void Dump(string scene)
        {
            Log("===== " + scene);

            // Scene changes: "Leave via ..." / "Enter the ..." prompts, and where they lead.
            foreach (var area in Resources.FindObjectsOfTypeAll<InteractionSwitchArea>().Where(x => x.gameObject.scene.IsValid()))
                Log($"exit '{PathOf(area.transform)}' at {P(area.transform.position)} -> {area.Area} spawn {area.SpawnPoint}, {area.FastTravelTime} h, active={area.gameObject.activeInHierarchy}");

            var spawns = SpawnPointManager.Instance;
            if (spawns != null && spawns.SpawnPoints != null)
                for (int i = 0; i < spawns.SpawnPoints.Length; i++)
                    if (spawns.SpawnPoints[i] != null)
                        Log($"spawn {i} '{spawns.SpawnPoints[i].name}' at {P(spawns.SpawnPoints[i].position)}");

            // Characters with their dialogue, then the dialogue of anything that is not a character, then the landmarks.
            foreach (var c in Resources.FindObjectsOfTypeAll<Character>().Where(x => x.gameObject.scene.IsValid() && !x.IsLocalPlayer))
            {
                string dialogue = null;
                var rig = c.GetComponentInChildren<DialogueTreeController>(true);
                // The private _graph field is tried first, and rig.graph is the fallback when it
                // holds nothing.
                if (rig != null) dialogue = ((Graph)Traverse.Create(rig).Field("_graph").GetValue<DialogueTreeExt>())?.name ?? rig.graph?.name;

                // Listed when it talks, is not driven by CharacterAI, or has a landmark word in
                // its name. Ordinary wild AI is left out.
                bool interesting = dialogue != null || !(c.CharacterControl is CharacterAI)
                                   || Landmarks.Any(l => c.name.ToLowerInvariant().Contains(l));
                string who;
                // Name can throw on some characters, so "?" keeps the line.
                try { who = c.Name; } catch (Exception) { who = "?"; }
                // -1 for ai means no CharacterAI or no states array.
                if (interesting) Log($"char '{who}' '{PathOf(c.transform)}' at {P(c.transform.position)} faction={c.Faction} active={c.gameObject.activeInHierarchy} ai={(c.CharacterControl as CharacterAI)?.AiStates?.Length ?? -1} dialogue={dialogue}");
            }

            // Dialogue rigs under a character were already listed with that character.
            foreach (var rig in Resources.FindObjectsOfTypeAll<DialogueTreeController>().Where(x => x.gameObject.scene.IsValid() && x.GetComponentInParent<Character>() == null))
            {
                string name = ((Graph)Traverse.Create(rig).Field("_graph").GetValue<DialogueTreeExt>())?.name ?? rig.graph?.name;
                Log($"talk '{PathOf(rig.transform)}' at {P(rig.transform.position)} active={rig.gameObject.activeInHierarchy} dialogue={name}");
            }

            int landmarks = 0;
            foreach (var t in Resources.FindObjectsOfTypeAll<Transform>().Where(x => x.gameObject.scene.IsValid() && x.parent != null))
            {
                string low = t.name.ToLowerInvariant();
                // Characters whose name matches were already logged in the character pass.
                if (!Landmarks.Any(l => low.Contains(l)) || t.GetComponent<Character>() != null) continue;
                string parentLow = t.parent.name.ToLowerInvariant();
                // Only the immediate parent is checked, so a match two levels down is still
                // listed.
                if (Landmarks.Any(l => parentLow.Contains(l))) continue;   // a child of an already-listed landmark

                // Caps the log at 150 landmarks per scene. Children skipped above do not count.
                if (++landmarks > 150) break;
                Log($"landmark '{PathOf(t)}' at {P(t.position)} active={t.gameObject.activeInHierarchy}");
            }

            // The template the trainer is made from, for its structure.
            var rigTemplate = Resources.Load<GameObject>("editor/templates/TrainerTemplate");
            // Logged only for the first scene, since the template is the same in every scene.
            if (rigTemplate != null && index == 0)
                Log("TrainerTemplate: " + string.Join(", ", rigTemplate.GetComponentsInChildren<Component>(true).Select(k => PathOf(k.transform).Replace(rigTemplate.name, "~") + ":" + k.GetType().Name)));
        }
    }
}
