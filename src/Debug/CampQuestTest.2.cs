using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ImmaculateCovenant.Camp;
using ImmaculateCovenant.Companion;
using ImmaculateCovenant.Rally;
using NodeCanvas.DialogueTrees;
using SideLoader;
using UnityEngine;

namespace ImmaculateCovenant.Debug;

/// <summary>
/// `--immcov-campquesttest`. Examines, in the real game: the errands (fetch, walk, nets), the temple
/// door, the doors he refuses and the one he wants, the report and the giving-up, the merchant stalls,
/// and the walk: the Immaculate who was in his camp follows the player and kneels when struck.
/// Co-op: their place stays empty.
/// </summary>
internal static class CampQuestTest
{
    /// <summary>
    /// Set by the first load only, so Setup runs once per game session even though every level load
    /// raises the event.
    /// </summary>
    private static bool started;

    public static void Init()
    {
        // Without the launch flag nothing is hooked, and the game runs as usual.
        if (!Environment.GetCommandLineArgs().Contains("--immcov-campquesttest")) return;
        SelfTest.Prefix = "immcov-campquesttest: ";
        SL.OnGameplayResumedAfterLoading += OnLoaded;
    }

    // the trace with this test's prefix
    private static void Log(string s) => SelfTest.Log(s);
    private static void Expect(bool ok, string what) => SelfTest.Expect(ok, what);

    private static Character Player => CharacterManager.Instance.GetFirstLocalCharacter();

    private static RallyCandidate C(string id) => RallyRegistry.Get(id);

    private static readonly string[] Rallied = { "wild.chersonese", "jager.marsh", "jager.deadroots", "runed" };

    private static void OnLoaded()
    {
        // The first load only prepares the save and starts the first travel; every later load is a
        // step arriving in its scene, handled by Run for the current step.
        if (!started)
        {
            started = true;
            Setup();
            Next();
            return;
        }
        Plugin.Instance.StartCoroutine(Run());
    }

    // Everything this test needs from the save it is handed: the rallies, no errand state left
    // from an earlier pass.
    private static void Setup()
    {
        var events = QuestEventManager.Instance;
        foreach (var candidate in RallyRegistry.All)
        {
            // Clear every rally flag first, so that only the candidates listed in Rallied count as
            // rallied on this pass.
            foreach (var name in new[] { candidate.RalliedEvent, candidate.HostileEvent, candidate.RefusedEvent,
                                         candidate.KeyEvent, candidate.KilledEvent })
                events.RemoveEvent(name, true);
            // Errand and stall state exists only for candidates that give errands.
            if (CampQuests.Gives(candidate))
                foreach (var name in new[] { CampQuests.DoneEvent(candidate), CampQuests.OfferEvent(candidate),
                                             CampQuests.ActiveEvent(candidate), CampQuests.LastEvent(candidate),
                                             CampQuests.RestEvent(candidate), CampMerchants.OrderEvent(candidate),
                                             CampMerchants.KindEvent(candidate) })
                    events.RemoveEvent(name, true);
        }
        foreach (var name in new[] { "nllwi4FnR0qN7968EsJ07A", "SV3XUncnQU60ozhj9xTRpg", "1tkTEWMPbEGKmWItwxy4kQ",
                                     "TSqqSaAA-kekbG6ml8yQ6Q", "altalix.immcov.q1.companion" })
            events.RemoveEvent(name, true);
        // Each is added only when missing, so a save that already holds them keeps its stack.
        foreach (var name in new[] { "ZYzrMi1skUiJ4BgXXQ3sfw", "P2rqNERqN0O1RhkD1ff7_w", "bjVloYMQxk6KXx0gph2A1Q",
                                     "altalix.immcov.faction", "HbTd6ustoU-VhQeidJcAEw" })
            if (!CovenantEvents.Has(name)) CovenantEvents.Add(name, 1);
        // These four rallies are what the camps and walks in the later steps rely on.
        foreach (var id in Rallied) CovenantEvents.Add(C(id).RalliedEvent, 1);
        // For the dialogue lines: the dungeons each camp can name.
        foreach (var camp in CampQuests.Dungeons)
            Log("dungeons of " + camp.Key + ": " + string.Join(", ", camp.Value.Select(d => $"{d} = {d.Name}")));
    }

