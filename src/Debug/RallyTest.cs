/*
 * Drives a scripted play-through, switched on by a command line flag, that checks the rally
 * feature in the running game. The first resume after a load wipes and seeds quest events in
 * Setup, then travels to the den. Each later resume bumps the shared step counter and runs one
 * step coroutine in the scene it lands in. DenFirstVisit and DeadRoots each end by starting the
 * next travel, and DenAgain ends the chain. Talk plays a dialogue tree synchronously, node by
 * node, so conversations can be checked without the UI.
 */
using System;
using System.Collections;
using System.Linq;
using ImmaculateCovenant.Companion;
using ImmaculateCovenant.Dialogue;
using ImmaculateCovenant.Quests;
using ImmaculateCovenant.Rally;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using SideLoader;
using UnityEngine;

namespace ImmaculateCovenant.Debug;

/// <summary>
/// Run with the game's command line argument <c>--immcov-rallytest</c>.
///
/// Unlike the rest, this one acts like a player: it walks the game around the Immaculates
/// it can find, stands in front of them, reads their prompts, speaks with them, and strikes
/// one of them, with each result logged and checked.
/// </summary>
internal static class RallyTest
{
    const string Den = "HallowedDungeonsSmall"; // the Hallowed Marsh, where the pack roams
    const string Opening = "Some of your kind are gathering. Immaculates who want to be free of the leash — together.";

    /// <summary>
    /// Set on the first gameplay resume, so only that one runs Setup and starts the travel; every
    /// later resume runs a step instead.
    /// </summary>
    static bool started;
    /// <summary>
    /// Counts the steps run; 1, 2 and 3 pick the three checks, and any other value, including the
    /// 99 that Fail sets, picks nothing.
    /// </summary>
    static int step;

    public static void Init()
    {
        // Without the flag the load handler is never subscribed, so nothing else here ever runs.
        if (!Environment.GetCommandLineArgs().Contains("--immcov-rallytest")) { return; }
        SelfTest.Prefix = "immcov-rallytest: ";
        // Fires on every resume after a load, including those started by Go, which is what chains
        // the steps together.
        SL.OnGameplayResumedAfterLoading += OnLoaded;
    }

    static void Log(string s) => SelfTest.Log(s);
    static void Expect(bool ok, string what) => SelfTest.Expect(ok, what);
    static Character Player => CharacterManager.Instance.GetFirstLocalCharacter();
    /// <summary>
    /// Both candidates are looked up from the registry by id on every access, so they always
    /// reflect its current state.
    /// </summary>
    static RallyCandidate Marsh => RallyRegistry.Get("jager.marsh");
    static RallyCandidate Roots => RallyRegistry.Get("jager.deadroots");

    // ---- the travel chain ----------------------------------------------------------------

    static void OnLoaded()
    {
        // Returns right after starting the travel, so no step runs in the scene the game first
        // loaded.
        if (!started) { started = true; Setup(); Plugin.Instance.StartCoroutine(Go(Den, 1)); return; }
        // Chain: den (step 1, DenFirstVisit) → Hallowed_Dungeon7 (step 2, DeadRoots) → den (step
        // 3, DenAgain).
        Plugin.Instance.StartCoroutine(Run(SceneManagerHelper.ActiveSceneName));
    }

