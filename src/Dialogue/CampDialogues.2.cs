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
internal static class CampDialogues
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
        foreach (var graph in Camps.All)
            GraphPatcher.Inject(Camps.GraphOf(graph), Inject);
    }

    /// <summary>The root menu of the greeting, found by its 'Who are you?' choice.</summary>
    private static MultipleChoiceNodeExt RootMenu(DialogueKit kit, string graph)
    {
        var menu = kit.FindMenu(WhoAreYouKey, "Who are you?");
        if (menu == null) Plugin.Log.LogWarning($"[Dialogue] {graph}: root menu not found, Covenant branches not injected.");
        return menu;
    }

    private static void Inject(DialogueTree graph)
    {
        var kit  = new DialogueKit(graph, Actor);
        var menu = RootMenu(kit, graph.name);
        // Without the root menu, nothing at all is injected into this graph.
        if (menu == null) return;

        LockGifts(menu);
        HideStrangerQuestions(menu);
        InjectRecruitment(kit, menu);
        InjectTwoHearts(kit, menu);
        AnotherLeashDialogue.InjectCamp(kit, menu);
    }

    /// <summary>
    /// While we are a Covenant member the gift choice does not appear at all.
    /// </summary>
    private static void LockGifts(MultipleChoiceNodeExt menu)
    {
        // Picks the vanilla gift choice as the one whose condition is neither a DelegateCondition
        // nor a ConditionList. Our own choices carry DelegateConditions, and an already-wrapped
        // gift holds a ConditionList, so neither is picked up here.
        var gift = menu.availableChoices.FirstOrDefault(c =>
            c.condition != null && c.condition is not DelegateCondition
                                && c.condition is not ConditionList);
        if (gift == null)
        {
            Plugin.Log.LogWarning("[Dialogue] gift choice not found: gifts stay open to Covenant members.");
            return;
        }
        // AllTrueRequired keeps the game's own gift rule and adds the membership check on top of
        // it. The gift shows only when both pass.
        var wrapped = new ConditionList { checkMode = ConditionList.ConditionsCheckMode.AllTrueRequired };
        wrapped.AddCondition(gift.condition);
        wrapped.AddCondition(new DelegateCondition
        {
            Label = "not a Covenant member",
            Check = () => !Membership.IsMember,
        });
        gift.condition = wrapped;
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

    private static void InjectRecruitment(DialogueKit kit, MultipleChoiceNodeExt menu)
    {
        // Q0 runs from the existing 'I am on a journey' answer: a branch after
        // it leads to our offer, in front of his own 'Bye' node, when Q0 can be
        // offered, and straight to 'Bye' otherwise.
        var journeyStatement = kit.Graph.allNodes.OfType<StatementNodeExt>()
            .FirstOrDefault(n => n.statement?.meta == JourneyKey);
        // The answer must have exactly one outgoing link, because that single target is taken as
        // his 'Bye' node. With none, or more than one, Q0 is not wired in.
        if (journeyStatement == null || journeyStatement.outConnections.Count != 1)
        {
            Plugin.Log.LogWarning($"[Dialogue] {kit.Graph.name}: his 'I am on a journey' answer not found, Q0 cannot be offered.");
        }
        else
        {
            var toBye = journeyStatement.outConnections[0].targetNode;
            var offer = kit.Choices("Tell me how I can help.", "I wish you well on your journey.");
            kit.Graph.ConnectNodes(offer, kit.Chain(
                kit.Act("Q0 offer", RecruitmentQuest.Offer),
                kit.Lines(menu,
                    "Help? ...You would help one of my kind? Then show me you mean it. Any one of these will do.",
                    "Bring me three Thorny Cartilage. The Scourge keeps tearing at me, and I mend what it tears.",
                    "Or carry its mark yourself: let enough of the Corruption into you that I can smell it on your breath, and come back standing.",
                    "Or bring me a book. A real one, made for the hands of mages. Words are the only thing I have ever been able to keep.")), 0);
            // The second choice goes straight to 'Bye'. It has no condition, so the player can
            // always decline.
            kit.Graph.ConnectNodes(offer, toBye, 1);
            offer.availableChoices[0].condition = new DelegateCondition
            {
                Label = "Covenant offer available",
                Check = () => RecruitmentQuest.CanBeOffered,
            };
            // The old link is removed before the branch is chained on, so the answer leads only
            // through the branch and never straight to 'Bye' as well.
            kit.Graph.RemoveConnection(journeyStatement.outConnections[0], true);
            kit.Chain(journeyStatement, kit.Branch("Q0 can be offered", () => RecruitmentQuest.CanBeOffered, offer, toBye));
        }

        // The order of these texts must match the slots 0 to 5 used by the ConnectNodes calls and
        // the conditions below. The last choice has no condition and always returns to the menu.
        var back   = kit.Choices("(Give 3 Thorny Cartilage) For your wounds.",
                                 "I carry the Scourge in my own flesh. Look.",
                                 "(Give a Lexicon) Here. Something to read.",
                                 "(Give your enchanted Lexicon) Here. Something to read.",
                                 "(Give the Light Mender's Lexicon) Here. Something to read.",
                                 "I am not ready yet.");
        // All five proofs end on this shared line, which then returns to the root menu.
        var thanks = kit.Lines(menu, "That is enough. More than most of your kind would ever do for mine.");

        kit.Graph.ConnectNodes(back, kit.Chain(kit.Act("Q0 cartilage", RecruitmentQuest.ProveWithCartilage),
            kit.Lines(thanks, "Thank you. It will not close the wound, but it will keep it from spreading.")), 0);
        kit.Graph.ConnectNodes(back, kit.Chain(kit.Act("Q0 mark", RecruitmentQuest.ProveWithMark),
            kit.Lines(thanks, "Yes... I smell it. You walked into the rot and came back out. Most humans would have run.")), 1);
        kit.Graph.ConnectNodes(back, kit.Chain(kit.Act("Q0 book", () => RecruitmentQuest.ProveWithBook(Lexicons.Kind.Plain)),
            kit.Lines(thanks, "A mage's book. The runes sit in neat little rows, like soldiers. I will learn them, slowly. Thank you.")), 2);
        kit.Graph.ConnectNodes(back, kit.Chain(kit.Act("Q0 book forbidden", () => RecruitmentQuest.ProveWithBook(Lexicons.Kind.ForbiddenKnowledge)),
            kit.Lines(thanks,
                "Ha. You carved a door into this book so that a little of the rot could come through. My kind breathe it without trying. Humans make such complicated locks for such simple rooms.",
                "I will keep it anyway. I want to understand your runes, not just your rot.")), 3);
        kit.Graph.ConnectNodes(back, kit.Chain(kit.Act("Q0 book light mender", () => RecruitmentQuest.ProveWithBook(Lexicons.Kind.LightMender)),
            kit.Lines(thanks,
                "Hss-! It bites. There is a storm folded in these pages, and it remembers what I am.",
                "...No. Do not take it back. I want to know why it hurts. I will keep it.")), 4);
        kit.Graph.ConnectNodes(back, menu, 5);
        // Each condition is set by index and must stay aligned with the choice texts above. A
        // choice shows only while its proof can be made.
        back.availableChoices[0].condition = new DelegateCondition { Label = "Q0 has cartilage",      Check = () => RecruitmentQuest.HasCartilage };
        back.availableChoices[1].condition = new DelegateCondition { Label = "Q0 bears the mark",      Check = () => RecruitmentQuest.BearsTheMark };
        back.availableChoices[2].condition = new DelegateCondition { Label = "Q0 has a lexicon",  Check = () => RecruitmentQuest.HasBook(Lexicons.Kind.Plain) };
        back.availableChoices[3].condition = new DelegateCondition { Label = "Q0 has a forbidden lexicon", Check = () => RecruitmentQuest.HasBook(Lexicons.Kind.ForbiddenKnowledge) };
        back.availableChoices[4].condition = new DelegateCondition { Label = "Q0 has the light mender's lexicon", Check = () => RecruitmentQuest.HasBook(Lexicons.Kind.LightMender) };
        kit.AddChoice(menu, "About what you asked of me: I have something to show you.", "Covenant proof available", () => RecruitmentQuest.AwaitingProof, back);

        // The oath. Only when he is free to ask after it.
        var oath = kit.Choices("Yes, I have a good feeling about this.", "I am not ready to get involved.");
        // This is a plain NodeCanvas action, not a DelegateAction, so the HostOnly gate does not
        // apply to it.
        var jingle = kit.Graph.AddNode<ActionNode>();
        jingle.action = new StartMusicEvent { Music = (GlobalAudioManager.Sounds)45 };

        kit.Graph.ConnectNodes(oath, kit.Chain(kit.Act("Q0 swear", RecruitmentQuest.Swear),
            jingle,
            kit.Lines(menu, "Then we walk together, whatever your face looks like. Thank you, friend.",
                "I have heard you humans speak of 'the vitals': health, stamina, mana, as if a body were a ledger. I would like to see your Chersonese through your eyes, and talk about these things with your wise ones. Will you walk it with me?")), 0);
        kit.Graph.ConnectNodes(oath, menu, 1);

        kit.AddChoice(menu, "Do you need additional assistance?", "Covenant oath available", () => RecruitmentQuest.CanSwear,
            kit.Chain(
                kit.Say("In fact, I would have the use of a partner in my travels across Aurai. This is no small task I am asking of you, though. Are you sure you want to join me in the journey?"),
                kit.Think("(This is a turning point in my life... <color=#00CCFF><b>Am I certain</b></color> I wish to join this Immaculate in its journey?)"),
                oath));
    }

    private static void InjectTwoHearts(DialogueKit kit, MultipleChoiceNodeExt menu)
    {
        var depart = kit.Choices("Let's go. I'll show you what a human sees there.", "Not yet. I have things to settle first.");
        kit.Graph.ConnectNodes(depart, kit.Act("Q1 depart", TwoHeartsQuest.Depart), 0);
        kit.Graph.ConnectNodes(depart, kit.Lines(menu, "The road will wait. So will I."), 1);
        kit.AddChoice(menu, "About the Chersonese...", "Q1 can depart", () => TwoHeartsQuest.CanDepart,
            kit.Lines(depart, "The Chersonese. Salt wind, old ruins, people who still remember the sea. I want to see it beside you, not hiding in a cave. Shall we go?"));

        // The Light Mender's Lexicon stays givable once we are a member, as its
        // own choice in the menu, until he has it.
        kit.AddChoice(menu, "(Give the Light Mender's Lexicon) Here. Something to read.", "give light mender", () =>
            Membership.IsMember && !CovenantEvents.Has("altalix.immcov.lexicon.lightmender")
                               && RecruitmentQuest.HasBook(Lexicons.Kind.LightMender),
            kit.Chain(
                kit.Act("give light mender", () =>
                {
                    // The book is checked again when the node runs, because it may be gone since
                    // the menu was shown. The event is recorded only if Take succeeds, and once it
                    // is recorded the menu choice no longer appears.
                    if (RecruitmentQuest.HasBook(Lexicons.Kind.LightMender) &&
                        Lexicons.Take(global::CharacterManager.Instance.GetFirstLocalCharacter(), Lexicons.Kind.LightMender))
                        CovenantEvents.Add("altalix.immcov.lexicon.lightmender", 1);
                }),
                kit.Lines(menu,
                    "Hss-! It bites. There is a storm folded in these pages, and it remembers what I am.",
                    "...No. Do not take it back. I want to know why it hurts. I will keep it.")));

        // The two 'You made it back.' choices differ only by Failed, so at most one of them shows
        // at a time.
        kit.AddChoice(menu, "You made it back.", "Q1 can finish", () => TwoHeartsQuest.CanFinish && !TwoHeartsQuest.Failed,
            kit.Chain(kit.Act("Q1 finish", TwoHeartsQuest.Finish),
                      kit.Lines(menu, "Two hearts, they say. One for the Scourge, one I chose. Today the second one was louder. Thank you.")));
        kit.AddChoice(menu, "You made it back.", "Q1 can finish (lost)", () => TwoHeartsQuest.CanFinish && TwoHeartsQuest.Failed,
            kit.Chain(kit.Act("Q1 finish (lost)", TwoHeartsQuest.Finish),
                      kit.Lines(menu, "I woke on the cold ground, alone. The Scourge closed my wounds, as it always does. It did not ask me first.",
                                      "No matter. We will walk together again, I think. Our road is longer than this one.")));
    }
}