    // ------------- the run. Everything happens here; Run() has no yield inside its try. -------------

    private static readonly (string scene, int spawn)[] Steps =
    {
        ("Monsoon", 0),                     // Elatt's temple door
        ("ChersoneseDungeonsSmall", 9),     // his camp: the fetch errand, his stall, then the walk
        ("ChersoneseNewTerrain", 0),        // outside: the doors he refuses, then the one he wants
        ("ChersoneseDungeonsSmall", 1),     // through his door: the walk is done
        ("HallowedDungeonsSmall", 9),       // the marsh camp: a walk and the nets
        ("HallowedMarshNewTerrain", 0),     // refused at Monsoon; the hunters; given up
        ("HallowedDungeonsSmall", 9),       // the nets reported
        ("HallowedDungeonsSmall", 9),       // co-op: the camp stays empty
    };

    /// <summary>
    /// Starts at -1 so the first Next moves to step 0; Run uses it to choose the body for the scene
    /// just loaded.
    /// </summary>
    private static int step = -1;

    private static void Next()
    {
        // Count before the check, so each call travels to the next step; past the end it only logs
        // and travels nowhere.
        step++;
        if (step >= Steps.Length) { Log("done"); return; }
        Plugin.Instance.StartCoroutine(Go(Steps[step].scene, Steps[step].spawn));
    }

    private static IEnumerator Go(string scene, int spawn)
    {
        // A pause before each travel, in real time, so the last step's logs and dialogue finish
        // first.
        yield return new WaitForSecondsRealtime(4f);
        Log($"travel to {scene} spawn {spawn}");
        // Arriving raises the loaded event again, which leads to Run for this step.
        NetworkLevelLoader.Instance.LoadLevel(scene, spawn, 1.5f, false);
    }

    private static IEnumerator Run()
    {
        // Lets the freshly loaded scene settle (characters spawned, camps placed) before anything
        // is examined.
        yield return new WaitForSecondsRealtime(4f);
        IEnumerator body = null;
        try
        {
            // The player must survive every step, or a death would end the scripted walk halfway.
            Player.Invincible = true;
            Log($"step {step} in {SceneManagerHelper.ActiveSceneName}");
            body = step switch
            {
                0 => Temple(),
                1 => ChersoneseCamp(),
                2 => ChersoneseOutside(),
                3 => Arrival(),
                4 => MarshCamp(),
                5 => MarshOutside(),
                6 => NetsReport(),
                _ => Coop()
            };
        }
        catch (Exception e) { Fail(e); }
        // Step the scenario by hand so a throw from any MoveNext is caught; C# allows no yield
        // inside a try that has a catch. On a throw, Fail runs and the coroutine ends without
        // calling Next, so the run stops at that step.
        while (body != null)
        {
            bool next;
            try { next = body.MoveNext(); } catch (Exception e) { Fail(e); yield break; }
            if (!next) break;
            yield return body.Current;
        }
    }

    private static void Fail(Exception e)
    {
        // Any value past the last step: a later load runs the default branch, and its Next ends
        // the run with "done".
        step = 99;
        Plugin.Log.LogError("immcov-campquesttest: FAILED " + e.Message + Environment.NewLine + e.StackTrace);
    }

    // ------------- verifications ---------------------------------------------------

    private static DialogueTree TreeOf(Character npc) =>
        npc.transform.Find("ImmCov_TalkRig").GetComponentInChildren<DialogueTreeController>(true).graph;

    private static int Potions(ErrandKind kind) => CampQuests.Rewards(kind).Sum(id => Player.Inventory.ItemCount(id));

    // a journal line ticked or not, whatever was in there before
    private static void ExpectJournal(string line, bool ticked)
    {
        var lines = CampQuests.ErrandsQuest.Journal.LogEntries;
        Log("journal: " + string.Join(" | ", lines?.Select(l => l.Text + (l.IsCompleted ? " [x]" : "")) ?? new string[0]));
        Expect(lines != null && lines.Any(l => l.Text == line && l.IsCompleted == ticked),
            $"journal: '{line}'" + (ticked ? " ticked" : ""));
    }