    /// <summary>
    /// A fresh copy of the game for every pass through this test: nothing said, struck or
    /// rallied.
    /// </summary>
    static void Setup()
    {
        var events = QuestEventManager.Instance;
        foreach (var c in RallyRegistry.All)
        {
            // Every event of every registered candidate is removed, so no one starts out rallied,
            // hostile, refused or dead.
            foreach (var id in new[] { c.RalliedEvent, c.HostileEvent, c.RefusedEvent,
                    c.KeyEvent, c.KilledEvent, c.DeathEvent })
            { events.RemoveEvent(id, true); }
        }
        // Also removes a fixed set of ids, among them the rallied counter that DeadRoots later
        // expects to be exactly 1.
        foreach (var id in new[] {
                "nllwi4FnR0qN7968EsJ07A", "SV3XUncnQU60ozhj9xTRpg",
                "1tkTEWMPbEGKmWItwxy4kQ", "TSqqSaAA-kekbG6ml8yQ6Q", "altalix.immcov.rallied" })
        { events.RemoveEvent(id, true); }
        foreach (var id in new[] {
                "ZYzrMi1skUiJ4BgXXQ3sfw", "P2rqNERqN0O1RhkD1ff7_w", "bjVloYMQxk6KXx0gph2A1Q",
                "altalix.immcov.faction",
                "HbTd6ustoU-VhQeidJcAEw" })
        {
            // Added with a stack of 1 only when absent, so an id that is already present keeps its
            // stack.
            if (!CovenantEvents.Has(id)) { CovenantEvents.Add(id, 1); }
        }
    }

    static IEnumerator Go(string scene, int spawn)
    {
        // A realtime wait, so it runs out even while game time is paused or scaled.
        yield return new WaitForSecondsRealtime(5f);
        Log($"travel to {scene} spawn {spawn}");
        // Loading a level raises the resume event again, which brings control back to OnLoaded.
        NetworkLevelLoader.Instance.LoadLevel(scene, spawn, 1.5f, false);
    }

    static IEnumerator Run(string scene)
    {
        yield return new WaitForSecondsRealtime(4f);
        IEnumerator body = null;
        try
        {
            // Set at the start of every step, so NPCs made hostile during the checks cannot end
            // the run.
            Player.Invincible = true;
            step++;
            Log($"step {step} in {scene}");
            // Out-of-range steps give null, and the loop below then does nothing.
            body = step switch
            {
                1 => DenFirstVisit(), 2 => DeadRoots(), 3 => DenAgain(),
                _ => null,
            };
        }
        catch (Exception e)
        {
            // body stays null here, so the loop below is skipped.
            Fail(e);
        }

        // Yielding from inside a try:catch is not allowed.
        while (body != null)
        {
            // The step is pumped by hand: only MoveNext sits in the try, so an exception thrown
            // inside a step is caught here, while the yield stays outside it.
            bool next;
            try { next = body.MoveNext(); }
            catch (Exception e) { Fail(e); yield break; }
            if (!next) { break; }
            yield return body.Current;
        }
    }

    static void Fail(Exception e)
    {
        // Every later load then picks no step; since the failed step never reaches its Go call, no
        // further travel happens either.
        step = 99;
        Plugin.Log.LogError("immcov-rallytest: FAILED " + e.Message + Environment.NewLine + e.StackTrace);
    }

    // ---- the walk ------------------------------------------------------------------------

    /// <summary>Puts the player on the ground just in front of an NPC, facing him.</summary>
    static void StandBefore(Character npc, float distance)
    {
        // Flattened to the ground plane, so a tilted NPC does not put the player above or below
        // him or make him look up or down.
        var toward = npc.transform.forward;
        toward.y = 0f;
        // A spot distance metres along the NPC's facing: an NPC at (10, 0, 0) facing +z with
        // distance 3 gives (10, 0, 3), which is then passed to FootLevel.
        var spot = FiCompanion.FootLevel(Player, npc.transform.position + toward.normalized * distance);
        // Faces the reverse of the NPC's forward, that is, back toward him.
        Player.Teleport(spot, Quaternion.LookRotation(-toward.normalized));
    }

