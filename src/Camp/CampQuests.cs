using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using ImmaculateCovenant.Companion;
using ImmaculateCovenant.Dialogue;
using ImmaculateCovenant.Quests;
using ImmaculateCovenant.Rally;
using UnityEngine;

namespace ImmaculateCovenant.Camp;

/// <summary>
/// The camp errands: a rallied camp offers a walk to a dungeon, an item to fetch,
/// or hunters to drive off. Every step is kept as a quest event in the save.
/// </summary>
internal static class CampQuests
{
    /// <summary>Game hours after an errand ends until the next errand is offered.</summary>
    public const int RestHours = 24;

    // What an errand pays, drawn uniformly.
    public static int[] Rewards(ErrandKind kind) => kind switch
    {
        ErrandKind.Walk => new[] { 4300240, 4300250, 4300260 },
        ErrandKind.Fetch => new[] { 4300340, 4300330 },
        _ => new[] { 4300230, 4300350 },
    };

    /// <summary>
    /// The localization key is built from the spawn, so H(3) names "Scene_Harmattan_DungeonsSmall3"
    /// in area 450.
    /// </summary>
    private static Dungeon H(int spawn) => new Dungeon($"Scene_Harmattan_DungeonsSmall{spawn}", 450, spawn);

    /// <summary>The dungeons an errand can point at, by home camp.</summary>
    public static readonly Dictionary<string, Dungeon[]> Dungeons = new()
    {
        {
            "Chersonese",
            new[]
            {
                new Dungeon(103), new Dungeon(104), new Dungeon(105), new Dungeon(107),
                new Dungeon(108), new Dungeon(110), new Dungeon(111),
                new Dungeon(150, 1), new Dungeon(150, 2), new Dungeon(150, 3),
                new Dungeon(150, 4), new Dungeon(150, 5), new Dungeon(150, 6),
                new Dungeon(150, 7), new Dungeon(150, 8)
            }
        },
        {
            "HallowedMarsh",
            new[]
            {
                new Dungeon(202), new Dungeon(203), new Dungeon(204), new Dungeon(206),
                new Dungeon(207), new Dungeon(208), new Dungeon(209),
                new Dungeon(250, 1), new Dungeon(250, 2), new Dungeon(250, 3),
                new Dungeon(250, 4), new Dungeon(250, 5), new Dungeon(250, 7)
            }
        },
        {
            "Enmerkar",
            new[]
            {
                new Dungeon(502), new Dungeon(503), new Dungeon(504), new Dungeon(505), new Dungeon(506),
                new Dungeon(550, 1), new Dungeon(550, 2), new Dungeon(550, 3), new Dungeon(550, 4),
                new Dungeon(550, 5), new Dungeon(550, 6), new Dungeon(550, 8), new Dungeon(550, 9)
            }
        },
        {
            "Abrassar",
            new[]
            {
                new Dungeon(302), new Dungeon(303), new Dungeon(304), new Dungeon(305), new Dungeon(306), new Dungeon(307),
                new Dungeon(350, 1), new Dungeon(350, 2), new Dungeon(350, 3), new Dungeon(350, 4),
                new Dungeon(350, 5), new Dungeon(350, 7), new Dungeon(350, 8)
            }
        },
        {
            "AntiqueField",
            new[]
            {
                new Dungeon(402), new Dungeon(404), new Dungeon(405), new Dungeon(406), new Dungeon(407),
                new Dungeon(408), new Dungeon(409),
                H(1), H(2), H(3), H(4), H(5), H(6), H(7)
            }
        },
        {
            "Caldera",
            new[]
            {
                new Dungeon(603), new Dungeon(604), new Dungeon(606), new Dungeon(607),
                new Dungeon(608), new Dungeon(609), new Dungeon(610), new Dungeon(611), new Dungeon(612),
                new Dungeon("Scene_Caldera_SmallDungeon06", 650, 0),
                new Dungeon("Scene_Caldera_SmallDungeon01", 650, 1),
                new Dungeon("Scene_Caldera_SmallDungeon07", 650, 2),
                new Dungeon("Scene_Caldera_SmallDungeon02", 650, 4),
                new Dungeon("Scene_Caldera_SmallDungeon04", 650, 5),
                new Dungeon("Scene_Caldera_SmallDungeon10", 650, 6, 7, 12),
                new Dungeon("Scene_Caldera_SmallDungeon08", 650, 8),
                new Dungeon("Scene_Caldera_SmallDungeon11", 650, 11)
            }
        },
    };