    // ------------- 1. Monsoon: Elatt's temple door ---------------------------------

    private static IEnumerator Temple()
    {
        var warp = Resources.FindObjectsOfTypeAll<InteractionWarp>()
            .FirstOrDefault(w => w.WarpName == "Warp_Monsoon_Temple" && w.gameObject.scene.name == "Monsoon");
        Expect(warp != null, "Elatt's temple door is found");
        var refusedBefore = MonsoonTemple.Refused;
        var entry = Player.transform.position;
        // Calls the same private handler as the interaction prompt, so the refusal path runs
        // without input.
        Traverse.Create(warp).Method("OnActivate").GetValue();   // the method the game's prompt activates
        yield return new WaitForSecondsRealtime(2f);
        // Refused means the counter grew by one and the player stayed within 1 m of where he
        // stood, not dropped below the level.
        Expect(MonsoonTemple.Refused == refusedBefore + 1 && Vector3.Distance(Player.transform.position, entry) < 1f
               && Player.transform.position.y > -100f, "a member is refused at the temple door");
        Next();
    }

    //--------------- 2. the Chersonese camp: the fetch errand, his stall, then the walk ---------

    private static IEnumerator ChersoneseCamp()
    {
        yield return new WaitForSecondsRealtime(2f);
        var jeremiah = C("wild.chersonese");
        var home = RallyCamp.Find(jeremiah);
        Expect(home != null, "the Immaculate of the Salt Wind waits in his camp");
        Expect(home.Faction == Character.Factions.Player && !Player.TargetingSystem.IsTargetable(home)
               && home.TargetingSystem.TargetableFactions.Length == 0,
               "on the player's side: the player cannot strike him, he targets no one");

        // the fetch errand: an Ammolite
        CovenantEvents.RaiseTo(CampQuests.OfferEvent(jeremiah), new Errand(ErrandKind.Fetch, 0).Code);
        // Set the offer stack to a fetch errand so the dialogue offers exactly this one.
        var said = Rally5Test.Talk(TreeOf(home), "Do you need anything from me?", "I'll bring it.");
        Expect(said.Contains(CampTalk.FetchOffer("Ammolite")) && CampQuests.Active(jeremiah).Kind == ErrandKind.Fetch,
               "he asks for an Ammolite; accepted");
        ExpectJournal($"The {jeremiah.Epithet} asked for Ammolite.", false);
        said = Rally5Test.Talk(TreeOf(home), "What did you ask of me again?");
        Expect(said.Contains(CampTalk.FetchOffer("Ammolite")), "without it: a reminder, no turn-in");
        Player.Inventory.ReceiveItemReward(6200050, 1, false);
        yield return new WaitForSecondsRealtime(1f);
        // Counted after the Ammolite arrives and before the turn-in, so the check sees exactly the
        // one potion the reward adds.
        var was = Potions(ErrandKind.Fetch);
        said = Rally5Test.Talk(TreeOf(home), "Here is what you asked for.");
        yield return new WaitForSecondsRealtime(1f);
        Expect(said.Contains("Good. Take this. Your kind need it more than I do.") && CampQuests.Done(jeremiah) == 1
               && Player.Inventory.ItemCount(6200050) == 0 && Potions(ErrandKind.Fetch) == was + 1,
               $"turned in: a Horror's or Illuminating Potion ({CampQuests.LastReward}), one errand done");
        ExpectJournal($"The {jeremiah.Epithet} asked for Ammolite.", true);
        said = Rally5Test.Talk(TreeOf(home), "Do you need anything from me?");
        Expect(said.Contains("Not today. Come back tomorrow.") && !CampQuests.CanOffer(jeremiah), "then a day of rest");
        // Removing the rest flag stands in for a day passing.
        CovenantEvents.Remove(CampQuests.RestEvent(jeremiah));
        Expect(CampQuests.CanOffer(jeremiah), "a day later, he has something to ask again");

        // the stalls he offers as errands are done
        CovenantEvents.RaiseTo(CampQuests.DoneEvent(jeremiah), 3);
        Expect(CampMerchants.Offered(jeremiah).Length == 0, "3 errands: no stall yet");
        CovenantEvents.RaiseTo(CampQuests.DoneEvent(jeremiah), 4);
        var first = CampMerchants.Offered(jeremiah);
        Expect(first.Length == 1, $"4 errands: one stall offered ({first[0]})");
        CovenantEvents.RaiseTo(CampQuests.DoneEvent(jeremiah), 8);
        var offered = CampMerchants.Offered(jeremiah);
        Expect(offered.Length == 2 && offered[0] == first[0] && offered[1] != first[0],
               $"8 errands: a second, different one ({offered[1]})");
        said = Rally5Test.Talk(TreeOf(home), CampMerchants.Choice(offered[1]));
        Expect(said.Contains(CampMerchants.Accepted(offered[1])) && CampMerchants.Kind(jeremiah) == offered[1]
               && CampMerchants.Offered(jeremiah).Length == 0, "one chosen, for good: no more offers");
        yield return new WaitForSecondsRealtime(2f);
        var stall = CampMerchants.Of(home);
        Expect(stall != null && stall.MerchantPouch != null, "his stall is set up");
        Expect(CampMerchants.Open(home), "his shop opens");
        yield return new WaitForSecondsRealtime(1f);
        var lines = stall.MerchantPouch.GetContainedItems().Count;
        Log($"stall {offered[1]}: {lines} lines, silver {stall.MerchantPouch.ContainedSilver}");
        Expect(lines > 0 && stall.MerchantPouch.ContainedSilver > 0, "his stall has stock, and silver to buy");
        stall.QuitShop();
        yield return new WaitForSecondsRealtime(1f);
        Expect(stall.Buyer == null, "the shop closes");
        // one line sold: what is left of it goes with him
        var sold = stall.MerchantPouch.GetContainedItems().First(i => i != null);
        soldId = sold.ItemID;
        // The pouch's stack count for this item minus what the destroyed entry held: a whole stack
        // for stackables, one otherwise. For example 5 in the pouch with 2 in this entry leaves 3.
        soldLeft = stall.MerchantPouch.ItemStackCount(soldId) - (sold.IsStackable ? sold.RemainingAmount : 1);
        ItemManager.Instance.DestroyItem(sold.UID);
        yield return new WaitForSecondsRealtime(0.5f);
        // Store the stall's stock now, while he is still home, so the Arrival step can check it
        // comes back with him.
        CampMerchants.Remember(home, jeremiah);
        Log($"stall: one '{sold.Name}' sold, {soldLeft} left");
        yield return new WaitForSecondsRealtime(1f);

        // the walk: he leaves his place and follows the player
        var walkTo = Array.FindIndex(CampQuests.Dungeons["Chersonese"], d => d.Matches(150, 1));
        CovenantEvents.RaiseTo(CampQuests.OfferEvent(jeremiah), new Errand(ErrandKind.Walk, walkTo).Code);
        var dungeon = CampQuests.Dungeons["Chersonese"][walkTo].Name;
        said = Rally5Test.Talk(TreeOf(home), "Do you need anything from me?", "Let's go.");
        Expect(said.Contains(CampTalk.WalkOffer(dungeon)) && CampQuests.Walking == jeremiah,
               $"he wants to see {dungeon}; accepted");
        yield return new WaitForSecondsRealtime(2f);
        var walker = CampWalk.Current;
        var keeper = CompanionKeeper.Of(walker);
        Expect(walker != null && keeper != null && RallyCamp.Find(jeremiah) == null,
               "he leaves his place and walks with the player");
        Log($"walker AI states: {(walker.CharacterControl as CharacterAI)?.AiStates?.Length ?? -1}");
        ExpectJournal($"The {jeremiah.Epithet} wants to see {dungeon} with you.", false);
        Log("engaged with the player: " + string.Join(", ", Player.EngagedCharacters.Where(x => x != null)
            .Select(x => $"{x.name} ({x.Faction}) at {x.transform.position}")));
        var anchors = RallyCamp.Anchors["Chersonese"];
        // The player and walker are put on anchors 0 and 2 so the follow check starts from a known
        // gap.
        Player.Teleport(FiCompanion.FootLevel(Player, anchors[0]), Player.transform.rotation);
        walker.Teleport(FiCompanion.FootLevel(walker, anchors[2]), walker.transform.rotation);
        yield return new WaitForSecondsRealtime(0.5f);
        var from = walker.transform.position;
        yield return new WaitForSecondsRealtime(4f);
        Log($"follow: {Vector3.Distance(from, Player.transform.position):0.0} m -> {Vector3.Distance(walker.transform.position, Player.transform.position):0.0} m");
        // Four seconds later he must be within 4.5 m of the player.
        Expect(Vector3.Distance(walker.transform.position, Player.transform.position) < 4.5f, "he follows the player");

        // struck down: he kneels, then the player tends him
        walker.Stats.SetHealth(0f);
        // Health is zeroed first so the death is a real one; the companion must then kneel
        // instead.
        walker.Die(Vector3.zero);
        yield return new WaitForSecondsRealtime(1.5f);
        Expect(keeper.Down && !walker.IsDead && walker.Invincible, "struck down: he kneels, he does not die");
        Player.Inventory.ReceiveItemReward(4400010, 1, false);
        // A healing item and standing 1.5 m in front of him should make the player tend him, with
        // no input.
        Player.Teleport(FiCompanion.FootLevel(Player, walker.transform.position + walker.transform.forward * 1.5f),
                        Player.transform.rotation);
        yield return new WaitForSecondsRealtime(5f);
        // Standing again means no longer down, no longer invincible, and over 40% of his maximum
        // health.
        Expect(!keeper.Down && !walker.Invincible && walker.Stats.CurrentHealth > walker.Stats.ActiveMaxHealth * 0.4f,
               "tended: he stands again");
        Next();
    }

