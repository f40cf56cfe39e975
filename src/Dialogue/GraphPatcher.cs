using System;
using System.Collections.Generic;
using HarmonyLib;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using UnityEngine;
using static ImmaculateCovenant.Plugin;

namespace ImmaculateCovenant.Dialogue;

/// <summary>
/// One door for every dialogue tree and talk action. Anything that needs to look at or change
/// a graph as it is instantiated registers here, so a single late pass happens after every
/// publisher's Prefix and can never stack with another with unpredictable ordering.
/// </summary>
internal static class GraphPatcher
{
  /// <summary>
  /// Instances already handled, so a graph returned again by a later GetInstance call is not
  /// patched twice.
  /// </summary>
  static readonly HashSet<Graph> patched = new();
  static readonly Dictionary<string, Action<DialogueTree>> injections = new();

  internal static int InferencePatches;
  /// <summary>Readable trail of what the inference touched, for anyone else's debugging.</summary>
  internal static readonly List<string> InferenceLog = [];

  /// <summary>Runtime trees carry this prefix and are already shaped when instantiated.</summary>
  public const string RuntimePrefix = "ImmCov_";
  /// <summary>
  /// Runs before any other Prefix; returning false skips the original clone and every later Prefix.
  /// </summary>
  [HarmonyPatch(typeof(DialogueTreeController), nameof(DialogueTreeController.GetInstance))]
  static class RuntimeTreesNotCloned
  {
    [HarmonyPriority(Priority.First)]
    static bool Prefix(DialogueTreeController __instance, Graph originalGraph, ref Graph __result)
    {
      // Runtime trees arrive fully formed, so hand them back untouched.
      if (originalGraph is not DialogueTreeExt ours || !ours.name.StartsWith(RuntimePrefix, StringComparison.Ordinal))
        return true;
      // The runtime tree is reused as is, so only its agent and blackboard are rebound to the
      // calling controller.
      ours.agent = __instance;
      ours.blackboard = __instance.blackboard;
      __result = ours;
      return false;
    }
  }

  [HarmonyPatch(typeof(DialogueTreeController), nameof(DialogueTreeController.GetInstance))]
  static class DialogueInstance
  {
    static void Postfix(Graph originalGraph, Graph __result) => Patch(originalGraph, __result);
  }

  /// <summary>BTGoTo, FSMs and some BT-hosted per-entry dialogue arrive as generic owners.</summary>
  [HarmonyPatch(typeof(GraphOwner), nameof(GraphOwner.GetInstance))]
  static class OwnerInstance
  {
    static void Postfix(Graph originalGraph, Graph __result) => Patch(originalGraph, __result);
  }

  /// <param name="original">The asset the instance was cloned from. For standalone <c>BTGoToTree</c>
  /// nodes this is the embedded BT, never the DialogueTree, so its name is the only honest link
  /// back to the original dialogue authoring.</param>
  internal static void Patch(Graph original, Graph instance)
  {
    if (instance == null)
      return;
    // Unity objects that were destroyed compare equal to null, so past 2000 entries those are
    // dropped to bound the set.
    if (patched.Count > 2000)
      patched.RemoveWhere(g => g == null);
    // Add returns false for a repeat, which makes the whole pass run at most once per instance.
    if (!patched.Add(instance))
      return;

    // The clone's own name carries "(Clone)", so the asset name is preferred when known.
    var orig = original != null ? original.name : instance.name;
    try
    {
      var inferred = FactionInference.Patch(instance);
      if (inferred > 0)
      {
        InferencePatches += inferred;
        InferenceLog.Add($"{orig} ({instance.GetType().Name})");
        Plugin.Log.LogMessage($"[Graph] {orig}: {inferred} faction inference(s) now include the Covenant.");
      }
      var zephyrienSelectors = ImmaculateCovenant.Quests.TwoHeartsWorld.PatchZephyrienTree(instance);
      if (zephyrienSelectors > 0) Plugin.Log.LogMessage($"[Graph] {orig}: {zephyrienSelectors} Zephyrien selector(s) open to the Q1 encounter.");

      // Injection keys are asset names; "Foo (Clone)" is matched under "Foo".
      if (instance is DialogueTree d && Plugin.Solo && injections.TryGetValue(StripClone(orig), out var inject))
      {
        inject(d);
        Plugin.Log.LogMessage($"[Dialogue] {orig}: Covenant branches injected.");
      }
    }
    catch (Exception e)
    {
      // A failure in one graph is logged and swallowed, so the game still receives the instance.
      Plugin.Log.LogError($"[Graph] patching {orig} failed: {e}");
    }
  }

  /// <summary>
  /// "(Clone)" is 7 characters; TrimEnd removes the space left before it.
  /// </summary>
  static string StripClone(string name) => name.EndsWith("(Clone)") ? name.Substring(0, name.Length - 7).TrimEnd() : name;

  /// <summary>
  /// A later registration for the same name replaces the earlier one.
  /// </summary>
  public static void Inject(string graphName, Action<DialogueTree> inject) => injections[graphName] = inject;
}
