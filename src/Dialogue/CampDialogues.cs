/*
 * Adds the Covenant content to an Immaculate camp dialogue tree once its root choice menu is
 * found. Inject gates the game's gift choice, wraps reward and refusal actions so they record
 * events, hides stranger questions, and adds the recruitment, Two Hearts and Another Leash
 * branches. New nodes come from DialogueKit. Each new choice is gated by a DelegateCondition whose
 * Check reads quest or membership state, so branches appear and vanish as RecruitmentQuest,
 * TwoHeartsQuest and Membership change, with no later edit to the graph.
 */
using System;
using System.Linq;
using HarmonyLib;
using ImmaculateCovenant.Quests;
using NodeCanvas.Framework;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Tasks.Actions;
using UnityEngine;
using MultipleChoiceNodeExt = NodeCanvas.DialogueTrees.MultipleChoiceNodeExt;
using ActionTask = NodeCanvas.Framework.ActionTask;
using ConditionTask = NodeCanvas.Framework.ConditionTask;

namespace ImmaculateCovenant.Dialogue
{
    // =================================================================================
    // The dialogue that joins the game.
    //
    // Every camp Immaculate's tree gets the Covenant branches, built at runtime out of
    // the game's own nodes and hung off its root menu.
    //
    // Conditions and actions are DelegateCondition and DelegateAction: named C#
    // callbacks the vanilla graphs can call.
    // =================================================================================
    internal static partial class CampDialogues
    {
        /// <summary>
        /// Prepend compares action labels, so these labels also mark the gift and refusal actions
        /// that are already in a list and keep them from being added twice.
        /// </summary>
        public const string GiftLabel = "FI gift given";
        public const string RefusedLabel = "FI gift refused";
        /// <summary>
        /// Matched against a statement's meta to find his refusal line.
        /// </summary>
        private const string RefusedKey = "Neutral_SQ_Immaculate_17";

        // The root choice belongs to the game: our branches sit beside vanilla's.
        // A graph that lacks it is left untouched.
        private static MultipleChoiceNodeExt RootMenu(DialogueKit kit, string graph)
        {
            // Both the key and the text are passed to the lookup. A null result goes back to
            // Inject as is.
            var menu = kit.FindMenu(WhoAreYouKey, "Who are you?");
            if (menu == null)
            {
                Plugin.Log.LogWarning($"[Dialogue] {graph}: root menu not found, Covenant branches not injected.");
            }
            return menu;
        }

        private static void Inject(DialogueTree graph)
        {
            var kit = new DialogueKit(graph, Actor);
            // A missing menu stops the whole injection, including TrackGifts, which never uses the
            // menu.
            var menu = RootMenu(kit, graph.name); if (menu == null) return;

            LockGifts(menu);
            TrackGifts(kit.Graph);
            HideStrangerQuestions(menu);
            InjectRecruitment(kit, menu);
            InjectTwoHearts(kit, menu);
            Quests.AnotherLeashDialogue.InjectCamp(kit, menu);
        }

        // Gifts are closed to Covenant members, and for good once one has been
        // given or refused.
        private static void LockGifts(MultipleChoiceNodeExt menu)
        {
            // The gift choice is taken to be the first choice whose condition is neither a
            // DelegateCondition nor a ConditionList. A ConditionList gate built here, or a choice
            // added through DelegateCondition, is never picked.
            var give = menu.availableChoices.FirstOrDefault(c =>
                c.condition != null
                && !(c.condition is DelegateCondition)
                && !(c.condition is ConditionList));
            if (give == null) { Plugin.Log.LogWarning("[Dialogue] gift choice not found: gifts stay open to Covenant members."); return; }

            // AllTrueRequired keeps the game's own condition in force. For example, a member for
            // whom that condition is true still sees no gift choice, because the member check
            // fails.
            var gate = new ConditionList { checkMode = ConditionList.ConditionsCheckMode.AllTrueRequired };
            gate.AddCondition(give.condition);
            gate.AddCondition(new DelegateCondition { Label = "not a Covenant member", Check = () => !Membership.IsMember });
            gate.AddCondition(new DelegateCondition { Label = "no gift given or refused yet", Check = () => Membership.GiftsOpen });
            // The choice object stays in place and only its condition is swapped, so its
            // connection index and target are unchanged.
            give.condition = gate;
        }