    /// <summary>What a fetch errand asks for, by home camp.</summary>
    public static readonly Dictionary<string, Wanted[]> Wants = new()
    {
        { "Chersonese", new Wanted[] { new Wanted(6200050, 1) } },
        { "Enmerkar", new Wanted[] { new Wanted(6200060, 1), new Wanted(6400080, 1) } },
        { "Abrassar", new Wanted[] { new Wanted(6000070, 6), new Wanted(6400070, 1) } },
        { "AntiqueField", new Wanted[] { new Wanted(6200170, 1) } },
        { "Caldera", new Wanted[] { new Wanted(6400170, 2), new Wanted(6400160, 2) } },
        { "HallowedMarsh", new Wanted[] { new Wanted(4000250, 1), new Wanted(6400070, 1) } },
    };

    // The camp's evidence in the save (CovenantEvents):
    // - Done is hidden: the count of errands turned in.
    // - Offer, Active, Last: kind * 1000 + index into the tables above; 0 when none.
    // - Rest: timed, for RestHours game hours after an errand ends.
    private static string Ev(RallyCandidate c, string what) => $"altalix.immcov.camp.{c.Id}.{what}";
    /// <summary>
    /// Every key carries the camp's Id, so each camp's errands are kept apart in the save.
    /// </summary>
    public static string DoneEvent(RallyCandidate c) => Ev(c, "done");
    public static string OfferEvent(RallyCandidate c) => Ev(c, "offer");
    public static string ActiveEvent(RallyCandidate c) => Ev(c, "active");
    public static string LastEvent(RallyCandidate c) => Ev(c, "last");
    public static string RestEvent(RallyCandidate c) => Ev(c, "rest");

    /// <summary>Registers the events of every camp that gives errands.</summary>
    public static void RegisterEvents()
    {
        // The Butcher's camp registers no events, so no reads of its events should be relied on.
        foreach (RallyCandidate c in RallyRegistry.All.Where(Gives))
        {
            Create(DoneEvent(c), $"Camp_{c.Id}_Done", $"{c.Epithet}: errands done well (hidden count)", stackable: true);
            Create(OfferEvent(c), $"Camp_{c.Id}_Offer", $"{c.Epithet}: errand drawn, not accepted yet (kind x 1000 + index)", stackable: true);
            Create(ActiveEvent(c), $"Camp_{c.Id}_Active", $"{c.Epithet}: errand under way (kind x 1000 + index)", stackable: true);
            Create(LastEvent(c), $"Camp_{c.Id}_Last", $"{c.Epithet}: last errand ended (journal)", stackable: true);
            // Timed, not stackable: Resting measures game hours from when this event was last
            // raised.
            Create(RestEvent(c), $"Camp_{c.Id}_Rest", $"{c.Epithet}: no errand before a day has passed", timed: true);
            Create(CampNets.ClearedEvent(c), $"Camp_{c.Id}_NetsCleared", $"{c.Epithet}: the hunters of his errand are down");
            CampMerchants.RegisterEvents(c, Create);
        }
    }

    private static void Create(string uid, string name, string desc, bool stackable = false, bool timed = false) =>
        SideLoader.Managers.CustomQuests.CreateQuestEvent(uid, timed, stackable, true, "IC_Camp", name, desc);

    /// <summary>Whether a camp gives errands; the Butcher's does not.</summary>
    public static bool Gives(RallyCandidate c) => c.Kind != RallyKind.Butcher;

    /// <summary>
    /// Zero while the event is missing, since a stack count is read.
    /// </summary>
    public static int Done(RallyCandidate c) => CovenantEvents.Stack(DoneEvent(c));
    /// <summary>
    /// A missing event reads as 0, which Errand.From treats as no errand.
    /// </summary>
    public static Errand Offer(RallyCandidate c) => Errand.From(CovenantEvents.Stack(OfferEvent(c)));
    public static Errand Active(RallyCandidate c) => Errand.From(CovenantEvents.Stack(ActiveEvent(c)));

    /// <summary>
    /// Both checks are needed: a camp that never rested has no event and is not resting.
    /// </summary>
    public static bool Resting(RallyCandidate c) =>
        CovenantEvents.Has(RestEvent(c)) && !CovenantEvents.Elapsed(RestEvent(c), RestHours);

    /// <summary>Whether this camp can set down a fresh errand.</summary>
    public static bool CanOffer(RallyCandidate c) =>
        Gives(c)
        && c.Rallied
        && Active(c).IsNone
        && !Resting(c);

    /// <summary>The camp whose walk is under way, if any. One at a time.</summary>
    public static RallyCandidate Walking => RallyRegistry.All.FirstOrDefault(c => Gives(c) && Active(c).Kind == ErrandKind.Walk);

