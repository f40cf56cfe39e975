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
    internal static class SelfTest
    {
        internal static string Prefix = "immcov-test: ";

        private static bool started;

        // (scene, steps of that scene, scene to travel to afterwards)
        private static readonly (string, Action[], string)[] Steps =
        {
            ("EmercarDungeonsSmall", new Action[] { Recruitment, BookAndOath }, null),
            ("ChersoneseNewTerrain", new Action[] { Companionship }, "Berg"),
            ("Berg", new Action[] { SceneBehaviours }, "EmercarDungeonsSmall"),
            ("EmercarDungeonsSmall", new Action[] { Return }, null),
        };
        private static int next = -1;
        private static double timeBeforeTrip;

        public static void Init()
        {
            // Without the switch, next stays at -1 and the handler is never subscribed, so the
            // test costs nothing in a normal game.
            if (Environment.GetCommandLineArgs().Contains("--immcov-test"))
            {
                next = 0;
                SL.OnGameplayResumedAfterLoading += OnLoaded;
            }
        }

        private static void OnLoaded()
        {
            // A negative index means the test is off or has failed, and an index past the end
            // means it is finished. In both cases later loads are ignored.
            if (next < 0 || next >= Steps.Length)
                return;
            // The first load only travels to the first scene.
            if (!started)
            {
                started = true;
                Plugin.Instance.StartCoroutine(TravelLater(Steps[0].Item1));
                return;
            }
            if (SceneManagerHelper.ActiveSceneName != Steps[next].Item1)
                return;
            // Each matching scene load starts one step group and moves the cursor on. Loading a
            // scene that is not the expected one does nothing, which lets the intermediate load
            // screens pass.
            Plugin.Instance.StartCoroutine(RunLater(next));
            next++;
        }

        private static IEnumerator TravelLater(string scene)
        {
            yield return new WaitForSecondsRealtime(6f);
            Log("travel to " + scene);
            NetworkLevelLoader.Instance.LoadLevel(scene, 0, 1.5f, false);
        }

        private static IEnumerator RunLater(int i)
        {
            // Past the fade and the load screen.
            yield return new WaitForSecondsRealtime(4f);
            var (scene, steps, then) = Steps[i];
            foreach (var step in steps)
            {
                try
                {
                    Log($"step {i + 1}/{Steps.Length} {step.Method.Name} in {scene}");
                    step();
                }
                // Fail only the test phase, never the game.
                catch (Exception e) { next = -1; Plugin.Log.LogError("immcov-test: FAILED " + e.Message + Environment.NewLine + e.StackTrace); yield break; }
                // Give the game time to settle before the next step.
                yield return new WaitForSecondsRealtime(2f);
            }
            // The last group logs completion instead of travelling. A group whose next scene is
            // null, such as the first one, makes no trip, so BookAndOath's dialogue must bring the
            // load of the Chersonese scene itself.
            if (i == Steps.Length - 1)
                Log("done");
            else if (then != null)
                Plugin.Instance.StartCoroutine(TravelLater(then));
        }

        private static Character Player => CharacterManager.Instance.GetFirstLocalCharacter();

        // ---------------- the individual checks ----------------

        private static void Recruitment()
        {
            Expect(RecruitmentQuest.Journal.Built && TwoHeartsQuest.Journal.Built, "quest templates built");
            Expect(ResourcesPrefabManager.Instance.GetItemPrefab(-71100) is Quest, $"quest prefab {-71100}");

            var events = QuestEventManager.Instance;
            // Clears every quest event this test checks, so each run starts as a non-member with
            // no quest, whatever save it was started from.
            foreach (var e in new[] { "bjVloYMQxk6KXx0gph2A1Q", "nllwi4FnR0qN7968EsJ07A", "SV3XUncnQU60ozhj9xTRpg",
                                     "1tkTEWMPbEGKmWItwxy4kQ", "TSqqSaAA-kekbG6ml8yQ6Q",
                                     "altalix.immcov.faction", "altalix.immcov.q0.stage", "altalix.immcov.q0.task.book",
                                     "altalix.immcov.lexicon.lightmender", "altalix.immcov.lexicon.forbidden",
                                     "altalix.immcov.q1.stage", "altalix.immcov.q1.companion", "altalix.immcov.q1.failed",
                                     "P2rqNERqN0O1RhkD1ff7_w", "HbTd6ustoU-VhQeidJcAEw", "MTRMDD0o0UGhfrQ4-pRNYw" }
                                     .Concat(Membership.Locked))
                events.RemoveEvent(e, true);
            // Sets this event only when it is missing, so a save that already has a count keeps
            // it.
            if (!CovenantEvents.Has("ZYzrMi1skUiJ4BgXXQ3sfw"))
                CovenantEvents.Add("ZYzrMi1skUiJ4BgXXQ3sfw", 1);
            foreach (var l in Lexicons.Carried(Player).Where(Lexicons.IsLexicon).ToList())
                ItemManager.Instance.DestroyItem(l.UID);

            var camp = CampMenu("Enmerkar");
            Log("menu = " + string.Join(" | ", camp.availableChoices.Select(c => c.statement.text)));
            // Choices and out-connections are matched by index. If the injection added one without
            // the other, every Target lookup below would go to the wrong branch.
            Expect(camp.availableChoices.Count == camp.outConnections.Count, "menu choices match connections");
            var wrapped = camp.availableChoices.FirstOrDefault(c => c.condition is ConditionList);
            Expect(wrapped != null, "gift choice wrapped with the membership lock");

            Expect(CheckAny(wrapped), "gifts offered before the oath");
            ExpectVisible(camp);
            Expect(camp.availableChoices.Count(c => c.condition is DelegateCondition d
                && d.Label == "vanilla: not a member" && Check(c)) == 2, "'You're a monster...' and 'Who are you?' offered before the oath");

            // Receiving the quest through 'Who are you?'.
            int who = camp.availableChoices.FindIndex(c => c.statement.text == "Who are you?");
            // Picks 1 and then 0 answer the two menus met while going through 'Who are you?'.
            Walk((DialogueTree)camp.graph, camp.outConnections[who].targetNode, camp, 1, 0);
            Expect(RecruitmentQuest.Stage == 1 && RecruitmentQuest.Journal.IsKnown, "Q0 offered and received");

            ExpectVisible(camp, "Covenant proof available");
            var covenant = (MultipleChoiceNodeExt)Target(camp, "Covenant proof available");
            // Index 2 is the plain-book proof, 3 the Forbidden Knowledge one and 4 the Light
            // Mender one, as BookAndOath's expectations show.
            Expect(!Check(covenant.availableChoices[2]) && !Check(covenant.availableChoices[4]),
                   "no book proof without a lexicon");
            // Gives the player two lexicons for the next step, which expects the plain and Light
            // Mender proofs to become available from them.
            Player.Inventory.ReceiveItemReward(5100500, 1, false);
            Player.Inventory.ReceiveItemReward(5100510, 1, false);
        }

        private static void BookAndOath()
        {
            var camp = CampMenu("Enmerkar");
            var wrapped = camp.availableChoices.First(c => c.condition is ConditionList);
            var covenant = (MultipleChoiceNodeExt)Target(camp, "Covenant proof available");
            Log("carried lexicons: " + string.Join(", ", Lexicons.Carried(Player).Where(Lexicons.IsLexicon)
                .Select(x => $"{x.Name}={Lexicons.KindOf(x)}")));
            Expect(Check(covenant.availableChoices[2]) && Check(covenant.availableChoices[4])
                && !Check(covenant.availableChoices[3]),
                   "plain and Light Mender book proofs offered, no Forbidden Knowledge one");

            // Pick 4 hands over the Light Mender's Lexicon, so the plain one must stay in the
            // inventory.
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

            Expect(!CheckAny(wrapped), "no more gifts for a member");
            Expect(camp.availableChoices.Count(c => c.condition is DelegateCondition d
                && d.Label == "vanilla: not a member" && Check(c)) == 0, "'You're a monster...' and 'Who are you?' hidden for a member");
            // Tries to set the flag and then checks that it is absent, which shows that adding it
            // is refused for a member rather than never attempted.
            CovenantEvents.Add("Cm_v5-h2zUexTtxQUJNNFg", 1);
            Expect(!CovenantEvents.Has("Cm_v5-h2zUexTtxQUJNNFg"), "the camp 'visited' flag is refused for a member");
            Expect(TwoHeartsQuest.Journal.IsKnown && TwoHeartsQuest.Stage == 1, "Q1 received with the oath");
            ExpectVisible(camp, "Q1 can depart");
            // The game time is stored before departure so that Companionship, in the next scene,
            // can measure the trip. It expects at least 47 in-game hours.
            timeBeforeTrip = EnvironmentConditions.GameTime;
            Walk(camp, "Q1 can depart", 0);
            Expect(TwoHeartsQuest.Stage == 2 && CovenantEvents.Has("altalix.immcov.q1.companion"), "Q1 stage 2, companionship on");
        }

        private static void Companionship()
        {
            var hours = EnvironmentConditions.GameTime - timeBeforeTrip;
            Expect(hours >= 47, $"the trip from Enmerkar took {hours:0} h");
            Expect(FiCompanion.Current != null, "the Immaculate walks beside the player");

            TwoHeartsQuest.Sail();
            Expect(TwoHeartsQuest.Stage == 3 && !CovenantEvents.Has("altalix.immcov.q1.companion"), "he took the boat: stage 3, companionship over");
        }

        private static void SceneBehaviours()
        {
            // DialogueTree patches are left out of the check, so only patches to the scene's other
            // graphs count. The log line still lists every patch.
            var patches = GraphPatcher.InferenceLog.Where(l => !l.Contains("DialogueTree")).ToList();
            Log("inference patches so far: " + string.Join("; ", GraphPatcher.InferenceLog));
            Expect(patches.Any(l => l.Contains("Tree Behavior UNPC")),
                   "Berg's UNPC behaviour tree no longer takes the Covenant for Sorobor");
        }

        private static void Return()
        {
            var camp = CampMenu("Enmerkar");
            ExpectVisible(camp, "Q1 can finish");
            Walk(camp, "Q1 can finish");
            Expect(CovenantEvents.Has("HbTd6ustoU-VhQeidJcAEw") && TwoHeartsQuest.Stage == 4, "DoneQuest1 set, Q1 stage 4");
            Expect(TwoHeartsQuest.Journal.IsCompleted, $"Q1 completed ({TwoHeartsQuest.Journal.LogEntries.Count} journal entries)");
            ExpectVisible(camp);
        }

        /// <summary>
        /// Unlike Check, this evaluates any condition type, including the ConditionList that wraps
        /// the gift choice, against the player.
        /// </summary>
        internal static bool CheckAny(MultipleChoiceNodeExt.Choice c) =>
            c.condition == null || c.condition.CheckCondition(Player.transform, null);

        // ---------------- harness ----------------

        internal static void Log(string s) => Plugin.Log.LogMessage(Prefix + s);

        internal static void Expect(bool ok, string what)
        {
            if (!ok) throw new Exception(what);
            Log("ok - " + what);
        }

        internal static bool Check(MultipleChoiceNodeExt.Choice c)
            => c.condition == null || ((DelegateCondition)c.condition).OnCheck();

        internal static void ExpectVisible(MultipleChoiceNodeExt menu, params string[] labels)
        {
            // Only injected entries are compared, and those labelled "vanilla:" are left out. The
            // comparison ignores order, so the listed labels must be exactly the visible set: no
            // extra entries and none missing.
            var visible = menu.availableChoices
                .Where(c => c.condition is DelegateCondition d && !d.Label.StartsWith("vanilla:") && d.OnCheck())
                .Select(c => ((DelegateCondition)c.condition).Label).ToList();
            Expect(visible.OrderBy(x => x).SequenceEqual(labels.OrderBy(x => x)),
                   "visible Covenant entries [" + string.Join(", ", visible) + "]");
        }

        internal static DialogueTree Instance(string graphName)
        {
            var controller = UnityEngine.Object.FindObjectsOfType<DialogueTreeController>()
                .FirstOrDefault(c => Traverse.Create(c).Field<DialogueTreeExt>("_graph").Value?.name == graphName
                                  || c.graph?.name?.StartsWith(graphName) == true);
            Expect(controller != null, "dialogue controller of " + graphName + " found");
            var graph = Traverse.Create(controller).Field<DialogueTreeExt>("_graph").Value ?? controller.graph as DialogueTreeExt;
            // Uses the controller's own runtime instance of the graph rather than the asset, so
            // that conditions and actions are evaluated on the live copy.
            return Traverse.Create(controller).Method("GetInstance", new[] { typeof(Graph) }, new object[] { graph })
                .GetValue<Graph>() as DialogueTree;
        }

        internal static MultipleChoiceNodeExt CampMenu(string camp)
        {
            // The camp menu is recognised as the first multiple-choice node that carries an
            // injected DelegateCondition.
            var menu = Instance(Camps.GraphOf(camp)).allNodes.OfType<MultipleChoiceNodeExt>()
                .FirstOrDefault(n => n.availableChoices.Any(c => c.condition is DelegateCondition));
            Expect(menu != null, "Covenant entries injected in " + camp + "'s menu");
            return menu;
        }

        internal static Node Target(MultipleChoiceNodeExt menu, string label)
        {
            int index = menu.availableChoices.FindIndex(c => (c.condition as DelegateCondition)?.Label == label);
            // An index beyond the connections would mean a choice with no branch, so it is treated
            // as not connected.
            Expect(index >= 0 && index < menu.outConnections.Count, $"entry '{label}' connected");
            return menu.outConnections[index].targetNode;
        }

        internal static void Walk(MultipleChoiceNodeExt menu, string label, params int[] picks)
            => Walk((DialogueTree)menu.graph, Target(menu, label), menu, picks);

        // Runs from a node until back at the stop node: actions run,
        // conditions are evaluated, statements are said, and at every
        // menu the next pick is taken from the script.
        internal static void Walk(DialogueTree graph, Node start, Node stopAt, params int[] picks)
        {
            var picksLeft = new Queue<int>(picks);
            var log = new List<string>();
            Node node = start;
            // Follows out-connections until the path returns to stopAt or reaches a node with no
            // further connection. The guard stops a dialogue loop after 64 nodes, and the closing
            // log line then reads "end".
            for (int guard = 0; node != null && node != stopAt && guard < 64; guard++)
            {
                int take = 0;
                switch (node)
                {
                    case ActionNode act when act.action is DelegateAction a:
                        log.Add("do " + a.Label);
                        a.Run(); break;
                    case ConditionNode cnd:
                        var c = cnd.condition as DelegateCondition;
                        // A failed condition goes down connection 1. A condition that is missing
                        // or not a DelegateCondition counts as passed and goes down 0.
                        take = c?.OnCheck() == false ? 1 : 0;
                        log.Add($"if {c?.Label} -> {take == 0}");
                        break;
                    case MultipleChoiceNodeExt menu:
                        // Each menu met on the way takes the next pick in script order, so a path
                        // that reaches one menu more than the script covers fails here instead of
                        // guessing a choice.
                        Expect(picksLeft.Count > 0, "a scripted pick for menu "
                            + string.Join("/", menu.availableChoices.Select(x => x.statement.text)));
                        int pick = picksLeft.Dequeue();
                        take = pick;
                        Expect(Check(menu.availableChoices[pick]), $"pick {pick} '{menu.availableChoices[pick].statement.text}' is available");
                        log.Add("pick " + pick);
                        break;
                    case StatementNodeExt _: log.Add("say"); break;
                }
                // Out-connection 0 is taken unless a condition failed (1) or a menu pick chose
                // another index. An index past the node's connections ends the walk.
                Node next = take < node.outConnections.Count ? node.outConnections[take].targetNode : null;
                node = next;
            }
            Log("walk: " + string.Join(", ", log) + (node == stopAt && stopAt != null ? " -> back to menu" : " -> end"));
        }
    }
}