        // Records a gift at every reward action, and a refusal at the action that
        // follows his refusal line, where the camp has one.
        private static void TrackGifts(DialogueTree graph)
        {
            // Contains also looks inside nested ActionLists, so a reward buried in a list still
            // counts. Every matching node gets its own gift action.
            foreach (var reward in graph.allNodes.OfType<ActionNode>().ToList())
            {
                if (Contains(reward.action, "GiveReward"))
                {
                    Prepend(reward, GiftLabel, () => CovenantEvents.Add("altalix.immcov.fi.gift", 1));
                }
            }
            var refused = graph.allNodes.OfType<StatementNodeExt>()
                .FirstOrDefault(n => n.statement?.meta == RefusedKey);
            // The refusal is only recorded when the line has exactly one outgoing connection and
            // that connection leads straight to an ActionNode. Any other shape is logged and left
            // alone.
            if (refused != null && refused.outConnections.Count == 1
                && refused.outConnections[0].targetNode is ActionNode after)
            {
                Prepend(after, RefusedLabel, () => CovenantEvents.Add("altalix.immcov.fi.refused", 1));
            }
            else
            {
                Plugin.Log.LogMessage($"[Dialogue] {graph.name}: no 'You are considerate' refusal in this camp.");
            }
        }

        /// <summary>
        /// Matches on the simple type name only and searches ActionLists recursively, so a list
        /// nested at any depth is searched.
        /// </summary>
        private static bool Contains(ActionTask action, string typeName)
        {
            if (action == null) return false;
            if (action.GetType().Name == typeName) return true;
            return action is ActionList list && list.actions.Any(a => Contains(a, typeName));
        }

        /// <summary>
        /// Ensures the labelled callback runs before the node's existing action, and can be called
        /// again on the same node without adding a duplicate.
        /// </summary>
        internal static void Prepend(ActionNode node, string label, Action run)
        {
            var added = new DelegateAction { Label = label, Run = run };
            // An existing list gets the new action at index 0, unless a DelegateAction with the
            // same label is already there. In that case nothing changes.
            if (node.action is ActionList list)
            {
                if (!list.actions.OfType<DelegateAction>().Any(d => d.Label == label))
                {
                    list.actions.Insert(0, added);
                }
                return;
            }
            // A single action is wrapped in a sequential list with the callback first. A later
            // call then reaches the list branch, where the label check applies.
            var combined = new ActionList { executionMode = ActionList.ActionsExecutionMode.ActionsRunInSequence };
            combined.actions.Add(added);
            combined.actions.Add(node.action);
            node.action = combined;
        }

