using System.Linq;
using ImmaculateCovenant.Quests;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using NodeCanvas.Tasks.Actions;

namespace ImmaculateCovenant.Dialogue;

/// <summary>
/// Covenant questlines inside the Immaculate's existing dialogue. We own no
/// asset. We open each camp‑fire graph and weave our own nodes into it:
///
///   * the gift choice no longer appears once we are a member;
///   * his two stranger questions are hidden once we are a member;
///   * Q0 runs from the existing "I am on a journey" node;
///   * proofs, the oath and 'Q1 Two Hearts' are offered from the root menu.
/// </summary>
internal static partial class CampDialogues
{
    // Fallback actor when the graph names none of its own.
    private const string Actor = "name_unpc_immaculate_01";

    // meta keys of statements already in the graph
    private const string WhoAreYouKey = "Neutral_SQ_Immaculate_07";
    /// <summary>
    /// These are meta keys, not visible text. The menu and node lookups match on them so that they
    /// do not depend on index positions.
    /// </summary>
    private const string MonsterKey   = "Neutral_SQ_Immaculate_06";
    private const string JourneyKey    = "Neutral_SQ_Immaculate_27";

    /// <summary>
    /// Injects into every camp-fire graph.
    /// </summary>
    public static void Register()
    {
        foreach (var camp in Camps.All)
            GraphPatcher.Inject(Camps.GraphOf(camp), Inject);
    }

    /// <summary>
    /// Hides his stranger questions once we are a member.
    /// </summary>
    private static void HideStrangerQuestions(MultipleChoiceNodeExt menu)
    {
        // Only choices with no condition are touched, so a condition that is already set is never
        // replaced.
        foreach (var c in menu.availableChoices.Where(c =>
                     c.statement != null && c.condition == null &&
                     (c.statement.meta == MonsterKey || c.statement.meta == WhoAreYouKey)))
            c.condition = new DelegateCondition
            {
                Label = "vanilla: not a member",
                Check = () => !Membership.IsMember,
            };
    }
}