    /// <summary>The dungeon a walk or nets errand points at, or null for a fetch.</summary>
    public static Dungeon DungeonOf(RallyCandidate c, Errand e)
    {
        if (e.Kind == ErrandKind.Fetch) return null;
        // The index is checked against the table, so a save whose Param outruns a shorter table
        // yields null, not an exception.
        return Dungeons.TryGetValue(c.HomeCamp, out Dungeon[] list) && e.Param < list.Length ? list[e.Param] : null;
    }

    /// <summary>The item a fetch errand asks for, or null for another kind.</summary>
    public static Wanted WantedOf(RallyCandidate c, Errand e) =>
        e.Kind == ErrandKind.Fetch && Wants.TryGetValue(c.HomeCamp, out Wanted[] list) && e.Param < list.Length
            ? list[e.Param]
            : null;

    private static void Log(string s) => Plugin.Log.LogMessage($"[Camp] {s}");

    /// <summary>Sets the errand at hand, drawing it if none has been offered yet.</summary>
    public static Errand Draw(RallyCandidate c)
    {
        Errand current = Offer(c);
        // An offer already drawn stays put, so talking again repeats the same errand instead of
        // rerolling it.
        if (!current.IsNone) return current;

        // Only one walk at a time, and none while the companion is wanted:
        // then the draw skips walks.
        ErrandKind[] drawable = Walking != null || FiCompanion.Wanted
            ? new[] { ErrandKind.Fetch, ErrandKind.Nets }
            : new[] { ErrandKind.Walk, ErrandKind.Fetch, ErrandKind.Nets };
        // UnityEngine.Random.Range with ints excludes the upper bound, so every index 0..Length-1
        // can come up.
        ErrandKind kind = drawable[UnityEngine.Random.Range(0, drawable.Length)];
        // This indexes the tables directly; a camp missing from Wants or Dungeons would throw
        // here.
        int count = kind == ErrandKind.Fetch ? Wants[c.HomeCamp].Length : Dungeons[c.HomeCamp].Length;
        // Walk and nets share the dungeon table, so both draw from the same index range.
        current = new Errand(kind, UnityEngine.Random.Range(0, count));
        // The offer is stored as its code, kind * 1000 + index; e.g. a fetch of index 1 is stored
        // as 2001 if Fetch is kind 2.
        CovenantEvents.RaiseTo(OfferEvent(c), current.Code);
        Log($"{c.Id} offers {kind} {(kind == ErrandKind.Fetch ? WantedOf(c, current)?.Text : DungeonOf(c, current)?.ToString())}");
        return current;
    }

    /// <summary>The errand as the camp states it now: an offered walk is redrawn while another walk is under way or the companion is wanted.</summary>
    public static Errand Current(RallyCandidate c)
    {
        Errand e = Offer(c);
        // An offer drawn earlier may be a walk that is no longer allowed, so it is dropped and
        // redrawn from the narrower pool.
        if (e.Kind == ErrandKind.Walk && (Walking != null || FiCompanion.Wanted))
        {
            // The offer must be cleared first, or Draw would just return the old walk.
            CovenantEvents.Remove(OfferEvent(c));
            e = Draw(c);
        }
        return e;
    }

    /// <summary>Takes the offered errand on: the camp stops offering it and starts watching for it. A walk begins at once.</summary>
    public static void Accept(RallyCandidate c)
    {
        Errand errand = Offer(c);
        // Nothing offered means nothing to accept, so a second accept does nothing.
        if (errand.IsNone) return;
        // The offer is removed before the errand turns active, so a camp never holds both for the
        // same errand.
        CovenantEvents.Remove(OfferEvent(c));
        CovenantEvents.RaiseTo(ActiveEvent(c), errand.Code);
        Log($"{c.Id}: {errand.Kind} accepted");
        CampQuests.ErrandsQuest.Refresh();
        // Only a walk starts at once; fetch and nets wait until CanTurnIn holds.
        if (errand.Kind == ErrandKind.Walk)
        {
            CampWalk.Begin(c);
        }
    }

    /// <summary>Whether the active errand can be handed in: the fetched items in hand, or the hunters gone.</summary>
    public static bool CanTurnIn(RallyCandidate c)
    {
        Errand e = Active(c);
        // Nets is judged by the cleared flag alone, never by the inventory.
        if (e.Kind == ErrandKind.Nets) return CampNets.Cleared(c);
        Wanted want = e.Kind == ErrandKind.Fetch ? WantedOf(c, e) : null;
        Character ch = CharacterManager.Instance?.GetFirstLocalCharacter();
        // Only the first local character's inventory counts, and it must hold the full quantity.
        return want != null && ch != null && ch.Inventory.ItemCount(want.ItemID) >= want.Quantity;
    }