    //--------------- 3. outside the Chersonese camp: the doors he refuses -------------------

    private static IEnumerator ChersoneseOutside()
    {
        yield return new WaitForSecondsRealtime(2f);
        var jeremiah = C("wild.chersonese");
        Expect(CampWalk.Current != null && CampQuests.Walking == jeremiah, "he follows into the Chersonese");
        // two doors that are not his
        foreach (var area in new[] { (AreaManager.AreaEnum)201, (AreaManager.AreaEnum)100 })
        {
            var door = Resources.FindObjectsOfTypeAll<InteractionSwitchArea>().FirstOrDefault(
                d => d.Area == area && d.gameObject.scene.name == "ChersoneseNewTerrain");
            Expect(door != null, $"the door to {area}");
            Traverse.Create(door).Method("OnActivate").GetValue();   // the method the game's prompt activates
            yield return new WaitForSecondsRealtime(1f);
            Expect(CampWalk.RefusedArea == (int)area && SceneManagerHelper.ActiveSceneName == "ChersoneseNewTerrain",
                $"the door to {area} is refused");
        }
        // Step 3 is the scene reached through this door.
        CampWalk.TestDoor(150, 1);   // the door he named
        Next();
    }

    //--------------- 4. Salt Wind arrives: he speaks, and the errand is done ---------------