    /// <summary>Waits out what a player would wait out, then checks he is peaceful and stays so.</summary>
    static IEnumerator CheckPeaceful(RallyCandidate c, Character.Factions faction)
    {
        var npc = CharacterManager.Instance.GetCharacter(c.Uid);
        Expect(npc != null && npc.gameObject.activeInHierarchy, c.Id + " is in the scene");
        // The rest dereferences npc; the missing NPC has already been recorded by the Expect
        // above.
        if (npc == null) { yield break; }
        StandBefore(npc, 3f);
        yield return new WaitForSecondsRealtime(8f);
        var keeper = npc.GetComponent<RallyKeeper>();
        Expect(keeper != null && keeper.Peaceful, c.Id + " is peaceful");
        Expect(npc.Faction == faction, $"{c.Id} keeps his faction ({npc.Faction})");
        // The check fails if the Player faction is still in his targetable list.
        Expect(!Enumerable.Contains(npc.TargetingSystem.TargetableFactions, Character.Factions.Player),
            c.Id + " does not target the player");
        // The as-cast gives null for a non-AI controller, and the null-conditionals then count
        // that as not in combat.
        var ai = npc.CharacterControl as CharacterAI;
        Expect(npc.TargetingSystem.LockedCharacter != Player
            && !(ai?.CurrentAiState is AISCombat),
            c.Id + " does not fight the player after 8 s at 3 m (state "
            + ai?.CurrentAiState?.GetType().Name + ")");
    }

    // ---- the hunters ---------------------------------------------------------------------

    static IEnumerator DenFirstVisit()
    {
        // The inner coroutine is stepped inline, so its waits pass through this one and its
        // exceptions reach Run's catch.
        var check = CheckPeaceful(Marsh, Character.Factions.Hyenas);
        while (check.MoveNext()) { yield return check.Current; }
        // Assumed found here; if CheckPeaceful found no NPC, the next line throws and Run records
        // the failure.
        var npc = CharacterManager.Instance.GetCharacter(Marsh.Uid);
        var keeper = npc.GetComponent<RallyKeeper>();

        StandBefore(npc, 1.6f);
        yield return new WaitForSecondsRealtime(1.5f);
        var prompt = Player.Interactable;
        // The prompt has to sit somewhere under the NPC's own transform, not merely be near him.
        var onRig = prompt != null && prompt.transform.IsChildOf(npc.transform);
        // Only logs details; the pass or fail comes from the Expect calls below.
        if (!onRig) { Diagnose(npc); }
        Expect(keeper.Frozen, "he stops and faces a player who walks up to him");
        Expect(onRig, $"his talk prompt is the player's interaction " +
            $"('{(prompt != null ? prompt.name : "none")}')");

        // Press, wait one frame, release: the same sequence a real key press produces.
        Player.OnInteractButtonDown();
        yield return null;
        Player.OnInteractButtonUp();
        yield return new WaitForSecondsRealtime(1.5f);
        Expect(Player.CharacterUI.IsDialogueInProgress, "the interaction key opens his dialogue");
        Expect(keeper.Frozen, "he is held still while talking");
        // His position is taken after the dialogue opens; after 3 s he must have moved under 0.3
        // m.
        var rest = npc.transform.position;
        yield return new WaitForSecondsRealtime(3f);
        Expect(Vector3.Distance(rest, npc.transform.position) < 0.3f, "he stands still during the talk: "
            + $"moved {Vector3.Distance(rest, npc.transform.position):0.00} m");
        // Hiding the panel ends the talk, so the unfreeze can be checked next.
        Player.CharacterUI.DialoguePanel.Hide();

        // Out of the conversation range: away he goes again.
        StandBefore(npc, 8f);
        yield return new WaitForSecondsRealtime(1.5f);
        Expect(!keeper.Frozen, "he moves again once the talk is over and the player steps away");

        StandBefore(npc, 1.6f);
        yield return new WaitForSecondsRealtime(1f);
        var hitDir = (npc.transform.position - Player.transform.position).normalized;
        // One hit dealt by the player, aimed from the player toward the NPC and landing one unit
        // above his origin.
        npc.ReceiveHit(null, 1f, hitDir, npc.transform.position + Vector3.up, 0f, 0f, Player, 0f);
        yield return new WaitForSecondsRealtime(1f);
        // Both the NPC's own keeper and the candidate's recorded state have to show hostility.
        Expect(!keeper.Peaceful && Marsh.Hostile, "one blow from the player: hostile, recorded");
        Expect(Enumerable.Contains(npc.TargetingSystem.TargetableFactions, Character.Factions.Player),
            "he targets the player again");
        Expect(npc.transform.Find("ImmCov_TalkRig") == null, "he can no longer be spoken to");

        // The next load resumes into step 2.
        Plugin.Instance.StartCoroutine(Go("Hallowed_Dungeon7", 0));
    }