    /// <summary>Pays out: consumes a fetch errand's items, then finishes the errand as a success.</summary>
    public static void TurnIn(RallyCandidate c)
    {
        // Checked again here, so the items are only taken when the full count is in hand.
        if (!CanTurnIn(c)) return;
        Wanted want = WantedOf(c, Active(c));
        // Null for nets, so only a fetch takes items.
        if (want != null) CharacterManager.Instance.GetFirstLocalCharacter().Inventory.RemoveItem(want.ItemID, want.Quantity);
        Finish(c, true);
    }

    /// <summary>Ends the active errand, success or not, and starts the 24-hour rest.</summary>
    public static void Finish(RallyCandidate c, bool success)
    {
        Errand e = Active(c);
        // Without an active errand there is nothing to end, so no rest starts and no reward is
        // paid.
        if (e.IsNone) return;
        CovenantEvents.Remove(ActiveEvent(c));
        CovenantEvents.Remove(CampNets.ClearedEvent(c)); // a cleared flag must not ride along to the next nets errand
        // Removed first so RaiseTo writes the new code rather than adding to the old stack.
        CovenantEvents.Remove(LastEvent(c));
        CovenantEvents.RaiseTo(LastEvent(c), e.Code);
        // The rest is removed and added afresh so its 24 hours count from this moment.
        CovenantEvents.Remove(RestEvent(c));
        CovenantEvents.Add(RestEvent(c), 1);
        if (success)
        {
            CovenantEvents.Add(DoneEvent(c), 1);
            int[] pool = Rewards(e.Kind);
            int reward = pool[UnityEngine.Random.Range(0, pool.Length)];
            // With no local character the reward is skipped, but LastReward is still set.
            CharacterManager.Instance.GetFirstLocalCharacter()?.Inventory.ReceiveItemReward(reward, 1, false);
            LastReward = reward;
        }
        Log($"{c.Id}: {e.Kind} {(success ? "done" : "failed")}, {Done(c)} done in all");
        CampQuests.ErrandsQuest.Refresh();
    }

    /// <summary>The item the last errand reward gave.</summary>
    internal static int LastReward;

    /// <summary>
    /// Kin's Errands: the journal quest that lists each camp's running
    /// or last errand.
    /// </summary>
    internal static class ErrandsQuest
    {
        public static readonly JournalQuest Journal = Build();

        private static string LogOf(RallyCandidate c) => $"altalix.immcov.camp.log.{c.Id}";

        private static JournalQuest Build()
        {
            // The number is the quest's id; changing it would split it from saves that already
            // know the quest.
            JournalQuest q = new JournalQuest(Ids.Camp_KinErrands, "Kin's Errands",
                "The Immaculates of the Covenant's camps ask small things of you, now and then.", Update);
            foreach (RallyCandidate c in RallyRegistry.All.Where(CampQuests.Gives))
            {
                // One entry per errand-giving camp; "{1}" is filled in by Update through
                // WriteParams.
                q.Entry(LogOf(c), "{1}");
            }
            return q;
        }

        public static string Describe(RallyCandidate c, Errand e) =>
            e.Kind switch
            {
                ErrandKind.Walk => $"The {c.Epithet} wants to see {CampQuests.DungeonOf(c, e)?.Name} with you.",
                ErrandKind.Fetch => $"The {c.Epithet} asked for {CampQuests.WantedOf(c, e)?.Text}.",
                ErrandKind.Nets => $"The {c.Epithet} wants the hunters camped outside {CampQuests.DungeonOf(c, e)?.Name} driven off.",
                _ => c.Epithet,
            };

        /// <summary>
        /// Camps with neither an active nor a last errand are left unwritten.
        /// </summary>
        private static void Update(JournalQuest q)
        {
            foreach (RallyCandidate c in RallyRegistry.All.Where(CampQuests.Gives))
            {
                Errand active = CampQuests.Active(c);
                if (!active.IsNone)
                {
                    // A running errand is written as not done; a last one is written as done.
                    q.WriteParams(LogOf(c), false, Describe(c, active));
                }
                else if (CovenantEvents.Has(CampQuests.LastEvent(c)))
                {
                    q.WriteParams(LogOf(c), true, Describe(c, Errand.From(CovenantEvents.Stack(CampQuests.LastEvent(c)))));
                }
            }
        }

        /// <summary>Hands the quest out once any camp has an active or past errand, else refreshes an existing copy.</summary>
        public static void Refresh()
        {
            // The quest is not handed out until some camp has an active or finished errand.
            if (!RallyRegistry.All.Any(c => CampQuests.Gives(c) && (!CampQuests.Active(c).IsNone || CovenantEvents.Has(CampQuests.LastEvent(c)))))
            {
                return;
            }
            if (!Journal.IsKnown)
            {
                // Giving the quest fills it in, so no refresh follows in the same call.
                Journal.Give();
                return;
            }
            Journal.Refresh();
        }
    }
}