    private static IEnumerator Arrival()
    {
        yield return new WaitForSecondsRealtime(1f);
        var jeremiah = C("wild.chersonese");
        var was = Potions(ErrandKind.Walk);
        Expect(CampWalk.LastScript != null && CampWalk.LastScript.name.EndsWith("_arrived")
               && Player.CharacterUI.IsDialogueInProgress, "through the door he wanted: he speaks");
        var said = Rally5Test.Talk(CampWalk.LastScript);
        Player.CharacterUI.DialoguePanel.Hide();
        yield return new WaitForSecondsRealtime(2f);
        // Done becomes 9: the 8 errands set in step 1 plus this walk.
        Expect(said.Contains("...Thank you. I will find my way back to the camp.") && CampQuests.Walking == null
               && CampQuests.Done(jeremiah) == 9 && Potions(ErrandKind.Walk) == was + 1,
               "the walk is done: a great potion, one more errand");
        Expect(CampWalk.Current == null, "he goes back to his camp");
        // back in his place: his goods came back too, what was left of them
        yield return new WaitForSecondsRealtime(2f);
        var home = RallyCamp.Find(jeremiah);
        var stall = CampMerchants.Of(home);
        Expect(stall != null && stall.MerchantPouch != null
               && stall.MerchantPouch.ItemStackCount(soldId) == soldLeft,
               $"back in his place, his stall has what was left ({stall?.MerchantPouch?.ItemStackCount(soldId)} of item {soldId})");
        // three days later
        CovenantEvents.Remove(CampMerchants.RestockEvent(jeremiah));
        Expect(CampMerchants.Open(home) && CovenantEvents.Has(CampMerchants.RestockEvent(jeremiah)),
               "three days later, it restocks when he is spoken to");
        stall.QuitShop();
        yield return new WaitForSecondsRealtime(1f);
        ExpectJournal(CampQuests.ErrandsQuest.Describe(jeremiah,
            Errand.From(CovenantEvents.Stack(CampQuests.LastEvent(jeremiah)))), true);
        Next();
    }

