/*
 * Names every quest event the mod reads or writes, and registers the mod's own through SideLoader
 * as logbook entries that persist in the save. Quest progress is held in stack counts: a stackable
 * stage event is raised from 1 upward to mark how far a quest went, while plain events record
 * one-off facts by being present. The access helpers wrap the game's QuestEventManager, so callers
 * get 0 or false while it is absent. Register runs once from the plugin's Awake.
 */
using System;
using ImmaculateCovenant.Camp;
using ImmaculateCovenant.Quests;
using ImmaculateCovenant.Rally;
using SideLoader.Managers;

namespace ImmaculateCovenant
{
    // The mod's own quest events. They persist through the save.
    internal static class CovenantEvents
    {
        /// <summary>
        /// Uids in the altalix.immcov namespace are created by Register below; the opaque ones
        /// further down belong to the game and are only read or cleared.
        /// </summary>
        public const string FactionImmaculate = "altalix.immcov.faction";
        /// <summary>
        /// Stackable, so the stage is the stack count: 3 means the oath was sworn, and Stack
        /// returns 0 before the quest is offered.
        /// </summary>
        public const string Q0Stage = "altalix.immcov.q0.stage"; // 1 offered, 2 task done, 3 sworn
        public const string Q0TaskCartilage = "altalix.immcov.q0.task.cartilage";
        public const string Q0TaskMark = "altalix.immcov.q0.task.mark";
        public const string Q0TaskBook = "altalix.immcov.q0.task.book";

        public const string LightMenderGiven = "altalix.immcov.lexicon.lightmender";
        public const string ForbiddenGiven = "altalix.immcov.lexicon.forbidden";

        /// <summary>
        /// Same scheme as Q0Stage: the stack count is the stage, so a check such as Stack(Q1Stage)
        /// &gt;= 3 means the pair has sailed.
        /// </summary>
        public const string Q1Stage = "altalix.immcov.q1.stage"; // 1 offered, 2 together, 3 sailed, 4 done
        public const string Q1Companion = "altalix.immcov.q1.companion"; // the player travels with the Immaculate
        public const string Q1Failed = "altalix.immcov.q1.failed"; // lost during the companionship
        public const string Q1VitalHealth = "altalix.immcov.q1.vital.health";
        public const string Q1VitalStamina = "altalix.immcov.q1.vital.stamina";
        public const string Q1VitalMana = "altalix.immcov.q1.vital.mana";
        public const string Q1ZephyrienDone = "altalix.immcov.q1.zephyrien";
        public const string CorruptedLexiconGiven = "altalix.immcov.lexicon.corrupted";

        public const string Q2Stage = "altalix.immcov.q2.stage"; // 1 offered, 2 done
        public const string Q2Tracked = "altalix.immcov.q2.tracked";
        public const string Q2KevinMet = "altalix.immcov.q2.kevin";
        public const string Q2FactBlood = "altalix.immcov.q2.fact.blood";
        public const string Q2FactLevant = "altalix.immcov.q2.fact.levant";
        public const string Q2Failed = "altalix.immcov.q2.failed"; // purifier down before Q2 ended

        public const string Rallied = "altalix.immcov.rallied"; // finale: Immaculates rallied to the Covenant

        // External events
        public const string FactionChosen = "bjVloYMQxk6KXx0gph2A1Q";
        public const string FactionBlueChamber = "nllwi4FnR0qN7968EsJ07A";
        public const string FactionHeroicKingdom = "SV3XUncnQU60ozhj9xTRpg";
        public const string FactionHolyMission = "1tkTEWMPbEGKmWItwxy4kQ";
        public const string FactionSorobore = "TSqqSaAA-kekbG6ml8yQ6Q";
        public const string DoneQuest0 = "P2rqNERqN0O1RhkD1ff7_w";
        public const string DoneQuest1 = "HbTd6ustoU-VhQeidJcAEw";
        public const string DoneQuest2 = "Wl08NWMJokemPVfTEyT3UA";
        public const string ReadyQ3 = "M9jv0FFhbEmAEham4pMO3Q";
        public const string VendavelQuestTimer = "bm3rB3abI0KFok2x5P0lrg";
        public const string CallToAdventureCompleted = "ZYzrMi1skUiJ4BgXXQ3sfw";
        public const string ImmaculateDead = "MTRMDD0o0UGhfrQ4-pRNYw";

