/*
 * Drives the mod's dialogue graphs directly and checks the quest and event state they leave
 * behind. Init arms the test only when the command-line flag is present: it sets next to 0 and
 * hooks OnLoaded to SideLoader's post-load event. BookAndOath works through the Enmerkar camp menu
 * in order. It hands over a book proof, takes the oath, then departs on the second quest, with
 * Expect checks after each Walk. Walk moves node to node along outConnections: actions run,
 * conditions choose a branch, and each menu takes the next scripted pick.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using SideLoader;
using NodeCanvas.Framework;
using NodeCanvas.DialogueTrees;
using ImmaculateCovenant.Dialogue;
using ImmaculateCovenant.Quests;
using ImmaculateCovenant.Companion;
using UnityEngine;
using HarmonyLib;

namespace ImmaculateCovenant.Debug
{
    // ------------------------------------------------------------------
    //  Self-test, run only when the client starts with `--immcov-test`
    //  on its command line. It travels through the scenes listed in
    //  Steps. In each one it walks the camp menu's replies and checks
    //  the quests' stages and the events they set.
    // ------------------------------------------------------------------
    internal static partial class SelfTest
    {
        /// <summary>
        /// A value of -1 keeps the test off; only Init moves it to 0.
        /// </summary>
        private static int next = -1;

        public static void Init()
        {
            if (Environment.GetCommandLineArgs().Contains("--immcov-test"))
            {
                next = 0;
                // Because the subscription sits inside the flag check, a normal start never
                // attaches OnLoaded.
                SL.OnGameplayResumedAfterLoading += OnLoaded;
            }
        }

        private static void BookAndOath()
        {
            var camp = CampMenu("Enmerkar");
            // First throws if no choice has a ConditionList condition.
            var gift = camp.availableChoices.First(c => c.condition is ConditionList);
            var covenant = (MultipleChoiceNodeExt)Target(camp, "Covenant proof available");
            Log("carried lexicons: " + string.Join(", ", Lexicons.Carried(Player).Where(Lexicons.IsLexicon)
                .Select(x => $"{x.Name}={Lexicons.KindOf(x)}")));
            // Choices 2 and 4 must be available and choice 3 must not be.
            Expect(Check(covenant.availableChoices[2]) && Check(covenant.availableChoices[4])
                && !Check(covenant.availableChoices[3]),
                   "plain and Light Mender book proofs offered, no Forbidden Knowledge one");

            Walk(camp, "Covenant proof available", 4);
            Expect(RecruitmentQuest.Stage == 2 && CovenantEvents.Has("altalix.immcov.q0.task.book")
                && CovenantEvents.Has("altalix.immcov.lexicon.lightmender"), "Light Mender's Lexicon given: book task done, stage 2, kept by the Immaculate");
            Expect(!Lexicons.Has(Player, Lexicons.Kind.LightMender) && Lexicons.Has(Player, Lexicons.Kind.Plain),
                   "the Light Mender's Lexicon left the inventory, the plain one stayed");

            ExpectVisible(camp, "Covenant oath available");
            Walk(camp, "Covenant oath available", 0);
            Expect(CovenantEvents.Has("bjVloYMQxk6KXx0gph2A1Q") && CovenantEvents.Has("altalix.immcov.faction"), "Faction_Chosen + Faction_Immaculate");
            Expect(CovenantEvents.Has("P2rqNERqN0O1RhkD1ff7_w") && CovenantEvents.Has("bm3rB3abI0KFok2x5P0lrg"), "DoneQuest0 + Vendavel timer");
            Expect(RecruitmentQuest.Journal.IsCompleted, "Q0 completed");
            Expect(Player.Inventory.SkillKnowledge.IsItemLearned(8200190), "Possessed known after the oath");
            var oldFriend = Player.Inventory.QuestKnowledge.IsItemLearned(7011002)
                ? (Player.Inventory.QuestKnowledge.GetItemFromItemID(7011002) as Quest)?.GetComponent<QuestProgress>() : null;
            Log($"'Looking to the Future' known: {oldFriend != null}");
            Expect(oldFriend == null || oldFriend.IsCompleted, "'Looking to the Future' completed by the oath");

            Expect(!CheckAny(gift), "no more gifts for a member");
            Expect(camp.availableChoices.Count(c => c.condition is DelegateCondition d
                && d.Label == "vanilla: not a member" && Check(c)) == 0, "'You're a monster...' and 'Who are you?' hidden for a member");
            // Add is called on purpose; the next line expects the flag to be refused, so Has stays
            // false.
            CovenantEvents.Add("Cm_v5-h2zUexTtxQUJNNFg", 1);
            Expect(!CovenantEvents.Has("Cm_v5-h2zUexTtxQUJNNFg"), "the camp 'visited' flag is refused for a member");
            Expect(TwoHeartsQuest.Journal.IsKnown && TwoHeartsQuest.Stage == 1, "Q1 received with the oath");
            ExpectVisible(camp, "Q1 can depart");
            // Records game time just before the departure walk.
            timeBeforeTrip = EnvironmentConditions.GameTime;
            Walk(camp, "Q1 can depart", 0);
            Expect(TwoHeartsQuest.Stage == 2 && CovenantEvents.Has("altalix.immcov.q1.companion"), "Q1 stage 2, companionship on");
        }

        /// <summary>
        /// A choice with no condition counts as available; otherwise it is evaluated against the
        /// player's transform with a null blackboard.
        /// </summary>
        internal static bool CheckAny(MultipleChoiceNodeExt.Choice c) =>
            c.condition == null || c.condition.CheckCondition(Player.transform, null);

        // Runs from a node until back at the stop node: actions run,
        // conditions are evaluated, statements are said, and at every
        // menu the next pick is taken from the script.
        internal static void Walk(DialogueTree graph, Node start, Node stopAt, params int[] picks)
        {
            // Picks are used in order, one for each menu the walk meets.
            var picksLeft = new Queue<int>(picks);
            var log = new List<string>();
            Node node = start;
            // The walk stops on a null node, on reaching stopAt, or after 64 steps, so a cycle in
            // the graph cannot hang it.
            for (int guard = 0; node != null && node != stopAt && guard < 64; guard++)
            {
                // Index into outConnections; nodes that don't set it, such as actions and
                // statements, follow the first connection.
                int take = 0;
                switch (node)
                {
                    case ActionNode act when act.action is DelegateAction a:
                        log.Add("do " + a.Label);
                        a.Run(); break;
                    case ConditionNode cnd:
                        var c = cnd.condition as DelegateCondition;
                        // Only an explicit false takes branch 1. A true result, or a condition
                        // that isn't a DelegateCondition (c is null), takes branch 0.
                        take = c?.OnCheck() == false ? 1 : 0;
                        log.Add($"if {c?.Label} -> {take == 0}");
                        break;
                    case MultipleChoiceNodeExt menu:
                        // When the script runs out of picks, the message lists the menu's texts;
                        // Dequeue on the empty queue then throws.
                        Expect(picksLeft.Count > 0, "a scripted pick for menu "
                            + string.Join("/", menu.availableChoices.Select(x => x.statement.text)));
                        int pick = picksLeft.Dequeue();
                        take = pick;
                        // The pick doubles as the connection index, so choice order must match
                        // outConnections order.
                        Expect(Check(menu.availableChoices[pick]), $"pick {pick} '{menu.availableChoices[pick].statement.text}' is available");
                        log.Add("pick " + pick);
                        break;
                    case StatementNodeExt _: log.Add("say"); break;
                }
                // An index past the last connection sets node to null, which ends the walk.
                node = take < node.outConnections.Count ? node.outConnections[take].targetNode : null;
            }
            // The log ends with "back to menu" only when a non-null stopAt was reached.
            Log("walk: " + string.Join(", ", log) + (node == stopAt && stopAt != null ? " -> back to menu" : " -> end"));
        }
    }
}