    /// <summary>
    /// Written in step 1 and read in step 4; static fields keep them across the scene load in
    /// between.
    /// </summary>
    private static int soldId, soldLeft;

    //--------------- 5. Marsh Pack, the Hallowed Marsh camp: the walk and the nets -----------

    private static IEnumerator MarshCamp()
    {
        yield return new WaitForSecondsRealtime(2f);
        var marsh = C("jager.marsh");
        var home = RallyCamp.Find(marsh);
        Expect(home != null, "the Immaculate of the Marsh Pack waits in his camp");
        var walkTo = Array.FindIndex(CampQuests.Dungeons["HallowedMarsh"], d => d.Matches(203));    // Giants'
        CovenantEvents.RaiseTo(CampQuests.OfferEvent(marsh), new Errand(ErrandKind.Walk, walkTo).Code);
        Rally5Test.Talk(TreeOf(home), "Do you need anything from me?", "Let's go.");
        Log("Giants' village: " + CampQuests.Dungeons["HallowedMarsh"][walkTo].Name);
        Expect(CampQuests.Walking == marsh, "a walk to the Giants' village, accepted");
        yield return new WaitForSecondsRealtime(2f);
        Expect(CampWalk.Current != null, "he walks with the player");

        var roots = C("jager.deadroots");
        var neighbour = RallyCamp.Find(roots);
        Expect(neighbour != null, "the Immaculate of the Dead Roots waits in the camp too");
        var nets = Array.FindIndex(CampQuests.Dungeons["HallowedMarsh"], d => d.Matches(202));     // Jade Quarry
        CovenantEvents.RaiseTo(CampQuests.OfferEvent(roots), new Errand(ErrandKind.Nets, nets).Code);
        var netsDungeon = CampQuests.Dungeons["HallowedMarsh"][nets].Name;
        Expect(Rally5Test.Talk(TreeOf(neighbour), "Do you need anything from me?", "I'll deal with them.")
               .Contains(CampTalk.NetsOffer(netsDungeon)) && CampQuests.Active(roots).Kind == ErrandKind.Nets,
               $"hunters outside {netsDungeon}; accepted");
        ExpectJournal($"The {roots.Epithet} wants the hunters camped outside {netsDungeon} driven off.", false);
        Next();
    }

    //--------------- 6. outside, the marsh: the refused door, the hunters -------------------