        // The offer is made after his answer about the journey.
        private static void InjectRecruitment(DialogueKit kit, MultipleChoiceNodeExt menu)
        {
            var journey = kit.Graph.allNodes.OfType<StatementNodeExt>()
                .FirstOrDefault(n => n.statement?.meta == JourneyKey);
            // The rewiring below assumes one successor. With zero or several, the offer is
            // skipped, but the proof, oath and later choices are still added.
            if (journey == null || journey.outConnections.Count != 1)
            {
                Plugin.Log.LogWarning($"[Dialogue] {kit.Graph.name}: his 'I am on a journey' answer not found, Q0 cannot be offered.");
            }
            else
            {
                // The old target is saved before its connection is removed, so declining the offer
                // still continues the conversation where the game would have gone.
                var next = journey.outConnections[0].targetNode;
                var offer = kit.Choices("Tell me how I can help.", "I wish you well on your journey.");
                kit.Graph.ConnectNodes(offer, kit.Chain(
                    kit.Act("Q0 offer", RecruitmentQuest.Offer),
                    kit.Lines(menu, "Help? ...You would help one of my kind? Then show me you mean it. Any one of these will do.",
                        "Bring me three Thorny Cartilage. The Scourge keeps tearing at me, and I mend what it tears.",
                        "Or carry its mark yourself: let enough of the Corruption into you that I can smell it on your breath, and come back standing.",
                        "Or bring me a book. A real one, made for the hands of mages. Words are the only thing I have ever been able to keep.")), 0);
                kit.Graph.ConnectNodes(offer, next, 1);
                // The first choice repeats the CanBeOffered check, so it hides itself when the
                // offer is unavailable. The second choice is ungated and always leads on to the
                // old successor.
                offer.availableChoices[0].condition = new DelegateCondition { Label = "Covenant offer available", Check = () => RecruitmentQuest.CanBeOffered };
                // Removing the old link before chaining the branch leaves the journey line with a
                // single outgoing connection, to the branch.
                kit.Graph.RemoveConnection(journey.outConnections[0], true);
                kit.Chain(journey, kit.Branch("Q0 can be offered", () => RecruitmentQuest.CanBeOffered, offer, next));
            }

            // The count is only used in the choice text here. HasCartilage decides what is
            // actually required, so the two must be changed together.
            const int Cartilage = 3;
            var proof = kit.Choices(
                $"(Give {Cartilage} Thorny Cartilage) For your wounds.",
                "I carry the Scourge in my own flesh. Look.",
                $"(Give a Lexicon) Here. Something to read.",
                "(Give your enchanted Lexicon) Here. Something to read.",
                "(Give the Light Mender's Lexicon) Here. Something to read.",
                "I am not ready yet.");
            var pleased = kit.Lines(menu, "That is enough. More than most of your kind would ever do for mine.");
            // Connection indices 0 to 4 follow the order of the choice texts above. Each proof
            // runs its quest action, then its own lines, then the shared pleased line, which leads
            // back to the menu.
            kit.Graph.ConnectNodes(proof, kit.Chain(kit.Act("Q0 cartilage", RecruitmentQuest.ProveWithCartilage),
                kit.Lines(pleased, "Thank you. It will not close the wound, but it will keep it from spreading.")), 0);
            kit.Graph.ConnectNodes(proof, kit.Chain(kit.Act("Q0 mark", RecruitmentQuest.ProveWithMark),
                kit.Lines(pleased, "Yes... I smell it. You walked into the rot and came back out. Most humans would have run.")), 1);
            kit.Graph.ConnectNodes(proof, kit.Chain(kit.Act("Q0 book", () => RecruitmentQuest.ProveWithBook(Quests.Lexicons.Kind.Plain)),
                kit.Lines(pleased, "A mage's book. The runes sit in neat little rows, like soldiers. I will learn them, slowly. Thank you.")), 2);
            kit.Graph.ConnectNodes(proof, kit.Chain(kit.Act("Q0 book forbidden", () => RecruitmentQuest.ProveWithBook(Quests.Lexicons.Kind.ForbiddenKnowledge)),
                kit.Lines(pleased,
                    "Ha. You carved a door into this book so that a little of the rot could come through. My kind breathe it without trying. Humans make such complicated locks for such simple rooms.",
                    "I will keep it anyway. I want to understand your runes, not just your rot.")), 3);
            kit.Graph.ConnectNodes(proof, kit.Chain(kit.Act("Q0 book light mender", () => RecruitmentQuest.ProveWithBook(Quests.Lexicons.Kind.LightMender)),
                kit.Lines(pleased,
                    "Hss-! It bites. There is a storm folded in these pages, and it remembers what I am.",
                    "...No. Do not take it back. I want to know why it hurts. I will keep it.")), 4);
            kit.Graph.ConnectNodes(proof, menu, 5);
            // The conditions are set by index, so they must stay in step with the text order
            // passed to Choices.
            proof.availableChoices[0].condition = new DelegateCondition { Label = "Q0 has cartilage", Check = () => RecruitmentQuest.HasCartilage };
            proof.availableChoices[1].condition = new DelegateCondition { Label = "Q0 bears the mark", Check = () => RecruitmentQuest.BearsTheMark };
            proof.availableChoices[2].condition = new DelegateCondition { Label = "Q0 has a lexicon", Check = () => RecruitmentQuest.HasBook(Quests.Lexicons.Kind.Plain) };
            proof.availableChoices[3].condition = new DelegateCondition { Label = "Q0 has a forbidden lexicon", Check = () => RecruitmentQuest.HasBook(Quests.Lexicons.Kind.ForbiddenKnowledge) };
            proof.availableChoices[4].condition = new DelegateCondition { Label = "Q0 has the light mender's lexicon", Check = () => RecruitmentQuest.HasBook(Quests.Lexicons.Kind.LightMender) };
            // The proof menu is only offered while RecruitmentQuest.AwaitingProof holds.
            kit.AddChoice(menu, "About what you asked of me: I have something to show you.", "Covenant proof available",
                () => RecruitmentQuest.AwaitingProof, proof);

            var invitation = kit.Choices("Yes, I have a good feeling about this.", "I am not ready to get involved.");
            // The music node is chained between the swear action and his reply, so the theme
            // starts after the oath has been sworn and before he answers.
            var joyfulTheme = kit.Graph.AddNode<ActionNode>();
            joyfulTheme.action = new StartMusicEvent { Music = GlobalAudioManager.Sounds.HappyDosojinDance };
            kit.Graph.ConnectNodes(invitation, kit.Chain(kit.Act("Q0 swear", RecruitmentQuest.Swear),
                joyfulTheme,
                kit.Lines(menu, "Then we walk together, whatever your face looks like. Thank you, friend.",
                    "I have heard you humans speak of 'the vitals': health, stamina, mana, as if a body were a ledger. I would like to see your Chersonese through your eyes, and talk about these things with your wise ones. Will you walk it with me?")), 0);
            // Declining the invitation goes back to the root menu without calling Swear, so the
            // oath choice stays available while CanSwear holds.
            kit.Graph.ConnectNodes(invitation, menu, 1);

            // The oath flow is his request, then the player's thought, then the invitation choice.
            kit.AddChoice(menu, "Do you need additional assistance?", "Covenant oath available", () => RecruitmentQuest.CanSwear,
                kit.Chain(kit.Say("In fact, I would have the use of a partner in my travels across Aurai. This is no small task I am asking of you, though. Are you sure you want to join me in the journey?"),
                    kit.Think("(This is a turning point in my life... <color=#00CCFF><b>Am I certain</b></color> I wish to join this Immaculate in its journey?)"), invitation));
        }