        public static void Register()
        {
            // Faction
            Create(FactionImmaculate, "IC_FactionCommitment", "Faction_Immaculate", "Player chose the Immaculate Covenant");

            // The camp Immaculate's gifts
            Create("altalix.immcov.fi.gift", "IC_General", "FI_Gift", "The Immaculate's gift was given");
            Create("altalix.immcov.fi.refused", "IC_General", "FI_Gift_Refused", "The Immaculate's gift was refused");

            // Let Me Dream
            Create(Q0Stage, "IC_Q0_Recruitment", "Q0_Stage", "1 offered, 2 task done, 3 sworn", stackable: true);
            Create(Q0TaskCartilage, "IC_Q0_Recruitment", "Q0_Task_Cartilage", "Gave 3 Thorny Cartilage");
            Create(Q0TaskMark, "IC_Q0_Recruitment", "Q0_Task_Mark", "Showed the Scourge's mark (Corruption)");
            Create(Q0TaskBook, "IC_Q0_Recruitment", "Q0_Task_Book", "Gave a lexicon");
            Create(LightMenderGiven, "IC_Books", nameof(LightMenderGiven), "The Immaculate keeps the Light Mender's Lexicon");
            Create(ForbiddenGiven, "IC_Books", nameof(ForbiddenGiven), "The Immaculate keeps a Forbidden Knowledge lexicon");

            // Two Hearts
            Create(Q1Stage, "IC_Q1_TwoHearts", "Q1_Stage", "1 offered, 2 together, 3 sailed, 4 done", stackable: true);
            Create(Q1Companion, "IC_Q1_TwoHearts", "Q1_Companion", "The Immaculate travels with the player");
            Create(Q1Failed, "IC_Q1_TwoHearts", "Q1_Failed", "The Immaculate was lost during the companionship");
            Create(Q1VitalHealth, "IC_Q1_TwoHearts", "Q1_Vital_Health", "Talked about health");
            Create(Q1VitalStamina, "IC_Q1_TwoHearts", "Q1_Vital_Stamina", "Talked about stamina");
            Create(Q1VitalMana, "IC_Q1_TwoHearts", "Q1_Vital_Mana", "Talked about mana at the Ley Line");
            Create(Q1ZephyrienDone, "IC_Q1_TwoHearts", "Q1_Zephyrien", "Zephyrien beaten in the Conflux Chambers");
            Create(CorruptedLexiconGiven, "IC_Books", nameof(CorruptedLexiconGiven), "The Corrupted Lexicon was handed back");
            // The Two Hearts places, rally and camp quests register their own events, but they do
            // it in this same pass.
            TwoHeartsPlaces.Register();

            // Another Leash
            Create(Q2Stage, "IC_Q2_AnotherLeash", "Q2_Stage", "1 offered, 2 done", stackable: true);
            Create(Q2Tracked, "IC_Q2_AnotherLeash", "Q2_Tracked", "Went after the jar-carriers (Dead Roots)");
            Create(Q2KevinMet, "IC_Q2_AnotherLeash", "Q2_KevinMet", "Met Kevin leaving Dead Roots");
            Create(Q2FactBlood, "IC_Q2_AnotherLeash", "Q2_Fact_Blood", "Kevin let slip: Immaculate blood, by the jar");
            Create(Q2FactLevant, "IC_Q2_AnotherLeash", "Q2_Fact_Levant", "Kevin let slip: he goes back to Levant");
            Create(Q2Failed, "IC_Q2_AnotherLeash", "Q2_Failed", "Purifier failed before Q2 ended");

            // The finale
            Create(Rallied, "IC_General", nameof(Rallied), "Immaculates rallied to the Covenant (finale)", stackable: true);

            // Rally and camp events
            RallyRegistry.RegisterEvents();
            CampQuests.RegisterEvents();
        }

        /// <summary>
        /// Passes timed and stackable through, with the logbook flag always on; no call in this
        /// file asks for a timed event.
        /// </summary>
        private static void Create(string uid, string family, string name, string desc,
            bool stackable = false, bool timed = false)
        {
            CustomQuests.CreateQuestEvent(
                uid,
                timed,
                stackable,
                true, // shown in the logbook
                family,
                name,
                desc);
        }

        // --- access ---
        public static bool Has(string uid) =>
            QuestEventManager.Instance != null && QuestEventManager.Instance.HasQuestEvent(uid);

        /// <summary>
        /// A negative stack from the manager is read as 0, and so is a missing manager. A stage
        /// check is therefore simply false before a save is loaded.
        /// </summary>
        public static int Stack(string uid) =>
            QuestEventManager.Instance == null
                ? 0
                : Math.Max(0, QuestEventManager.Instance.GetEventCurrentStack(uid));

        /// <summary>
        /// A stack of zero or less is ignored, which lets RaiseTo call this without checking the
        /// difference first.
        /// </summary>
        public static void Add(string uid, int stack = 1)
        {
            if (stack > 0) QuestEventManager.Instance.AddEvent(uid, stack, true);
        }

        /// <summary>
        /// Does nothing when the manager is absent.
        /// </summary>
        public static void Remove(string uid) => QuestEventManager.Instance?.RemoveEvent(uid, true);

        /// <summary>
        /// Raises the stack to value but never lowers it. With the stage at 1, RaiseTo(uid, 3) adds
        /// 2. With the stage at 3 or more, the difference is zero or negative and Add skips it.
        /// </summary>
        public static void RaiseTo(string uid, int value) => Add(uid, value - Stack(uid));

        /// <summary>
        /// An event never added never counts as elapsed. Otherwise the game's manager decides
        /// whether the given hours have passed for it.
        /// </summary>
        public static bool Elapsed(string uid, int hours) =>
            Has(uid) && QuestEventManager.Instance.CheckEventExpire(uid, hours);

        /// <summary>
        /// Game events that Membership merges into its locked set: they are cleared on joining and
        /// kept from being recorded again while the player is a member.
        /// </summary>
        public static readonly string[] OtherCampsVisited =
        {
            "esrjYN5-c0m8keOg90Y3_w",
            "5WhWAil3tEmon4-3uBqZiQ",
            "3NcmHOsj6USG4jwTm2_W0A",
            "D7mq-YiVdESQPjm1g8CX5A",
            "IHPdYtJA-UOACoeqm-cPTQ",
            "nWcZgFRgwkilRj8koIaTRw",
        };
    }
}