    private static IEnumerator MarshOutside()
    {
        yield return new WaitForSecondsRealtime(2f);
        var marsh = C("jager.marsh");
        Expect(CampWalk.Current != null, "he follows into the marsh");

        // a door to Monsoon: he refuses it with his own line
        var door = Resources.FindObjectsOfTypeAll<InteractionSwitchArea>().FirstOrDefault(
            d => d.Area == (AreaManager.AreaEnum)200 && d.gameObject.scene.name == "HallowedMarshNewTerrain");
        Expect(door != null, "a door of Monsoon");
        // Moved 4 m to the side of the door before it is activated.
        Player.Teleport(FiCompanion.FootLevel(Player, door.transform.position + new Vector3(4f, 0f, 0f)),
                        Player.transform.rotation);
        yield return new WaitForSecondsRealtime(3f);
        Traverse.Create(door).Method("OnActivate").GetValue();
        yield return new WaitForSecondsRealtime(1.5f);
        Expect(CampWalk.RefusedArea == 200
               && CampWalk.LastRefusal.Contains("Not inside their walls. They would draw steel before I drew breath.")
               && !Player.CharacterUI.IsDialogueInProgress, "Monsoon refused by his line: " + CampWalk.LastRefusal);

        var roots = C("jager.deadroots");
        var nets = Resources.FindObjectsOfTypeAll<InteractionSwitchArea>().FirstOrDefault(
            d => d.Area == (AreaManager.AreaEnum)202 && d.gameObject.scene.name == "HallowedMarshNewTerrain");
        // Hunters spawn only once the player is near; 30 m from the quarry door counts as near.
        Expect(CampNets.Out.Count == 0, "no hunter out while the player is far");
        Player.Teleport(FiCompanion.FootLevel(Player, nets.transform.position + new Vector3(0f, 0f, -30f)),
                        Player.transform.rotation);
        yield return new WaitForSecondsRealtime(4f);
        Log("hunters: " + string.Join(", ", CampNets.Out.Select(h => $"{h.Name} {h.Stats.ActiveMaxHealth:0} hp at {h.transform.position}")));
        Expect(CampNets.Out.Count == 3 && CampNets.Out.All(h => h.Faction == Character.Factions.Bandits && !h.IsDead),
            "near the Jade Quarry: three hunters (tier 2)");
        foreach (var h in CampNets.Out.ToList()) { h.Stats.SetHealth(0f); h.Die(Vector3.zero); }
        yield return new WaitForSecondsRealtime(2.5f);
        Expect(CampNets.Cleared(roots) && CampQuests.CanTurnIn(roots), "all down: the errand can be reported");

        // given up: no reward, a day of rest, the walk is over
        Rally5Test.Talk(TreeOf(CampWalk.Current), "Where are we going again?", "Let's head back.");
        yield return new WaitForSecondsRealtime(2f);
        // Giving up gives no reward: Marsh Pack's done count stays 0.
        Expect(CampQuests.Walking == null && CampQuests.Done(marsh) == 0 && CampQuests.Resting(marsh)
               && CampWalk.Current == null, "given up: no reward, a day of rest, he goes home");
        Next();
    }

    // ------------- 8. co-op ------------------------------------------------------------

    private static IEnumerator Coop()
    {
        yield return new WaitForSecondsRealtime(3f);
        Expect(Plugin.ForceCoop && RallyCamp.Find(C("jager.marsh")) == null && RallyCamp.Find(C("jager.deadroots")) == null,
            "co-op: no Covenant character in the camp");
        // Plugin.ForceCoop is set by NetsReport before travelling here, and is reset so later
        // loads run solo.
        Expect(QuietingRune.Cast(Player, null) == "The rune stays silent: the Covenant walks alone (solo mod).",
            "co-op: the rune stays silent");
        Plugin.ForceCoop = false;
        Next();
    }

    // ------------- 7. the report: nets come back to zero; then co-op -------------------

    private static IEnumerator NetsReport()
    {
        yield return new WaitForSecondsRealtime(2f);
        var roots = C("jager.deadroots");
        var was = Potions(ErrandKind.Nets);
        var said = Rally5Test.Talk(TreeOf(RallyCamp.Find(roots)), "The hunters are gone.");
        yield return new WaitForSecondsRealtime(1f);
        // A report resets the cleared state, so the nets count comes back to zero.
        Expect(said.Contains("Then we sleep a little easier tonight. Take this.") && CampQuests.Done(roots) == 1
               && Potions(ErrandKind.Nets) == was + 1 && !CampNets.Cleared(roots),
               $"reported: a Golem Elixir or Alertness Potion ({CampQuests.LastReward})");
        Expect(RallyCamp.Find(C("jager.marsh")) != null, "the Immaculate of the Marsh Pack is back in his place");
        // Co-op is forced before the travel, so the last load of the camp sees it.
        Plugin.ForceCoop = true; Next();
    }
}
