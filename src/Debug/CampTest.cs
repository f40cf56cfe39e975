/*
 * A test harness driven by command-line flags: Init registers OnLoaded for every post-loading
 * resume only when a kill scene is given. The first load runs Prepare to reset quest events. Each
 * later load into a scene whose name ends in "DungeonsSmall" is counted as a camp and reported at
 * once. A coroutine then reports again five seconds later, kills one Immaculate character when the
 * camp is the kill scene, and logs "done" after the expected number of camps. All state lives in
 * static fields shared across loads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using NodeCanvas.DialogueTrees;
using SideLoader;
using UnityEngine;

namespace ImmaculateCovenant.Debug
{
    // Logs the Immaculate characters and their dialogue controllers on arrival in each camp,
    // and kills one in the chosen scene. Inert unless activated with:
    //   --immcov-camptest <scene-to-kill-in> --perfprobe-travel <camp,camp,...>
    internal static class CampTest
    {
        /// <summary>
        /// Compared against the "family/event" path built in Prepare, so it matches events in the
        /// Neutral_SideQuests family whose names begin with SideQuests_Immaculate.
        /// </summary>
        private const string SideQuestPrefix = "Neutral_SideQuests/SideQuests_Immaculate";

        private static string killScene;
        /// <summary>
        /// Set after the first load, which is spent on Prepare and never counted as a camp.
        /// </summary>
        private static bool prepared;
        private static int camps;
        /// <summary>
        /// Stays 0 without the travel flag; camps is incremented before the comparison, so "done"
        /// is then never logged.
        /// </summary>
        private static int expectedCamps;

        public static void Init()
        {
            string[] command = Environment.GetCommandLineArgs();
            int index = Array.IndexOf(command, "--immcov-camptest");
            // Without a value after the flag, Init returns before subscribing and nothing else in
            // the class runs.
            if (index < 0 || index + 1 >= command.Length) return;

            killScene = command[index + 1];

            // The number of camps the travel run visits, so "done" is logged after the last.
            int travel = Array.IndexOf(command, "--perfprobe-travel");
            // For example "a,b,c" gives 3 camps.
            expectedCamps = travel >= 0 && travel + 1 < command.Length
                ? command[travel + 1].Split(',').Length : 0;

            SL.OnGameplayResumedAfterLoading += OnLoaded;
        }

        private static void Log(string s)
        {
            Plugin.Log.LogMessage("immcov-camptest: " + s);
        }

        private static void OnLoaded()
        {
            try
            {
                string scene = SceneManagerHelper.ActiveSceneName;

                // Even if the first load is a camp, it is only prepared, not reported.
                if (!prepared)
                {
                    Prepare();
                    prepared = true;
                    Log($"prepared in {scene} (kill planned in {killScene}, {expectedCamps} camps to visit)");
                    return;
                }

                // This fires on any scene load, not just the travel into a camp.
                if (!scene.EndsWith("DungeonsSmall")) return;

                // With three camps expected, the third qualifying arrival passes last = true.
                camps++;
                Report(scene, "on arrival");
                // Realtime waits in Later are unaffected by the game's time scale.
                Plugin.Instance.StartCoroutine(Later(scene, camps == expectedCamps));
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("immcov-camptest: FAILED " + e);
            }
        }

        private static IEnumerator Later(string scene, bool last)
        {
            yield return new WaitForSecondsRealtime(5);
            Report(scene, "5 s after arrival");

            // Every arrival in the kill scene triggers a kill, including repeat visits.
            if (scene == killScene)
            {
                Kill(scene);
                yield return new WaitForSecondsRealtime(2);
                Report(scene, "2 s after the kill");
            }

            // Logged after the delayed reports, so it follows the post-kill report when the last
            // camp is the kill scene.
            if (last) Log("done");
        }

        // Removes every SideQuests_Immaculate* event and Caldera_Immaculate_met, then
        // sets the faction events.
        private static void Prepare()
        {
            QuestEventManager manager = QuestEventManager.Instance;

            foreach (QuestEventFamily family in QuestEventDictionary.m_sections)
            foreach (QuestEventSignature signature in family.Events)
            {
                string path = $"{family.Name}/{signature.EventName}";
                if (path.StartsWith(SideQuestPrefix) || signature.EventName == "Caldera_Immaculate_met") manager.RemoveEvent(signature.EventUID, true);
            }

            foreach (string uid in new[] { "nllwi4FnR0qN7968EsJ07A", "SV3XUncnQU60ozhj9xTRpg", "TSqqSaAA-kekbG6ml8yQ6Q", "altalix.immcov.faction" }) manager.RemoveEvent(uid, true);

            CovenantEvents.Add("bjVloYMQxk6KXx0gph2A1Q", 1);
            CovenantEvents.Add("1tkTEWMPbEGKmWItwxy4kQ", 1);
            Log("events: Faction_HolyMission set, every SideQuests_Immaculate* and Caldera_Immaculate_met removed");
        }

        // FindObjectsOfTypeAll also finds characters that are in the scene but inactive.
        private static Character[] Immaculates()
        {
            // IsValid drops objects that are not in a loaded scene, such as prefabs; the name test
            // is a case-insensitive substring match.
            return Resources.FindObjectsOfTypeAll<Character>()
                .Where(c => c != null && c.gameObject.scene.IsValid()
                         && c.name.IndexOf("Immaculate", StringComparison.OrdinalIgnoreCase) >= 0)
                .ToArray();
        }

        private static string PathOf(Transform t)
        {
            // Builds the hierarchy path recursively, e.g. "Root/Camp/Npc".
            return t.parent ? PathOf(t.parent) + "/" + t.name : t.name;
        }

        private static void Report(string scene, string when)
        {
            string dead = CovenantEvents.Has("MTRMDD0o0UGhfrQ4-pRNYw") ? "SET" : "absent";
            Log($"[{scene}] {when} — SideQuests_ImmaculateDead {dead}");

            foreach (Character c in Immaculates())
            {
                try
                {
                    // Each character has its own try, so one unreadable character does not end the
                    // listing.
                    Log($"   Character '{PathOf(c.transform)}' activeInHierarchy={c.gameObject.activeInHierarchy} alive={c.Alive} faction={c.Faction}");
                }
                catch (Exception e) { Log($"   Character '{c.name}' unreadable: {e.Message}"); }
            }

            int inCamp = 0;
            // FindObjectsOfType returns only active objects, unlike Immaculates, so inactive
            // controllers never count.
            foreach (DialogueTreeController controller in UnityEngine.Object.FindObjectsOfType<DialogueTreeController>())
            {
                // The controller's private graph field.
                try
                {
                    DialogueTreeExt graph = Traverse.Create(controller).Field<DialogueTreeExt>("_graph").Value;
                    if (graph != null && graph.name.Contains("Immaculate_Real"))
                    {
                        inCamp++;
                        Log($"   active dialogue '{PathOf(controller.transform)}' -> {graph.name}");
                    }
                }
                catch (Exception) { }
            }
            Log($"   active Friendly Immaculate dialogue controllers: {inCamp}");
        }

        private static void Kill(string scene)
        {
            // Only an active, living match is chosen; inactive or dead ones are skipped.
            Character character = Immaculates().FirstOrDefault(c => c.gameObject.activeInHierarchy && c.Alive);
            if (character == null)
            {
                Log($"[{scene}] nothing to kill: no active, living Immaculate character");
                return;
            }

            Log($"[{scene}] killing '{PathOf(character.transform)}'");

            character.Die(character.transform.position, false);

            // This report runs right after Die; Later reports again two seconds on.
            Report(scene, "after the kill");
        }
    }
}