    /// <summary>What else can stop the player's prompt from reaching past the NPC's own sight line.</summary>
    static void Diagnose(Character npc)
    {
        Log($"diag: {Vector3.Distance(Player.transform.position, npc.transform.position):0.00} m, " +
            $"npc controller r={npc.CharacterController?.radius}, " +
            $"player sphere r={Player.ItemDetectionSphereRadius} off={Player.ItemDetectionSphereOffset}");
        var rig = npc.transform.Find("ImmCov_TalkRig");
        Log($"diag: rig {rig != null} active {rig?.gameObject.activeInHierarchy}");
        if (rig == null) { return; }
        foreach (var c in rig.GetComponentsInChildren<Collider>(true))
        {
            Log($"diag: collider {c.GetType().Name} '{c.name}' trigger {c.isTrigger} enabled {c.enabled} " +
                $"layer {LayerMask.LayerToName(c.gameObject.layer)} " +
                $"at {c.transform.position} bounds {c.bounds.size} " +
                $"in mask {(((Global.WorldItemsMask >> c.gameObject.layer) & 1) == 1)}");
        }
        foreach (var t in rig.GetComponentsInChildren<InteractionTriggerBase>(true))
        {
            Log($"diag: trigger '{t.name}' canBeTriggered {t.CanBeTriggered} " +
                $"basicValid {t.GetBasicConditionsValid(Player, false)} " +
                $"basicCan {t.GetBasicCanBeTriggered(Player, false)} " +
                $"manager '{t.CurrentTriggerManager?.name}' canDoBasic {t.CurrentTriggerManager?.CanDoBasic} " +
                $"range {t.OverrideRange}");
        }
        // Rebuilds a sphere from the player's detection offset and radius against the world items
        // mask, to list what actually overlaps it.
        var hits = Physics.OverlapSphere(
            Player.transform.TransformPoint(Player.ItemDetectionSphereOffset),
            Player.ItemDetectionSphereRadius, Global.WorldItemsMask);
        Log($"diag: sphere hits [{string.Join(", ", hits.Select(h => h.name))}]");
    }

    // ---- the rallied Immaculate ----------------------------------------------------------

