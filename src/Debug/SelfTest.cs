/*
 * Runs a self-driving smoke test: it travels a fixed list of scenes, runs assertion steps in each,
 * and logs every result. OnLoaded is called on each scene load; its first call only schedules a
 * trip to the first scene, and later calls start RunLater for the entry whose scene is active and
 * advance the shared `next` index. RunLater runs that entry's actions with pauses between them,
 * then either travels on or logs "done". Expect throws on any false check, and RunLater catches
 * that, sets `next` to -1 and so ends the run. The steps reach the mod's camp dialogue menus
 * through Instance, CampMenu, Target and Walk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ImmaculateCovenant.Companion;
using ImmaculateCovenant.Dialogue;
using ImmaculateCovenant.Quests;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using SideLoader;
using UnityEngine;

namespace ImmaculateCovenant.Debug
{
    /// <summary>
    /// Automated smoke test, driven by "--immcov-test" in the command line.  Travels through
    /// the scenes of the arc, walks the mod's own menu entries with scripted picks - the way a
    /// player picks them - and asserts after every step.  Failures and results go to the log.
    /// </summary>
    static partial class SelfTest
    {
        /// <summary>
        /// Log puts this in front of every test message so the run can be picked out of the plugin
        /// log; the failure line in RunLater spells the same text inline.
        /// </summary>
        internal static string Prefix = "immcov-test: ";

        // the scene, the steps run there, and the scene to travel to afterwards
        static readonly (string scene, Action[] steps, string then)[] Steps =
        {
            ("EmercarDungeonsSmall", new Action[] { Recruitment, BookAndOath }, null),
            ("ChersoneseNewTerrain", new Action[] { Companionship }, "Berg"),
            ("Berg",                 new Action[] { SceneBehaviours }, "EmercarDungeonsSmall"),
            ("EmercarDungeonsSmall", new Action[] { Return }, null),
        };

        /// <summary>
        /// Set on the first load, so that call only travels to Steps[0]; the entry itself runs on
        /// the load that travel causes.
        /// </summary>
        static bool started;
        /// <summary>
        /// Game time that Companionship subtracts from the current game time to measure the trip.
        /// </summary>
        static double timeBeforeTrip;

        /// <summary>
        /// The test is driven one scene load at a time; loads of scenes other than the awaited one
        /// are ignored.
        /// </summary>
        static void OnLoaded()
        {
            // `next` out of range means the run either finished (it equals Steps.Length) or failed
            // (it is -1), so no further steps start.
            if (next < 0 || next >= Steps.Length)
                return;

            if (!started)
            {
                started = true;
                Plugin.Instance.StartCoroutine(TravelLater(Steps[0].scene));
                return;
            }

            if (SceneManagerHelper.ActiveSceneName != Steps[next].scene)
                return;   // wait for the step's scene

            // `next` moves on as soon as the coroutine starts, so a later load of the same scene
            // waits for the following entry rather than repeating this one.
            Plugin.Instance.StartCoroutine(RunLater(next));
            next++;
        }

        /// <summary>
        /// Waits 6 s in real time, so a paused game or a changed time scale does not stretch the
        /// delay, before asking the level loader for the scene.
        /// </summary>
        static IEnumerator TravelLater(string scene)
        {
            yield return new WaitForSecondsRealtime(6f);
            Log("travel to " + scene);
            NetworkLevelLoader.Instance.LoadLevel(scene, 0, 1.5f, false);
        }

        /// <summary>
        /// Waits 4 s after the load, then runs the entry's actions in order with 2 s between them.
        /// For example, i = 1 logs "step 2/4 Companionship in ChersoneseNewTerrain".
        /// </summary>
        static IEnumerator RunLater(int i)
        {
            yield return new WaitForSecondsRealtime(4f);

            var (scene, steps, then) = Steps[i];
            foreach (var step in steps)
            {
                try
                {
                    Log($"step {i + 1}/{Steps.Length} {step.Method.Name} in {scene}");
                    step();
                }
                catch (Exception ex)
                {
                    // Setting `next` to -1 makes OnLoaded ignore every later load, so one failure
                    // stops the whole run, not just this entry; yield break also skips the
                    // remaining actions and the onward trip.
                    next = -1;
                    Plugin.Log.LogError("immcov-test: FAILED " + ex.Message + Environment.NewLine + ex.StackTrace);
                    yield break;
                }
                yield return new WaitForSecondsRealtime(2f);
            }

            // The last entry ends the run; any other entry with a `then` scene schedules that
            // trip.
            if (i == Steps.Length - 1)
                Log("done");
            else if (then != null)
                Plugin.Instance.StartCoroutine(TravelLater(then));
        }

        // ---- assertions ------------------------------------------------------------

        static Character Player => CharacterManager.Instance.GetFirstLocalCharacter();

        // ---- one step per camp visit -----------------------------------------------

        /// <summary>Enmerkar, before any Covenant: Q0 offered and received, then its proofs.</summary>
        static void Recruitment()
        {
            // Both quest templates and the -71100 prefab must exist before any dialogue is
            // checked.
            Expect(RecruitmentQuest.Journal.Built && TwoHeartsQuest.Journal.Built, "quest templates built");
            Expect(ResourcesPrefabManager.Instance.GetItemPrefab(-71100) is Quest,
                "quest prefab -71100");

            // the flags of an earlier run carry over in the save: reset the world to
            // "before the Covenant"
            var events = QuestEventManager.Instance;
            // Removes each listed event and every event in Membership.Locked. This way the checks
            // below start from the same state whatever an earlier run left in the save.
            foreach (var ev in new[]
            {
                "bjVloYMQxk6KXx0gph2A1Q", "nllwi4FnR0qN7968EsJ07A", "SV3XUncnQU60ozhj9xTRpg",
                "1tkTEWMPbEGKmWItwxy4kQ", "TSqqSaAA-kekbG6ml8yQ6Q",
                "altalix.immcov.faction", "altalix.immcov.q0.stage",
                "altalix.immcov.q0.task.book", "altalix.immcov.lexicon.lightmender", "altalix.immcov.lexicon.forbidden",
                "altalix.immcov.q1.stage", "altalix.immcov.q1.companion", "altalix.immcov.q1.failed",
                "P2rqNERqN0O1RhkD1ff7_w", "HbTd6ustoU-VhQeidJcAEw", "MTRMDD0o0UGhfrQ4-pRNYw",
            }.Concat(Membership.Locked))
                events.RemoveEvent(ev, true);

            // Added only when absent, so repeated runs do not add it again.
            if (!CovenantEvents.Has("ZYzrMi1skUiJ4BgXXQ3sfw"))
                CovenantEvents.Add("ZYzrMi1skUiJ4BgXXQ3sfw", 1);

            // start without any Lexicon
            foreach (var lex in Lexicons.Carried(Player).Where(Lexicons.IsLexicon).ToList())
                ItemManager.Instance.DestroyItem(lex.UID);

            var menu = CampMenu("Enmerkar");

            Log("menu = " + string.Join(" | ", menu.availableChoices.Select(c => c.statement.text)));
            // Target and Walk reach a choice's output by the choice's index, so each choice needs
            // exactly one connection at the same position.
            Expect(menu.availableChoices.Count == menu.outConnections.Count, "menu choices match connections");

            // Light Fury's gifts are offered together, behind the membership lock
            var gift = menu.availableChoices.FirstOrDefault(delegate(MultipleChoiceNodeExt.Choice c)
            { return c.condition is ConditionList; });
            Expect(gift != null, "gift choice wrapped with the membership lock");
            // Both flags are cleared so the gift offer starts out available.
            events.RemoveEvent("altalix.immcov.fi.gift", true);
            events.RemoveEvent("altalix.immcov.fi.refused", true);
            Expect(CheckAny(gift), "gifts offered before the oath");

            // Right after Add the event must be absent again. Add is expected to refuse it while
            // the player has no faction.
            CovenantEvents.Add("Cm_v5-h2zUexTtxQUJNNFg", 1);
            Expect(!CovenantEvents.Has("Cm_v5-h2zUexTtxQUJNNFg"), "no faction yet: his farewell does not send him away from the camp");

            var graph = (DialogueTree)menu.graph;
            // Collects every action list that contains a DelegateAction labelled "FI gift given";
            // the expectation below needs at least four of them, one per gift.
            var giftCalls = graph.allNodes.OfType<ActionNode>().Select(delegate(ActionNode n) { return n.action as ActionList; })
                .Where(delegate(ActionList l) { return l != null && l.actions.OfType<DelegateAction>().Any(delegate(DelegateAction d) { return d.Label == "FI gift given"; }); }).ToList();
            var giftRefused = graph.allNodes.OfType<ActionNode>().Select(delegate(ActionNode n) { return n.action as ActionList; })
                .FirstOrDefault(delegate(ActionList l) { return l != null && l.actions.OfType<DelegateAction>().Any(delegate(DelegateAction d) { return d.Label == "FI gift refused"; }); });
            // Logs the counts before asserting, so a failure still shows what was found.
            Log($"{giftCalls.Count} gift actions tracked, refusal tracked: {giftRefused != null}");
            Expect(giftCalls.Count >= 4 && giftRefused != null, "his gifts (shelter, equipment, storage, Possessed) and the refusal are tracked");

            // If the player refused, saying he needs it more - no gift on any later visit
            giftRefused.actions.OfType<DelegateAction>().First().Run();
            // Runs the refusal's first DelegateAction directly, as picking that answer would, and
            // the offer must then disappear.
            Expect(!CheckAny(gift), "no gift offer once the player said he needs it more");

            events.RemoveEvent("altalix.immcov.fi.refused", true);
            // Clearing just the refusal flag must bring the offer back, which shows that flag
            // alone was hiding it.
            Expect(CheckAny(gift), "gifts offered again (test reset)");

            // Running the first gift's action must also hide the offer. The gift flag is then
            // cleared so it does not affect the checks that follow.
            giftCalls[0].actions.OfType<DelegateAction>().First().Run();
            Expect(!CheckAny(gift), "no gift offer once he gave one");

            events.RemoveEvent("altalix.immcov.fi.gift", true);

            // With no labels, this asserts that none of the mod's own (non-"vanilla:") entries is
            // visible yet.
            ExpectVisible(menu);
            // Exactly two "vanilla: not a member" choices must pass their condition at this point.
            Expect(menu.availableChoices.Count(delegate(MultipleChoiceNodeExt.Choice c)
                { return (c.condition as DelegateCondition)?.Label == "vanilla: not a member" && Check(c); }) == 2,
                "'You're a monster...' and 'Who are you?' offered before the oath");

            // Q0 is offered and received
            var who = menu.availableChoices.FindIndex(delegate(MultipleChoiceNodeExt.Choice c) { return c.statement.text == "Who are you?"; });
            // If no choice reads "Who are you?", `who` is -1 and the indexer throws; RunLater
            // reports that as a failure. The walk stops on returning to `menu` and takes picks 1,
            // then 0.
            Walk((DialogueTree)menu.graph, menu.outConnections[who].targetNode, menu, 1, 0);

            // After the walk, Q0 must be at stage 1 and in the journal, and "Covenant proof
            // available" must be the only mod entry shown.
            Expect(RecruitmentQuest.Stage == 1 && RecruitmentQuest.Journal.IsKnown, "Q0 offered and received");
            ExpectVisible(menu, "Covenant proof available");

            // the book proofs need a Lexicon
            var proof = (MultipleChoiceNodeExt)Target(menu, "Covenant proof available");
            // Choices 2 and 4 of the proof menu are the book proofs. Every Lexicon was destroyed
            // earlier in this step, so both conditions must fail.
            Expect(!Check(proof.availableChoices[2]) && !Check(proof.availableChoices[4]), "no book proof without a lexicon");

            // Gives the player one each of items 5100500 and 5100510 before the step ends.
            Player.Inventory.ReceiveItemReward(5100500, 1, false);
            Player.Inventory.ReceiveItemReward(5100510, 1, false);
        }

        static void Companionship()
        {
            // Example: game time 100 with timeBeforeTrip 60 gives 40, which fails with "the trip
            // from Enmerkar took 40 h".
            var hours = EnvironmentConditions.GameTime - timeBeforeTrip;
            Expect(hours >= 47, $"the trip from Enmerkar took {hours:0} h");
            Expect(FiCompanion.Current != null, "the Immaculate walks beside the player");

            // Sailing must move Q1 to stage 3 and clear the companion event in the same call.
            TwoHeartsQuest.Sail();
            Expect(TwoHeartsQuest.Stage == 3 && !CovenantEvents.Has("altalix.immcov.q1.companion"), "he took the boat: stage 3, companionship over");
        }

        /// <summary>
        /// In Berg: the inference patch reached Berg's UNPC behaviour tree, so it no longer
        /// takes the Covenant for Sorobor.
        /// </summary>
        static void SceneBehaviours()
        {
            // DialogueTree entries are filtered out, so only behaviour-tree patches count; the
            // full log is still printed to help diagnosis.
            var patches = GraphPatcher.InferenceLog.Where(delegate(string l) { return !l.Contains("DialogueTree"); }).ToList();
            Log("inference patches so far: " + string.Join("; ", GraphPatcher.InferenceLog));
            Expect(patches.Any(delegate(string l) { return l.Contains("Tree Behavior UNPC"); }),
                "Berg's UNPC behaviour tree no longer takes the Covenant for Sorobor");
        }

        /// <summary>Return to Enmerkar: Q1 is finished there.</summary>
        static void Return()
        {
            // Back in Enmerkar, "Q1 can finish" must be the only mod entry shown before it is
            // walked.
            var menu = CampMenu("Enmerkar");
            ExpectVisible(menu, "Q1 can finish");
            Walk(menu, "Q1 can finish");

            // Finishing must set that event, reach stage 4 and complete the journal entry.
            // Afterwards no mod entry may remain visible.
            Expect(CovenantEvents.Has("HbTd6ustoU-VhQeidJcAEw") && TwoHeartsQuest.Stage == 4, "DoneQuest1 set, Q1 stage 4");
            Expect(TwoHeartsQuest.Journal.IsCompleted, $"Q1 completed ({TwoHeartsQuest.Journal.LogEntries.Count} journal entries)");

            ExpectVisible(menu);
        }

        // ---- helpers ---------------------------------------------------------------

        internal static void Log(string s)
        {
            // Written as a plain message, so test output shares the plugin's log channel.
            Plugin.Log.LogMessage(Prefix + s);
        }

        internal static void Expect(bool ok, string what)
        {
            // Throwing rather than returning false is what lets RunLater's catch end the run and
            // log the message as the failure reason.
            if (!ok)
                throw new Exception(what);
            Log("ok - " + what);
        }

        /// <summary>The NPC is shown, animated, standing still, has no distance switch, and
        /// all its skinned meshes are bound to the skeleton's hips.</summary>
        internal static void ExpectStanding(Character npc, string who)
        {
            // Each part tolerates a null npc, so a missing NPC fails the Expect below with its
            // details rather than throwing a NullReferenceException.
            var anim = npc != null ? npc.Animator : null;
            var shown = npc != null && npc.GetComponentsInChildren<Renderer>(true)
                .Any(r => r.enabled && r.gameObject.activeInHierarchy);
            var ready = anim != null && anim.isActiveAndEnabled && anim.isInitialized;
            // Without a ready animator the state is 0, and idle is false.
            var state = ready ? anim.GetCurrentAnimatorStateInfo(0).fullPathHash : 0;
            // Idle means the state is neither Falling nor Landing and both movement parameters are
            // below 0.05 in magnitude.
            var idle = ready && state != Animator.StringToHash("Base Layer.Falling")
                             && state != Animator.StringToHash("Base Layer.Landing")
                             && Mathf.Abs(anim.GetFloat("moveForward")) < 0.05f
                             && Mathf.Abs(anim.GetFloat("moveSide")) < 0.05f;
            var clip = ready
                ? string.Join(",", anim.GetCurrentAnimatorClipInfo(0).Select(ci => ci.clip.name))
                : "-";
            // The NPC counts as free of a distance switch when it has no CharAIDisable component.
            var alive = npc != null && npc.GetComponent<CharAIDisable>() == null;

            // Hips come only from a humanoid animator. With no hips, `attached` is false; with
            // hips but no skinned meshes, All passes.
            var hips = ready && anim.isHuman ? anim.GetBoneTransform(HumanBodyBones.Hips) : null;
            var meshes = npc != null ? npc.GetComponentsInChildren<SkinnedMeshRenderer>().Length : 0;
            var attached = npc != null && hips != null && npc.GetComponentsInChildren<SkinnedMeshRenderer>()
                .All(r => r.bones != null && r.bones.Contains(hips));
            Expect(shown && ready && idle && alive && attached,
                $"{who} stands idle (shown {shown}, animated {ready}, state {state}, clips {clip}, no distance switch {alive}, " +
                $"{meshes} shown mesh(es) on the animated skeleton {attached})");
        }

        /// <summary>
        /// A choice with no condition counts as available. Any other condition is cast to
        /// DelegateCondition, so a ConditionList choice must go through CheckAny instead.
        /// </summary>
        internal static bool Check(MultipleChoiceNodeExt.Choice c) { return c.condition == null || ((DelegateCondition)c.condition).OnCheck(); }

        /// <summary>
        /// The lists are compared sorted, so order does not matter but duplicates do. Visible [B,
        /// A] matches labels A, B; no labels requires that nothing is visible.
        /// </summary>
        internal static void ExpectVisible(MultipleChoiceNodeExt menu, params string[] labels)
        {
            var visible = menu.availableChoices.Where(delegate(MultipleChoiceNodeExt.Choice c)
            {
                var d = c.condition as DelegateCondition;
                // "vanilla:" conditions are skipped, so only the mod's own entries count here.
                return d != null && !d.Label.StartsWith("vanilla:") && d.OnCheck();
            }).Select(delegate(MultipleChoiceNodeExt.Choice c) { return ((DelegateCondition)c.condition).Label; }).ToList();
            Expect(visible.OrderBy(x => x).SequenceEqual(labels.OrderBy(x => x)),
                "visible Covenant entries [" + string.Join(", ", visible) + "]");
        }

        /// <summary>
        /// Picks the first controller whose stored `_graph` is named graphName, or whose current
        /// graph name starts with it.
        /// </summary>
        internal static DialogueTree Instance(string graphName)
        {
            var controller = UnityEngine.Object.FindObjectsOfType<DialogueTreeController>()
                .FirstOrDefault(delegate(DialogueTreeController c)
                {
                    var g = Traverse.Create(c).Field<DialogueTreeExt>("_graph").Value;
                    return g?.name == graphName || (c.graph?.name?.StartsWith(graphName) ?? false);
                });
            Expect(controller != null, "dialogue controller of " + graphName + " found");
            // Falls back to controller.graph when `_graph` is null, then asks the controller's
            // GetInstance for the instance of that graph. The `as` cast yields null if the result
            // is not a DialogueTree.
            var original = Traverse.Create(controller).Field<DialogueTreeExt>("_graph").Value ?? (DialogueTreeExt)controller.graph;
            return Traverse.Create(controller).Method("GetInstance", new[] { typeof(Graph) }, new object[] { original }).GetValue<Graph>() as DialogueTree;
        }

        /// <summary>One of the mod's own menus: the first Multiple Choice carrying the mod's
        /// conditions, in the dialogue graph that <c>Camps.GraphOf</c> names for the camp.</summary>
        internal static MultipleChoiceNodeExt CampMenu(string camp)
        {
            // The menu is the first Multiple Choice node that has at least one DelegateCondition
            // choice.
            var menu = Instance(Camps.GraphOf(camp)).allNodes.OfType<MultipleChoiceNodeExt>()
                .FirstOrDefault(delegate(MultipleChoiceNodeExt n)
                {
                    return n.availableChoices.Any(delegate(MultipleChoiceNodeExt.Choice c) { return c.condition is DelegateCondition; });
                });
            Expect(menu != null, "Covenant entries injected in " + camp + "'s menu");
            return menu;
        }

        /// <summary>The node reached by a menu entry's own output.</summary>
        internal static Node Target(MultipleChoiceNodeExt menu, string label)
        {
            // A choice's index in availableChoices is also its index in outConnections. A missing
            // label gives -1 and fails the Expect.
            var index = menu.availableChoices.FindIndex(delegate(MultipleChoiceNodeExt.Choice c)
            { return (c.condition as DelegateCondition)?.Label == label; });
            Expect(index >= 0 && index < menu.outConnections.Count, "entry '" + label + "' connected");
            return menu.outConnections[index].targetNode;
        }

        /// <summary>Plays a dialogue from `start` until it is back at `stopAt` or ends, taking
        /// the scripted picks in order at each menu and expecting each pick to be available
        /// right then.</summary>
        internal static void Walk(MultipleChoiceNodeExt menu, string label, params int[] picks)
        {
            // Resolves the entry's target node and passes the menu itself as the point where the
            // walk stops.
            Walk((DialogueTree)menu.graph, Target(menu, label), menu, picks);
        }
    }
}
