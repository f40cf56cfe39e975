using System.Linq;
using HarmonyLib;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using NodeCanvas.Tasks.Conditions;

namespace ImmaculateCovenant.Dialogue
{
    /// <summary>
    /// Injects Covenant branches into mod graphs' runtime instances,
    /// and adds the Covenant to the faction checks in original dialogue.
    /// </summary>
    internal static class GraphPatcher
    {
        static readonly System.Collections.Generic.HashSet<Graph> patched =
            new System.Collections.Generic.HashSet<Graph>();
        static readonly System.Collections.Generic.Dictionary<string, System.Action<DialogueTree>>
            injections = new System.Collections.Generic.Dictionary<string, System.Action<DialogueTree>>();

        internal static int InferencePatches;
        internal static readonly System.Collections.Generic.List<string> InferenceLog =
            new System.Collections.Generic.List<string>();

        /// <summary>Trees whose name starts with this prefix are not cloned by
        /// GetInstance: the original is returned, wired to the calling controller.</summary>
        public const string RuntimePrefix = "ImmCov_";

        [HarmonyPatch(typeof(DialogueTreeController), "GetInstance")]
        static class RuntimeTreesNotCloned
        {
            /// <summary>
            /// This runs before other GetInstance prefixes. Harmony still runs the postfixes when a
            /// prefix returns false, so a tree returned here is patched too.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            static bool Prefix(DialogueTreeController __instance, Graph originalGraph, ref Graph __result)
            {
                var t = originalGraph as DialogueTreeExt;
                if (t == null || !t.name.StartsWith(RuntimePrefix, System.StringComparison.Ordinal)) return true;
                // The tree is shared rather than cloned, so each controller that asks for it takes
                // over its agent and blackboard.
                t.agent = __instance;
                t.blackboard = __instance.blackboard;
                __result = t;
                return false;
            }
        }

        [HarmonyPatch(typeof(DialogueTreeController), "GetInstance")]
        static class DialogueInstance
        {
            static void Postfix(Graph originalGraph, Graph __result)
                => Patch(originalGraph, __result);
        }

        [HarmonyPatch(typeof(GraphOwner), "GetInstance")]
        static class OwnerInstance
        {
            static void Postfix(Graph originalGraph, Graph __result)
                => Patch(originalGraph, __result);
        }

        /// <summary>
        /// Registers the branches to add to the dialogue tree of the given name.
        /// </summary>
        public static void Inject(string graphName, System.Action<DialogueTree> inject)
            => injections[graphName] = inject;

        /// <summary>Patches each graph instance once: faction inference,
        /// the Zephyrien selectors and, when solo, the registered branches.</summary>
        internal static void Patch(Graph original, Graph instance)
        {
            if (instance == null) return;
            // Past 2000 entries, entries for destroyed graphs are dropped so the set does not keep
            // every instance ever made.
            if (patched.Count > 2000) patched.RemoveWhere(g => g == null);
            // Both GetInstance patches can report the same instance. Add returns false the second
            // time, so no conditions or branches are added twice.
            if (!patched.Add(instance)) return;
            // The original's name is preferred because instances usually carry a "(Clone)" suffix.
            var name = original != null ? original.name : instance.name;
            try
            {
                var inferred = FactionInference.Patch(instance);
                if (inferred > 0)
                {
                    InferencePatches += inferred;
                    InferenceLog.Add(name + " (" + instance.GetType().Name + ")");
                    Plugin.Log.LogMessage(string.Format(
                        "[Graph] {0}: {1} faction inference(s) now include the Covenant.", name, inferred));
                }
                var zephyrien = Quests.TwoHeartsWorld.PatchZephyrienTree(instance);
                if (zephyrien > 0) Plugin.Log.LogMessage(string.Format(
                    "[Graph] {0}: {1} Zephyrien selector(s) open to the Q1 encounter.", name, zephyrien));
                // Branches go in only during solo play, and only for trees registered through
                // Inject.
                if (instance is DialogueTree tree && Plugin.Solo
                    && injections.TryGetValue(StripClone(name), out var inject))
                {
                    inject(tree);
                    Plugin.Log.LogMessage("[Dialogue] " + name + ": Covenant branches injected.");
                }
            }
            catch (System.Exception e)
            {
                // A failing graph stays in the patched set, so it is logged once and not retried.
                Plugin.Log.LogError(string.Format("[Graph] patching {0} failed: {1}", name, e));
            }
        }

        /// <summary>
        /// For example, "Tree (Clone)" becomes "Tree". The 7 is the length of "(Clone)".
        /// </summary>
        static string StripClone(string name)
            => name.EndsWith("(Clone)") ? name.Substring(0, name.Length - 7).TrimEnd() : name;
    }

    /// <summary>
    /// Adds the Covenant faction event to every condition list that tests
    /// all of the original faction events the same way.
    /// </summary>
    internal static class FactionInference
    {
        static readonly string[] Originals =
            { "nllwi4FnR0qN7968EsJ07A", "SV3XUncnQU60ozhj9xTRpg", "1tkTEWMPbEGKmWItwxy4kQ" };

        static readonly string[] Excluded = { "7011002_Neutral_FactionCommitment_Quest" };

        public static int Patch(Graph graph)
        {
            // Graphs whose name starts with an excluded prefix are never changed.
            if (graph != null && Excluded.Any(n => graph.name.StartsWith(n, System.StringComparison.Ordinal)))
                return 0;
            var patched = 0;
            foreach (var lists in graph.GetAllTasksOfType<ConditionList>())
            {
                var checks = lists.conditions.OfType<Condition_QuestEventOccured>().ToList();
                // A list that already tests the Covenant event is skipped, which keeps repeated
                // patching to one added condition.
                if (checks.Any(c => c.QuestEventRef?.EventUID == "altalix.immcov.faction")) continue;

                // An any-true list tests each faction event plainly. An all-true list tests each
                // one inverted, meaning none has occurred. The added Covenant condition copies
                // that polarity.
                var anyMode = lists.checkMode == ConditionList.ConditionsCheckMode.AnyTrueSuffice;
                // All three original events must be present with the same polarity, otherwise the
                // list is left alone.
                if (!Originals.All(uid => checks.Any(c => c.QuestEventRef?.EventUID == uid
                                                       && c.invert == !anyMode))) continue;
                lists.AddCondition(new Condition_QuestEventOccured
                {
                    QuestEventRef = new QuestEventReference { EventUID = "altalix.immcov.faction" },
                    invert = !anyMode,
                });
                patched++;
            }
            return patched;
        }
    }
}