    static IEnumerator DeadRoots()
    {
        var check = CheckPeaceful(Roots, Character.Factions.Bandits);
        while (check.MoveNext()) { yield return check.Current; }
        var marsh = Marsh;

        // Marsh's tree is built directly, so his conversation can be tested while he is in another
        // scene.
        var tree = RallyDialogue.Build(marsh);
        // The argument list is taken to be the choice node with one choice per known argument;
        // First throws if there is none.
        var args = tree.allNodes.OfType<MultipleChoiceNodeExt>()
            .First(m => m.availableChoices.Count == RallyDialogue.Arguments.Length);
        // Maps each choice text to its target node before shuffling; two choices with the same
        // text would make ToDictionary throw.
        var before = Enumerable.Range(0, args.availableChoices.Count)
            .ToDictionary(i => args.availableChoices[i].statement.text,
                i => args.outConnections[i].targetNode);
        RallyDialogue.Shuffle(args);
        Expect(Enumerable.Range(0, args.availableChoices.Count).All(i =>
            before[args.availableChoices[i].statement.text] == args.outConnections[i].targetNode),
            "shuffling keeps each argument on its own answer");
        Expect(RallyDialogue.Winner(marsh) == RallyArgument.Kin,
            "Kin wins over a controlled Immaculate");

        // First a wrong answer, and a miss closes the door for good.
        QuestEventManager.Instance.RemoveEvent(marsh.RefusedEvent, true);
        Talk(tree, Opening, Text(RallyArgument.Protection));
        Expect(marsh.Refused && !marsh.Rallied, "a wrong argument: refused for good");
        // The fresh tree is built after the refusal, so it has to pick the refused branch.
        var said = Talk(RallyDialogue.Build(marsh)); // a fresh tree, like a fresh encounter
        Expect(said.Contains("We are done talking, human.")
            && !said.Contains("Together. Humans say that word, and then they bring nets."),
            "after a refusal he only says he is done talking");

        // Both states are cleared so that Elatt's answer alone decides the result.
        QuestEventManager.Instance.RemoveEvent(marsh.RefusedEvent, true);
        QuestEventManager.Instance.RemoveEvent(marsh.HostileEvent, true);
        Talk(RallyDialogue.Build(marsh), Opening, Text(RallyArgument.Elatt));
        Expect(marsh.Hostile && !marsh.Refused, "Elatt's name: hostile");

        var npc = CharacterManager.Instance.GetCharacter(Roots.Uid);
        // This tree comes from the NPC's own talk rig in the scene, not from a freshly built one.
        var controller = npc.transform.Find("ImmCov_TalkRig")?.GetComponentInChildren<DialogueTreeController>(true);
        Expect(controller != null && controller.graph is DialogueTree,
            "the Dead Roots Immaculate has his rally conversation");

        // If the controller is missing, the cast throws and Run records the failure.
        Talk((DialogueTree)controller.graph, Opening, Text(RallyArgument.Kin));
        // Exactly 1 holds because Setup removed the counter before the run.
        Expect(Roots.Rallied && CovenantEvents.Stack("altalix.immcov.rallied") == 1,
            "Kin: he joins the Covenant (1 rallied)");

        yield return new WaitForSecondsRealtime(1.5f);
        Expect(!npc.gameObject.activeInHierarchy, "he leaves for his camp once the talk is over");

        Plugin.Instance.StartCoroutine(Go(Den, 1));
    }

    /// <summary>
    /// First throws if the argument has no entry in Arguments.
    /// </summary>
    static string Text(RallyArgument arg) =>
        RallyDialogue.Arguments.First(a => a.Id == arg).Text;

    /// <summary>
    /// The whole of the rally conversation, played start to finish: condition nodes walked
    /// exactly as the graph walks them, a named pick from each choice list, each action node
    /// run through to its delegate, and every line returned in order for the log.
    /// </summary>
    static System.Collections.Generic.List<string> Talk(DialogueTree tree, params string[] picks)
    {
        // Picks are used in order, one for each choice node reached.
        var queue = new System.Collections.Generic.Queue<string>(picks);
        var log = new System.Collections.Generic.List<string>();
        var node = tree.primeNode;
        // At most 64 nodes are walked, so a looping graph still ends.
        for (int steps = 0; node != null && steps < 64; steps++)
        {
            // By default the walk follows the first connection.
            var next = 0;
            switch (node)
            {
                // Only delegate actions are run; any other node falls through with next left at 0.
                case ActionNode act when act.action is DelegateAction d:
                    d.Run();
                    break;
                case ConditionNode cond:
                    // A delegate condition that returns false takes connection 1; true, or a
                    // non-delegate condition, takes connection 0.
                    next = (cond.condition as DelegateCondition)?.OnCheck() == false ? 1 : 0;
                    break;
                case MultipleChoiceNodeExt mc:
                    // With no picks left, the Expect records it and Dequeue then throws, which
                    // reaches Run's catch when a step called Talk.
                    Expect(queue.Count > 0, "a scripted pick for " +
                        string.Join(" / ", mc.availableChoices.Select(x => x.statement.text)));
                    var want = queue.Dequeue();
                    // The choice index is used as the connection index; an unknown text gives -1,
                    // which the Expect below fails before it is used.
                    next = mc.availableChoices.FindIndex(x => x.statement.text == want);
                    Expect(next >= 0, $"choice '{want}' offered");
                    break;
                case StatementNodeExt st:
                    log.Add(st.statement.text);
                    break;
            }

            // An index past the last connection ends the walk, for example a false condition on a
            // node that has only one outgoing connection.
            node = next < node.outConnections.Count ? node.outConnections[next].targetNode : null;
        }

        Log("talk: " + string.Join(" | ", log));
        return log;
    }

