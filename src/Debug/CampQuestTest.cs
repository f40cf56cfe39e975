/*
 * Drives the rallied camp NPCs through scripted errands, a merchant stall, escorted walks and a
 * hunter bounty, and asserts each outcome through SelfTest. OnLoaded is the entry point. Its first
 * call clears events left in the save, sets the camp events the test needs and calls Next, and
 * every later call starts the Run coroutine. Each phase coroutine waits in real time for the scene
 * to settle, then forces a known errand by raising its offer event and walks the NPC's dialogue
 * tree by option text. It then checks counters, inventory, journal lines and positions. The phases
 * share state, and their order matters: soldId and soldLeft are set in ChersoneseCamp and checked
 * in Arrival, and the Done counts raised in one phase are what later phases expect.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using NodeCanvas.DialogueTrees;
using SideLoader;
using UnityEngine;
using ImmaculateCovenant.Camp;
using ImmaculateCovenant.Companion;
using ImmaculateCovenant.Rally;

namespace ImmaculateCovenant.Debug;

// Run with --immcov-campquesttest.
//
// Tries the temple door, puts the Chersonese camp through an errand, a stall
// and a walk, refuses the doors he did not ask for, sends the marsh camps on a
// walk and after hunters, reports their defeat, and checks co-op.
internal static partial class CampQuestTest
{
    /// <summary>
    /// Both forward to SelfTest. Expect takes the condition and a description of what was checked,
    /// so a failing check is reported without stopping the coroutine.
    /// </summary>
    static void Log(string s) => SelfTest.Log(s);
    static void Expect(bool ok, string what) => SelfTest.Expect(ok, what);

    /// <summary>
    /// Scene names paired with a spawn point index. A pair may repeat, as the last two entries do.
    /// </summary>
    private static readonly (string scene, int spawn)[] Steps = {
        ("Monsoon",                 0),   // Elatt's errand
        ("ChersoneseDungeonsSmall", 9),
        ("ChersoneseNewTerrain",    0),
        ("ChersoneseDungeonsSmall", 1),
        ("HallowedDungeonsSmall",   9),
        ("HallowedMarshNewTerrain", 0),
        ("HallowedDungeonsSmall",   9),
        ("HallowedDungeonsSmall",   9),
    };
    /// <summary>
    /// Registry ids of the four camps that Setup marks as rallied after clearing everything. C
    /// resolves each id through RallyRegistry.
    /// </summary>
    private static readonly string[] Rallied =
        { "wild.chersonese", "jager.marsh", "jager.deadroots", "runed" };

    /// <summary>
    /// An expression-bodied property, so it is read again on every access and picks up the
    /// character present after a scene change.
    /// </summary>
    private static Character Player => CharacterManager.Instance.GetFirstLocalCharacter();
    private static RallyCandidate C(string id) => RallyRegistry.Get(id);

    /// <summary>
    /// Raw event keys that Setup removes along with the per-camp events.
    /// </summary>
    private static readonly string[] RalliedKeys = {
        "nllwi4FnR0qN7968EsJ07A", "SV3XUncnQU60ozhj9xTRpg", "1tkTEWMPbEGKmWItwxy4kQ",
        "TSqqSaAA-kekbG6ml8yQ6Q", "altalix.immcov.q1.companion"
    };
    /// <summary>
    /// Raw event keys that Setup adds with a stack of 1 only when they are absent. A key that
    /// already exists keeps its count.
    /// </summary>
    private static readonly string[] CampKeys =
        { "ZYzrMi1skUiJ4BgXXQ3sfw", "P2rqNERqN0O1RhkD1ff7_w", "bjVloYMQxk6KXx0gph2A1Q", "altalix.immcov.faction", "HbTd6ustoU-VhQeidJcAEw" };

    /// <summary>
    /// The first call marks started, prepares the save and calls Next, then returns without
    /// starting Run. Every later call starts Run on the plugin instance as a coroutine.
    /// </summary>
    private static void OnLoaded()
    {
        if (!started) { started = true; Setup(); Next(); return; }
        Plugin.Instance.StartCoroutine(Run());
    }

    // The fixture: a save can carry converted camps and errands from earlier
    // runs. Undo them all.
    private static void Setup()
    {
        var mgr = QuestEventManager.Instance;
        // For every registered camp, the rally state events (rallied, hostile, refused, key,
        // killed) are removed. Only camps for which CampQuests.Gives is true also lose their
        // errand, offer, rest and merchant events. Later checks such as Done(c) == 1 rely on these
        // counters starting from nothing.
        foreach (var c in RallyRegistry.All)
        {
            foreach (var key in new[] { c.RalliedEvent, c.HostileEvent, c.RefusedEvent, c.KeyEvent, c.KilledEvent })
                mgr.RemoveEvent(key, true);
            if (!CampQuests.Gives(c)) continue;
            foreach (var key in new[] {
                    CampQuests.DoneEvent(c), CampQuests.OfferEvent(c), CampQuests.ActiveEvent(c),
                    CampQuests.LastEvent(c), CampQuests.RestEvent(c),
                    CampMerchants.OrderEvent(c), CampMerchants.KindEvent(c) })
                mgr.RemoveEvent(key, true);
        }
        foreach (var key in RalliedKeys) mgr.RemoveEvent(key, true);
        foreach (var key in CampKeys)
            if (!CovenantEvents.Has(key)) CovenantEvents.Add(key, 1);
        // This runs after the clearing loop, so the four test camps end up rallied even if the
        // save held them in another state.
        foreach (var key in Rallied) CovenantEvents.Add(C(key).RalliedEvent, 1);

        // Logs each region's dungeon list. Later phases find entries with Matches instead of fixed
        // indexes, so the log is there to read which index a place ended up at.
        foreach (var d in CampQuests.Dungeons)
            Log($"dungeons of {d.Key}: " + string.Join(", ", d.Value.Select(x => $"{x} = {x.Name}")));
    }

    /// <summary>
    /// Sets step to 99 and logs the exception message with its stack trace as an error.
    /// </summary>
    private static void Fail(System.Exception e)
    { step = 99; Plugin.Log.LogError("immcov-campquesttest: FAILED " + e.Message + System.Environment.NewLine + e.StackTrace); }

    /*-----------------------------  helpers  ------------------------------*/

    private static DialogueTree TreeOf(Character npc) =>
        (DialogueTree)npc.transform.Find("ImmCov_TalkRig").GetComponentInChildren<DialogueTreeController>(true).graph;

    /// <summary>
    /// Sums the player's count of every reward id for the errand kind, so a check can see that
    /// exactly one reward arrived without knowing which one was picked. For example, holding 2 of
    /// one potion and 0 of the other gives 2, and receiving either one gives 3.
    /// </summary>
    private static int Potions(ErrandKind kind) =>
        CampQuests.Rewards(kind).Sum(id => Player.Inventory.ItemCount(id));

    private static void ExpectJournal(string line, bool ticked)
    {
        var journal = CampQuests.ErrandsQuest.Journal.LogEntries;
        // A null journal is logged as empty instead of throwing, and the Expect below then fails
        // on the null check.
        Log("journal: " + string.Join(" | ", journal?.Select(l => l.Text + (l.IsCompleted ? " [x]" : "")) ?? new string[0]));
        Expect(journal != null && journal.Any(l => l.Text == line && l.IsCompleted == ticked),
            $"journal: '{line}'" + (ticked ? " ticked" : ""));
    }

    // ---- the Chersonese camp

    private static IEnumerator ChersoneseCamp()
    {
        // WaitForSecondsRealtime is not affected by Time.timeScale, so the wait holds even if the
        // game is paused or slowed while the camp spawns.
        yield return new WaitForSecondsRealtime(2);
        var c = C("wild.chersonese");
        var npc = RallyCamp.Find(c);
        Expect(npc != null, "the Immaculate of the Salt Wind waits in his camp");
        // Being on the player's faction is not enough on its own. The check also needs the player
        // unable to target him and his own list of targetable factions to be empty.
        Expect(npc.Faction == Character.Factions.Player && !Player.TargetingSystem.IsTargetable(npc)
            && npc.TargetingSystem.TargetableFactions.Length == 0,
            "on the player's side: the player cannot strike him, he targets no one");

        // Raising the offer event to the code of Fetch at index 0 decides the errand in advance,
        // so the dialogue can be expected to name Ammolite.
        CovenantEvents.RaiseTo(CampQuests.OfferEvent(c), new Errand(ErrandKind.Fetch, 0).Code);
        // Talk picks the given option texts in order: first the question, then the acceptance.
        var said = Rally5Test.Talk(TreeOf(npc), "Do you need anything from me?", "I'll bring it.");
        Expect(said.Contains(CampTalk.FetchOffer("Ammolite")) && CampQuests.Active(c).Kind == ErrandKind.Fetch, "he asks for an Ammolite; accepted");
        ExpectJournal($"The {c.Epithet} asked for Ammolite.", false);

        // Asked again before he has the item, the tree must give only the reminder. Nothing may be
        // turned in yet.
        said = Rally5Test.Talk(TreeOf(npc), "What did you ask of me again?");
        Expect(said.Contains(CampTalk.FetchOffer("Ammolite")), "without it: a reminder, no turn-in");

        // This id is the one whose count must fall to zero on turn-in below.
        Player.Inventory.ReceiveItemReward(6200050, 1, false);
        yield return new WaitForSecondsRealtime(1);

        int before = Potions(ErrandKind.Fetch);
        said = Rally5Test.Talk(TreeOf(npc), "Here is what you asked for.");
        yield return new WaitForSecondsRealtime(1);
        // Four conditions must all hold: his reply, one errand done, the item taken, and exactly
        // one reward potion more than before.
        Expect(said.Contains("Good. Take this. Your kind need it more than I do.") &&
               CampQuests.Done(c) == 1 &&
               Player.Inventory.ItemCount(6200050) == 0 &&
               Potions(ErrandKind.Fetch) == before + 1,
               $"turned in: a Horror's or Illuminating Potion ({CampQuests.LastReward}), one errand done");
        ExpectJournal($"The {c.Epithet} asked for Ammolite.", true);

        said = Rally5Test.Talk(TreeOf(npc), "Do you need anything from me?");
        Expect(said.Contains("Not today. Come back tomorrow.") && !CampQuests.CanOffer(c), "then a day of rest");

        // Removing the rest event is treated here as a day passing, after which CanOffer turns
        // true again.
        CovenantEvents.Remove(CampQuests.RestEvent(c));
        Expect(CampQuests.CanOffer(c), "a day later, he has something to ask again");

        // Enough errands, and he offers a stall; a second kind later, and the
        // one chosen is his for good.
        CovenantEvents.RaiseTo(CampQuests.DoneEvent(c), 3);
        Expect(CampMerchants.Offered(c).Length == 0, "3 errands: no stall yet");

        CovenantEvents.RaiseTo(CampQuests.DoneEvent(c), 4);
        var first = CampMerchants.Offered(c);
        Expect(first.Length == 1, $"4 errands: one stall offered ({first[0]})");

        CovenantEvents.RaiseTo(CampQuests.DoneEvent(c), 8);
        var offered = CampMerchants.Offered(c);
        Expect(offered.Length == 2 && offered[0] == first[0] && offered[1] != first[0],
            $"8 errands: a second, different one ({offered[1]})");

        // Choosing by the second offer's option text sets his Kind for good and empties Offered.
        said = Rally5Test.Talk(TreeOf(npc), CampMerchants.Choice(offered[1]));
        Expect(said.Contains(CampMerchants.Accepted(offered[1]))
            && CampMerchants.Kind(c) == offered[1]
            && CampMerchants.Offered(c).Length == 0, "one chosen, for good: no more offers");
        yield return new WaitForSecondsRealtime(2);

        // The stall must exist with a pouch, and Open must succeed, before its stock is read.
        var merchant = CampMerchants.Of(npc);
        Expect(merchant != null && merchant.MerchantPouch != null, "his stall is set up");
        Expect(CampMerchants.Open(npc), "his shop opens");
        yield return new WaitForSecondsRealtime(1);

        int lines = merchant.MerchantPouch.GetContainedItems().Count;
        Log($"stall {offered[1]}: {lines} lines, silver {merchant.MerchantPouch.ContainedSilver}");
        Expect(lines > 0 && merchant.MerchantPouch.ContainedSilver > 0, "his stall has stock, and silver to buy");
        // After QuitShop and a second's wait, Buyer must be null for the shop to count as closed.
        merchant.QuitShop();
        yield return new WaitForSecondsRealtime(1);

        Expect(merchant.Buyer == null, "the shop closes");
        // soldLeft is the stock expected after one item is destroyed. A stackable item removes its
        // whole RemainingAmount, anything else removes 1. For example, two stacks of 3 and 2 give
        // ItemStackCount 5, and destroying the stack of 3 leaves 2.
        var sold = merchant.MerchantPouch.GetContainedItems().First(i => i != null);
        soldId = sold.ItemID;
        soldLeft = merchant.MerchantPouch.ItemStackCount(soldId) - (sold.IsStackable ? sold.RemainingAmount : 1);
        ItemManager.Instance.DestroyItem(sold.UID);
        yield return new WaitForSecondsRealtime(0.5f);

        // Remember is called after the item is destroyed. Arrival later expects exactly soldLeft
        // of soldId back in the stall once he returns.
        CampMerchants.Remember(npc, c);
        Log($"stall: one '{sold.Name}' sold, {soldLeft} left");
        yield return new WaitForSecondsRealtime(1);

        // A walk: he wants to see a place of the Chersonese with the player.
        int index = System.Array.FindIndex(CampQuests.Dungeons["Chersonese"], d => d.Matches(150, 1));
        CovenantEvents.RaiseTo(CampQuests.OfferEvent(c), new Errand(ErrandKind.Walk, index).Code);
        string place = CampQuests.Dungeons["Chersonese"][index].Name;
        said = Rally5Test.Talk(TreeOf(npc), "Do you need anything from me?", "Let's go.");
        Expect(said.Contains(CampTalk.WalkOffer(place)) && CampQuests.Walking == c, $"he wants to see {place}; accepted");
        yield return new WaitForSecondsRealtime(2);

        var walker = CampWalk.Current;
        var keeper = CompanionKeeper.Of(walker);
        // A null result from RallyCamp.Find means he has left his camp spot while CampWalk.Current
        // holds the walker.
        Expect(walker != null && keeper != null && RallyCamp.Find(c) == null, "he leaves his place and walks with the player");
        Log($"walker AI states: {(walker.CharacterControl as CharacterAI)?.AiStates?.Length ?? -1}");
        ExpectJournal($"The {c.Epithet} wants to see {place} with you.", false);
        Log("engaged with the player: " + string.Join(", ", Player.EngagedCharacters
            .Where(x => x != null)
            .Select(x => $"{x.name} ({x.Faction}) at {x.transform.position}")));
        var anchors = RallyCamp.Anchors["Chersonese"];
        // The player goes to anchor 0 and the walker to anchor 2, so there is a gap to close.
        // After 4 seconds he must be within 4.5 m of the player.
        Player.Teleport(FiCompanion.FootLevel(Player, anchors[0]), Player.transform.rotation);
        walker.Teleport(FiCompanion.FootLevel(walker, anchors[2]), walker.transform.rotation);
        yield return new WaitForSecondsRealtime(0.5f);

        var from = walker.transform.position;
        yield return new WaitForSecondsRealtime(4);

        // The first distance runs from the walker's start point to the player's position now, and
        // the second is the current gap.
        Log($"follow: {Vector3.Distance(from, Player.transform.position):0.0} m -> {Vector3.Distance(walker.transform.position, Player.transform.position):0.0} m");
        Expect(Vector3.Distance(walker.transform.position, Player.transform.position) < 4.5f, "he follows the player");

        // Struck down on the way, he kneels until tended.
        walker.Stats.SetHealth(0f);
        // Health goes to zero and Die is called directly. The keeper must turn this into kneeling:
        // Down set, not dead, and invincible while down.
        walker.Die(Vector3.zero, false);
        yield return new WaitForSecondsRealtime(1.5f);

        Expect(keeper.Down && !walker.IsDead && walker.Invincible, "struck down: he kneels, he does not die");
        // The player receives item 4400010 and is placed 1.5 m in front of him. After 5 seconds he
        // must be up again, no longer invincible, and above 40 % of his maximum health.
        Player.Inventory.ReceiveItemReward(4400010, 1, false);
        Player.Teleport(FiCompanion.FootLevel(Player, walker.transform.position + walker.transform.forward * 1.5f), Player.transform.rotation);
        yield return new WaitForSecondsRealtime(5);

        Expect(!keeper.Down && !walker.Invincible && walker.Stats.CurrentHealth > walker.Stats.ActiveMaxHealth * 0.4f, "tended: he stands again");
        Next();
    }

    // ---- outside in the Chersonese: the doors he did not ask for

    private static IEnumerator ChersoneseOutside()
    {
        yield return new WaitForSecondsRealtime(2);
        var c = C("wild.chersonese");
        Expect(CampWalk.Current != null && CampQuests.Walking == c, "he follows into the Chersonese");

        // For each of the two area doors in this scene, OnActivate is invoked through Traverse.
        // The walk must refuse it, recording the area in RefusedArea, and the scene must stay
        // ChersoneseNewTerrain.
        foreach (var area in new[] { (AreaManager.AreaEnum)201, (AreaManager.AreaEnum)100 })
        {
            var door = Resources.FindObjectsOfTypeAll<InteractionSwitchArea>()
                .FirstOrDefault(d => d.Area == area && d.gameObject.scene.name == "ChersoneseNewTerrain");
            Expect(door != null, $"the door to {area}");
            Traverse.Create(door).Method("OnActivate").GetValue();
            yield return new WaitForSecondsRealtime(1);
            Expect(CampWalk.RefusedArea == (int)area && SceneManagerHelper.ActiveSceneName == "ChersoneseNewTerrain",
                $"the door to {area} is refused");
        }

        // The pair passed to TestDoor is the same one used to pick the walk's place with Matches.
        CampWalk.TestDoor(150, 1);
        Next();
    }

    // ---- through the door he asked for: the walk ends

    private static IEnumerator Arrival()
    {
        yield return new WaitForSecondsRealtime(1);
        var c = C("wild.chersonese");
        int potions = Potions(ErrandKind.Walk);
        // The arrival script is recognised by its name ending in "_arrived", and a dialogue must
        // already be running.
        Expect(CampWalk.LastScript != null && CampWalk.LastScript.name.EndsWith("_arrived") && Player.CharacterUI.IsDialogueInProgress,
            "through the door he wanted: he speaks");
        var said = Rally5Test.Talk(CampWalk.LastScript);
        Player.CharacterUI.DialoguePanel.Hide();
        yield return new WaitForSecondsRealtime(2);
        // Done(c) == 9 follows from the 8 raised in ChersoneseCamp plus this walk. Walking must
        // also be cleared and one walk reward received.
        Expect(said.Contains("...Thank you. I will find my way back to the camp.") &&
               CampQuests.Walking == null &&
               CampQuests.Done(c) == 9 &&
               Potions(ErrandKind.Walk) == potions + 1,
               "the walk is done: a great potion, one more errand");
        Expect(CampWalk.Current == null, "he goes back to his camp");
        yield return new WaitForSecondsRealtime(2);

        var npc = RallyCamp.Find(c);
        var merchant = CampMerchants.Of(npc);
        Expect(merchant != null && merchant.MerchantPouch != null && merchant.MerchantPouch.ItemStackCount(soldId) == soldLeft,
            $"back in his place, his stall has what was left ({merchant?.MerchantPouch?.ItemStackCount(soldId)} of item {soldId})");
        // Removing the restock event and then opening the shop must raise it again.
        CovenantEvents.Remove(CampMerchants.RestockEvent(c));
        Expect(CampMerchants.Open(npc) && CovenantEvents.Has(CampMerchants.RestockEvent(c)), "three days later, it restocks when he is spoken to");
        merchant.QuitShop();
        yield return new WaitForSecondsRealtime(1);
        // The expected journal text is built from the errand that LastEvent's stack decodes to,
        // and that line must be ticked.
        ExpectJournal(CampQuests.ErrandsQuest.Describe(c, Errand.From(CovenantEvents.Stack(CampQuests.LastEvent(c)))), true);
        Next();
    }

    // ---- the marsh camps: a walk to the Giants' village, and hunters to drive off

    private static IEnumerator MarshCamp()
    {
        yield return new WaitForSecondsRealtime(2);
        var c = C("jager.marsh");
        var npc = RallyCamp.Find(c);
        Expect(npc != null, "the Immaculate of the Marsh Pack waits in his camp");
        SelfTest.ExpectStanding(npc, "the Immaculate of the Marsh Pack");
        SelfTest.ExpectStanding(RallyCamp.Find(C("jager.deadroots")), "the Immaculate of the Dead Roots");
        // He is switched off and back on, and after half a second ExpectStanding is run on him
        // again.
        npc.SetCharacterActive(false);
        yield return new WaitForSecondsRealtime(0.5f);
        SelfTest.ExpectStanding(npc, "the Immaculate of the Marsh Pack, switched off then back");

        // The village is found by Matches(203, 0) and the quarry by Matches(202, 0). The quarry's
        // area 202 is the door MarshOutside later looks for.
        int village = System.Array.FindIndex(CampQuests.Dungeons["HallowedMarsh"], d => d.Matches(203, 0));
        CovenantEvents.RaiseTo(CampQuests.OfferEvent(c), new Errand(ErrandKind.Walk, village).Code);
        Rally5Test.Talk(TreeOf(npc), "Do you need anything from me?", "Let's go.");
        Log("Giants' village: " + CampQuests.Dungeons["HallowedMarsh"][village].Name);
        Expect(CampQuests.Walking == c, "a walk to the Giants' village, accepted");
        yield return new WaitForSecondsRealtime(2);
        Expect(CampWalk.Current != null, "he walks with the player");

        // The second camp takes a Nets errand while the first camp's walk is still running, so two
        // camps have errands open at once.
        var roots = C("jager.deadroots");
        var rootsNpc = RallyCamp.Find(roots);
        Expect(rootsNpc != null, "the Immaculate of the Dead Roots waits in the camp too");
        int quarry = System.Array.FindIndex(CampQuests.Dungeons["HallowedMarsh"], d => d.Matches(202, 0));
        CovenantEvents.RaiseTo(CampQuests.OfferEvent(roots), new Errand(ErrandKind.Nets, quarry).Code);
        string place = CampQuests.Dungeons["HallowedMarsh"][quarry].Name;
        Expect(Rally5Test.Talk(TreeOf(rootsNpc), "Do you need anything from me?", "I'll deal with them.").Contains(CampTalk.NetsOffer(place))
            && CampQuests.Active(roots).Kind == ErrandKind.Nets, "hunters outside " + place + "; accepted");
        ExpectJournal("The " + roots.Epithet + " wants the hunters camped outside " + place + " driven off.", false);
        Next();
    }

    // ---- outside in the marsh: Monsoon's door refused, the hunters felled

    private static IEnumerator MarshOutside()
    {
        yield return new WaitForSecondsRealtime(2);
        var c = C("jager.marsh");
        Expect(CampWalk.Current != null, "he follows into the marsh");

        var door = Resources.FindObjectsOfTypeAll<InteractionSwitchArea>()
            .FirstOrDefault(d => d.Area == (AreaManager.AreaEnum)200 && d.gameObject.scene.name == "HallowedMarshNewTerrain");
        Expect(door != null, "a door of Monsoon");
        // The player is moved 4 m along x from the door and given 3 seconds before the door is
        // activated.
        Player.Teleport(FiCompanion.FootLevel(Player, door.transform.position + new Vector3(4f, 0f, 0f)), Player.transform.rotation);
        yield return new WaitForSecondsRealtime(3);
        Traverse.Create(door).Method("OnActivate").GetValue();
        yield return new WaitForSecondsRealtime(1.5f);
        // The refusal must set RefusedArea, carry his own line in LastRefusal, and leave no
        // dialogue open.
        Expect(CampWalk.RefusedArea == 200
            && CampWalk.LastRefusal.Contains("Not inside their walls. They would draw steel before I drew breath.")
            && !Player.CharacterUI.IsDialogueInProgress, "Monsoon refused by his line: " + CampWalk.LastRefusal);

        var roots = C("jager.deadroots");
        var quarryDoor = Resources.FindObjectsOfTypeAll<InteractionSwitchArea>()
            .FirstOrDefault(d => d.Area == (AreaManager.AreaEnum)202 && d.gameObject.scene.name == "HallowedMarshNewTerrain");
        // Before the teleport there must be no hunters out. The player is then put 30 m along -z
        // from the quarry door, and after 4 seconds three living Bandits hunters are expected.
        Expect(CampNets.Out.Count == 0, "no hunter out while the player is far");
        Player.Teleport(FiCompanion.FootLevel(Player, quarryDoor.transform.position + new Vector3(0f, 0f, -30f)), Player.transform.rotation);
        yield return new WaitForSecondsRealtime(4);

        Log("hunters: " + string.Join(", ", CampNets.Out.Select(h => $"{h.Name} {h.Stats.ActiveMaxHealth:0} hp at {h.transform.position}")));
        Expect(CampNets.Out.Count == 3 && CampNets.Out.All(h => h.Faction == Character.Factions.Bandits && !h.IsDead),
            "near the Jade Quarry: three hunters (tier 2)");
        // The first damage type modifier must lie between 1.05 and 1.15, meaning about 1.10. A
        // value of 11 falls outside this range and fails.
        float damage = CampNets.Out[0].Stats.m_damageTypesModifier[0].CurrentValue;
        Log($"hunter physical damage multiplier {damage:0.00}");
        Expect(damage > 1.05f && damage < 1.15f, "tier 2 hunters deal +10 % physical damage, not x11");

        // Each step is null-conditional, so a hunter without the component or a drop gives null,
        // and the check below then fails.
        var tables = CampNets.Out
            .Select(h => h.GetComponent<LootableOnDeath>()?.LootDrops?.FirstOrDefault()?.Dropper?.name)
            .ToList();
        Log("hunters' loot tables: " + string.Join(", ", tables));
        Expect(tables.All(t => t != null && t.StartsWith("DropTable_Bandit")), "each hunter carries a bandits' drop table");

        // The kills loop over a copy, so dying hunters cannot change CampNets.Out while it is
        // being walked. The copy also keeps the bodies for the loot check.
        var dead = CampNets.Out.ToList();
        foreach (var hunter in dead)
        {
            hunter.Stats.SetHealth(0f);
            hunter.Die(Vector3.zero, false);
        }
        yield return new WaitForSecondsRealtime(2.5f);

        var drops = dead
            .Select(h => h.Inventory?.Pouch?.GetContainedItems()?.Select(i => i.Name).ToList() ?? new List<string>())
            .ToList();
        Log("hunters' drops: " + string.Join(" | ", drops.Select(d => string.Join(", ", d))));
        Expect(drops.All(d => d.Count > 0), "each fallen hunter has loot");
        // With all hunters down, Cleared and CanTurnIn must both be true before anything is
        // reported.
        Expect(CampNets.Cleared(roots) && CampQuests.CanTurnIn(roots), "all down: the errand can be reported");

        // The walk is abandoned by talking to the walker. No reward is expected, so Done(c) stays
        // 0, and he must be resting and have left the walk.
        Rally5Test.Talk(TreeOf(CampWalk.Current), "Where are we going again?", "Let's head back.");
        yield return new WaitForSecondsRealtime(2);
        Expect(CampQuests.Walking == null && CampQuests.Done(c) == 0 && CampQuests.Resting(c) && CampWalk.Current == null,
            "given up: no reward, a day of rest, he goes home");
        Next();
    }

    // ---- back in the camp: the hunters' defeat reported

    private static IEnumerator NetsReport()
    {
        yield return new WaitForSecondsRealtime(2);
        var roots = C("jager.deadroots");
        var npc = RallyCamp.Find(roots);
        int potions = Potions(ErrandKind.Nets);
        var said = Rally5Test.Talk(TreeOf(npc), "The hunters are gone.");
        yield return new WaitForSecondsRealtime(1);
        // Reporting to his camp must add exactly one errand and one reward, and must reset Cleared
        // to false.
        Expect(said.Contains("Then we sleep a little easier tonight. Take this.") &&
               CampQuests.Done(roots) == 1 &&
               Potions(ErrandKind.Nets) == potions + 1 &&
               !CampNets.Cleared(roots),
               $"reported: a Golem Elixir or Alertness Potion ({CampQuests.LastReward})");
        Expect(RallyCamp.Find(C("jager.marsh")) != null, "the Immaculate of the Marsh Pack is back in his place");
        // ForceCoop is turned on as the last action of this phase, before Next.
        Plugin.ForceCoop = true;
        Next();
    }
}