        private static void InjectTwoHearts(DialogueKit kit, MultipleChoiceNodeExt menu)
        {
            // Choice 0 runs Depart and ends there, with no lines after it. Choice 1 returns to the
            // menu after his reply.
            var prepared = kit.Choices("Let's go. I'll show you what a human sees there.", "Not yet. I have things to settle first.");
            kit.Graph.ConnectNodes(prepared, kit.Act("Q1 depart", TwoHeartsQuest.Depart), 0);
            kit.Graph.ConnectNodes(prepared, kit.Lines(menu, "The road will wait. So will I."), 1);
            kit.AddChoice(menu, "About the Chersonese...", "Q1 can depart", () => TwoHeartsQuest.CanDepart,
                kit.Lines(prepared, "The Chersonese. Salt wind, old ruins, people who still remember the sea. I want to see it beside you, not hiding in a cave. Shall we go?"));

            // A member may still hand over the Light Mender's Lexicon once.
            kit.AddChoice(menu, "(Give the Light Mender's Lexicon) Here. Something to read.", "give light mender",
                () => Membership.IsMember && !CovenantEvents.Has("altalix.immcov.lexicon.lightmender")
                    && RecruitmentQuest.HasBook(Quests.Lexicons.Kind.LightMender),
                kit.Chain(kit.Act("give light mender", () =>
                {
                    // Availability is checked again at the moment of giving. The event is only
                    // recorded if Take succeeds, so the choice stays offered until the book has
                    // really been taken.
                    if (RecruitmentQuest.HasBook(Quests.Lexicons.Kind.LightMender)
                        && Quests.Lexicons.Take(CharacterManager.Instance.GetFirstLocalCharacter(), Quests.Lexicons.Kind.LightMender))
                    {
                        CovenantEvents.Add("altalix.immcov.lexicon.lightmender", 1);
                    }
                }),
                kit.Lines(menu, "Hss-! It bites. There is a storm folded in these pages, and it remembers what I am.",
                    "...No. Do not take it back. I want to know why it hurts. I will keep it.")));

            // The two "You made it back." choices differ only in the Failed test, so at most one
            // of them is shown at a time. Both call Finish, and each has its own lines.
            kit.AddChoice(menu, "You made it back.", "Q1 can finish", () => TwoHeartsQuest.CanFinish && !TwoHeartsQuest.Failed,
                kit.Chain(kit.Act("Q1 finish", TwoHeartsQuest.Finish),
                    kit.Lines(menu, "Two hearts, they say. One for the Scourge, one I chose. Today the second one was louder. Thank you.")));
            kit.AddChoice(menu, "You made it back.", "Q1 can finish (lost)", () => TwoHeartsQuest.CanFinish && TwoHeartsQuest.Failed,
                kit.Chain(kit.Act("Q1 finish (lost)", TwoHeartsQuest.Finish),
                    kit.Lines(menu, "I woke on the cold ground, alone. The Scourge closed my wounds, as it always does. It did not ask me first.",
                        "No matter. We will walk together again, I think. Our road is longer than this one.")));
        }
    }
}