    // ---- back in the den, months of play later -------------------------------------------

    static IEnumerator DenAgain()
    {
        // Runs on the second visit to the den, after the rally in step 2.
        var npc = CharacterManager.Instance.GetCharacter(Marsh.Uid);
        Expect(npc != null, "the marsh pack's Immaculate is back in his den");
        // At 6 m the player is outside the talking range used earlier.
        if (npc != null) { StandBefore(npc, 6f); }
        yield return new WaitForSecondsRealtime(5f);
        // A missing keeper after the reload, together with the Player faction in his targets,
        // shows the hostility was kept.
        Expect(npc != null && npc.GetComponent<RallyKeeper>() == null
            && Enumerable.Contains(npc.TargetingSystem.TargetableFactions, Character.Factions.Player),
            "struck once, he stays hostile after a reload");

        var camp = RallyCamp.Find(Roots);
        Expect(camp != null && camp.gameObject.activeInHierarchy, "the rallied Immaculate is in the Hallowed Marsh camp");
        // If the camp NPC is missing, this line throws and Run records the failure.
        Log($"camp: at {camp.transform.position}, faction {camp.Faction}, invincible {camp.Invincible}");
        Expect(camp.Faction == Character.Factions.Player && camp.Invincible
            && camp.TargetingSystem.TargetableFactions.Length == 0,
            "he is a harmless, unkillable NPC");
        // The camp NPC must be within 2.5 m of the fixed point that the check expects.
        Expect(Vector3.Distance(camp.transform.position, new Vector3(2397f, 0f, 9.5f)) < 2.5f,
            "he stands on the camp's first free spot");
        Expect(!CovenantEvents.Has("MTRMDD0o0UGhfrQ4-pRNYw"), "the Friendly Immaculate's journey is untouched");

        // In his new place he is talked to, as a person.
        Player.Teleport(FiCompanion.FootLevel(Player, camp.transform.position + camp.transform.forward * 1.6f),
            Quaternion.LookRotation(-camp.transform.forward));
        yield return new WaitForSecondsRealtime(1.5f);
        var prompt = Player.Interactable;
        Expect(prompt != null && prompt.transform.IsChildOf(camp.transform),
            $"his talk prompt is the player's interaction " +
            $"('{(prompt != null ? prompt.name : "none")}')");

        Player.OnInteractButtonDown();
        yield return null;
        Player.OnInteractButtonUp();
        yield return new WaitForSecondsRealtime(1.5f);
        Expect(Player.CharacterUI.IsDialogueInProgress, "he can be spoken to");
        Player.CharacterUI.DialoguePanel.Hide();

        // And the quest that gathers them tells of him.
        var quest = ImmaculateCovenant.Rally.GatheringQuest.Journal;
        Expect(quest.IsKnown, "The Gathering is in the journal");
        // A quest with no entries gives an empty list, so the checks below fail instead of
        // throwing.
        var lines = quest.LogEntries?.Select(l => l.Text).ToList() ?? new System.Collections.Generic.List<string>();
        Log("journal: " + string.Join(" | ", lines));
        Expect(lines.Contains("Hallowed Marsh camp: 1 Immaculate"), "one Immaculate counted in the Hallowed Marsh camp");
        // No journal line may still contain the raw "{1}" placeholder.
        Expect(!lines.Any(l => l.Contains("{1}")), "only camps with recruits are listed");
        // No travel follows, so the chain ends here with step left at 3.
        Log("done");
    }

}
