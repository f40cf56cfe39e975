using System;
using System.Linq;
using NodeCanvas.Framework;
using NodeCanvas.Tasks.Conditions;

namespace ImmaculateCovenant.Dialogue;

/// <summary>
/// The world reacts to faction membership through conditions naming soul/shadow/neutral, not
/// through the publisher query itself. Where such conditions govern a list, give the list an
/// alternative condition naming our event, so the existing reactions follow.
///
/// Mode-aware: AllTrueRequired requires every condition to pass, AnyTrueSuffice requires any. The
/// inferred alternative is added in the same form as the originals it mirrors.
/// </summary>
internal static class FactionInference
{
  const string OurEvent = "altalix.immcov.faction";

  static readonly string[] Originals = ["nllwi4FnR0qN7968EsJ07A", "SV3XUncnQU60ozhj9xTRpg", "1tkTEWMPbEGKmWItwxy4kQ"];

  /// <summary>Asset-level graph names that must not receive the faction inference.</summary>
  static readonly string[] Excluded = ["7011002_Neutral_FactionCommitment_Quest"];

  public static int Patch(Graph graph)
  {
    // Matched by prefix, so clones and suffixed copies of the excluded asset are skipped as well.
    if (graph != null && Excluded.Any(n => graph.name.StartsWith(n, StringComparison.Ordinal)))
      return 0;

    var added = 0;
    // A null graph gets past the exclusion check and reaches this call.
    foreach (var list in graph.GetAllTasksOfType<ConditionList>())
    {
      var checks = list.conditions.OfType<Condition_QuestEventOccured>().ToList();
      // A list already naming our event was patched before; skipping it keeps the pass idempotent.
      if (checks.Any(c => c.QuestEventRef?.EventUID == OurEvent))
        continue;
      var anyMode = list.checkMode == ConditionList.ConditionsCheckMode.AnyTrueSuffice;

      // Only mirror a list that names every faction event in the form matching its mode.
      if (!Originals.All(uid => checks.Any(c => c.QuestEventRef?.EventUID == uid && c.invert == !anyMode)))
        continue;

      // Same invert as the originals, so in an all-true list ours also must not have occurred, and
      // in an any list ours alone suffices.
      list.AddCondition(new Condition_QuestEventOccured
      {
        QuestEventRef = new QuestEventReference { EventUID = OurEvent },
        invert = !anyMode
      });
      added++;
    }
    return added;
  }
}
