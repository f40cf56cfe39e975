/*
 * Keeps Another Leash's state, almost entirely as CovenantEvents keys. These are a stage stack
 * (below 1 before the offer, 1 while on, 2 once finished), flags for tracking, the nervous man,
 * the two facts and failure, and a stack of clue hints. The dialogue reads the eligibility
 * properties to choose its options and calls Offer, Finish, the Learn methods and the rewards from
 * its Act nodes. AnotherLeashWorld calls CatchUp and HandOverToPurifier on scene changes. Update
 * derives the journal from the same state, and the stage-changing methods call Journal.Refresh
 * after writing.
 */
using System.Collections.Generic;
using HarmonyLib;
using ImmaculateCovenant.World;

namespace ImmaculateCovenant.Quests
{
    /// <summary>
    /// Another Leash (Q2): the player tracks the men with nets and the jar to
    /// Dead Roots, learns what is being taken, and reports back to the Immaculate.
    /// </summary>
    internal static class AnotherLeashQuest
    {
        /// <summary>Hours after the preceding quest before this one is offered.</summary>
        public const int DelayHours = 72;

        /// <summary>
        /// Item id of the Purifier quest, looked up in and given to the world host's quest
        /// knowledge.
        /// </summary>
        public const int Purifier = 7011003;

        /// <summary>
        /// <c>true</c> offers the quest at once, ignoring the delay.
        /// </summary>
        internal static bool IgnoreDelay;

        /// <summary>
        /// Journal entry keys; LogTracked, LogKevin and LogFailed are also added as CovenantEvents
        /// flags and read back through Has.
        /// </summary>
        const string LogOffered  = "altalix.immcov.q2.offered";
        const string LogTracked  = "altalix.immcov.q2.tracked";
        const string LogKevin    = "altalix.immcov.q2.kevin";
        const string LogReport   = "altalix.immcov.q2.report";
        const string LogDone     = "altalix.immcov.q2.done";
        const string LogFailed   = "altalix.immcov.q2.failed";

        /// <summary>
        /// Set to 1 by Offer or CatchUp and to 2 by Finish, both through RaiseTo.
        /// </summary>
        public static int Stage
        {
            get { return CovenantEvents.Stack("altalix.immcov.q2.stage"); }
        }

        public static bool Active
        {
            // True only at stage 1, so each step that needs the quest in progress stops once
            // Finish moves it to 2.
            get { return Stage == 1; }
        }

        public static bool Tracked
        {
            get { return CovenantEvents.Has(LogTracked); }
        }

        public static bool KevinMet
        {
            get { return CovenantEvents.Has(LogKevin); }
        }

        public static bool FactBlood
        {
            get { return CovenantEvents.Has("altalix.immcov.q2.fact.blood"); }
        }

        public static bool FactLevant
        {
            get { return CovenantEvents.Has("altalix.immcov.q2.fact.levant"); }
        }

        /// <summary>
        /// Update is the callback that decides which of these entries show and whether they are
        /// flagged.
        /// </summary>
        public static readonly JournalQuest Journal = new JournalQuest(Ids.Q2_AnotherLeash,
            "Another Leash",
            "Humans with nets hunted the Immaculate in the Hallowed Marsh.",
            Update)
            .Entry(LogOffered,
                "Humans came for the Immaculate in the Hallowed Marsh, with nets and an empty jar. It got away, and keeps to its camps.")
            .Entry(LogTracked,
                "The jar-carriers left by the old roots, west of the pilgrims' camp, where the trees burrow underground: Dead Roots.")
            .Entry(LogKevin,
                "Leaving Dead Roots, I met one of them: a thin, nervous man holding a jar like it was gold.")
            .Entry(LogReport,
                "I should tell the Immaculate what became of the jar-carriers.")
            .Entry(LogFailed,
                "Whatever the jar-carriers wanted, the marsh has gone quiet.")
            .Entry(LogDone,
                "Another leash: the Scourge's blood remembers what it was made for.");

        /// <summary>
        /// The first local character, or null without a CharacterManager. Rewards and skills go to
        /// this player, while the Purifier belongs to the world host.
        /// </summary>
        private static Character Player { get { return CharacterManager.Instance?.GetFirstLocalCharacter(); } }

        private static QuestProgress PurifierProgress
        {
            get
            {
                // Reads the world host's quest knowledge, so the Purifier state is the host's, not
                // the local player's.
                CharacterQuestKnowledge knowledge = CharacterManager.Instance?.GetWorldHostCharacter()?.Inventory?.QuestKnowledge;
                // Null here means the Purifier was never received; PurifierKnown, PurifierOver and
                // PurifierFailed all derive from this property.
                if (knowledge == null || !knowledge.IsItemLearned(Purifier))
                {
                    return null;
                }
                // Also null if the learned item is not a Quest or has no QuestProgress component.
                return (knowledge.GetItemFromItemID(Purifier) as Quest)?.GetComponent<QuestProgress>();
            }
        }

        public static bool PurifierKnown
        {
            get { return PurifierProgress != null; }
        }

        public static bool PurifierOver
        {
            // Completion alone, with no regard to success; a missing Purifier counts as not over.
            get { return PurifierProgress?.IsCompleted ?? false; }
        }

        public static bool PurifierSucceeded
        {
            // Success is its own event flag and is not read from the Purifier's progress.
            get { return CovenantEvents.Has(Events.Gave); }
        }

        public static bool PurifierFailed
        {
            // Example: Purifier completed but Events.Gave never added gives true; a Purifier not
            // yet received gives false.
            get { return PurifierOver && !PurifierSucceeded; }
        }

        /// <summary>
        /// Does nothing below stage 1. Each Write gets a flag that turns true once a later step has
        /// happened, so earlier entries are flagged as the quest moves on.
        /// </summary>
        private static void Update(JournalQuest q)
        {
            int stage = Stage;
            if (stage < 1)
            {
                return;
            }
            q.Write(LogOffered, Tracked || stage >= 2);
            if (Tracked)
            {
                // The tracking entry is flagged once the nervous man is met, the Purifier is over,
                // or the quest is finished.
                q.Write(LogTracked, KevinMet || PurifierOver || stage >= 2);
            }
            if (KevinMet)
            {
                q.Write(LogKevin, true);
            }
            // The report entry appears as soon as either finish option would show, and is flagged
            // only when finished.
            if (CanFinish || CanFinishEarly || stage >= 2)
            {
                q.Write(LogReport, stage >= 2);
            }
            if (stage >= 2)
            {
                bool failed = CovenantEvents.Has(LogFailed);
                // Only one of the two closing entries is written. The same failed flag set by
                // Finish also decides the argument to Complete.
                q.Write(failed ? LogFailed : LogDone, true);
                q.Complete(!failed);
            }
        }

        // ----- Eligibility: when the quest can be offered --------------------

        /// <summary>
        /// Membership, the preceding quest behind us, and the delay passed.
        /// </summary>
        public static bool CanOffer
        {
            get
            {
                // Stage < 1 prevents a second offer. IgnoreDelay skips only the Elapsed check; the
                // event itself must still exist.
                return Membership.IsMember && Stage < 1 && CovenantEvents.Has("HbTd6ustoU-VhQeidJcAEw") &&
                    (IgnoreDelay || CovenantEvents.Elapsed("HbTd6ustoU-VhQeidJcAEw", DelayHours));
            }
        }

        /// <summary>Ready to sort out the jar-carriers.</summary>
        public static bool CanFinish
        {
            // There are two ways to be ready: the Purifier is over, whatever its outcome, or all
            // five clues are found and the nervous man is met. Example: 4 clues with Kevin met
            // gives false here, and CanFinishEarly then holds.
            get { return Active && (PurifierOver || (Clues >= AllClues && KevinMet)); }
        }

        /// <summary>
        /// The shortcut: enough clues to report, though not everything is done.
        /// <see cref="Finish"/> checks what the player brought.
        /// </summary>
        public static bool CanFinishEarly
        {
            // Requires !CanFinish, so the two finish options never show together.
            get { return Active && !CanFinish && EnoughClues; }
        }

        /// <summary>
        /// Speak again, without the answer: the quest is on but too few clues are found.
        /// </summary>
        public static bool Reminder
        {
            // Together with CanFinishEarly, this splits the in-progress state by EnoughClues: 0 to
            // 2 clues gives the reminder, 3 or more gives the shortcut.
            get { return Active && !CanFinish && !EnoughClues; }
        }

        /// <summary>Agree to it. <paramref name="track"/>: follow the jar-carriers to Dead Roots.</summary>
        public static void Offer(bool track)
        {
            // Checked again because the dialogue Act runs after the option was picked.
            if (!CanOffer)
            {
                return;
            }
            CovenantEvents.RaiseTo("altalix.immcov.q2.stage", 1);
            if (track)
            {
                // Only the tracking answer sets LogTracked, which HandOverToPurifier requires.
                CovenantEvents.Add(LogTracked, 1);
            }
            // Refresh right after Give lets Update write the offered entry at once.
            Journal.Give();
            Journal.Refresh();
            Plugin.Log.LogMessage("[Q2] offered, tracking: " + track);
        }

        /// <summary>
        /// A member who leaves Dead Roots with enough clues before being told
        /// gets the quest as if it had been offered, and tracking.
        /// </summary>
        public static bool CanCatchUp
        {
            get
            {
                // Same as CanOffer, except that having at least three clues replaces the delay.
                return Membership.IsMember && Stage < 1 &&
                    CovenantEvents.Has("HbTd6ustoU-VhQeidJcAEw") && EnoughClues;
            }
        }

        /// <summary>
        /// Called by AnotherLeashWorld when the player walks out of Dead Roots. It has the same
        /// effect as Offer(true), including the tracking flag.
        /// </summary>
        public static void CatchUp()
        {
            if (!CanCatchUp)
            {
                return;
            }
            CovenantEvents.RaiseTo("altalix.immcov.q2.stage", 1);
            CovenantEvents.Add(LogTracked, 1);
            Journal.Give();
            Journal.Refresh();
            Plugin.Log.LogMessage("[Q2] caught up leaving Dead Roots with " +
                Clues + " notes: offered as if told, tracking");
        }

        // ----- The service: the Purifier, and the jar-carriers it chases -----

        public static void HandOverToPurifier()
        {
            // Needs the quest on with tracking, and stops once the Purifier is over.
            if (!Active || !Tracked || PurifierOver)
            {
                return;
            }
            // Given to the world host, matching where PurifierProgress looks for it.
            Character host = CharacterManager.Instance?.GetWorldHostCharacter();
            if (host == null)
            {
                return;
            }
            // Received only once; afterwards PurifierKnown is true and this step is skipped.
            if (!PurifierKnown)
            {
                host.Inventory.QuestKnowledge.ReceiveQuest(Purifier);
                Plugin.Log.LogMessage("[Q2] Purifier given");
            }
            // HuntClues is added at most once, even though this runs on every Hallowed scene load.
            if (!CovenantEvents.Has(Events.HuntClues))
            {
                CovenantEvents.Add(Events.HuntClues, 1);
            }
        }

        // ----- Kevin: optional encounter -------------------------------------

        public static void MeetKevin()
        {
            // Only while the quest is on, and only the first time.
            if (!Active || KevinMet)
            {
                return;
            }
            CovenantEvents.Add(LogKevin, 1);
            Journal.Refresh();
        }

        /// <summary>
        /// Called from the nervous man's dialogue and read back through FactBlood in the report.
        /// </summary>
        public static void LearnBlood()
        {
            CovenantEvents.Add("altalix.immcov.q2.fact.blood", 1);
        }

        public static void LearnLevant()
        {
            CovenantEvents.Add("altalix.immcov.q2.fact.levant", 1);
        }

        /// <summary>The Immaculate's line about where the Purifier's result went, or null if it did not succeed.</summary>
        public static string RecipientLine()
        {
            // Null outside success; the report calls this only behind a PurifierSucceeded branch.
            if (!PurifierSucceeded)
            {
                return null;
            }
            // Checked in order, and the first flag found wins. If Gave is set but none of these
            // are, the final headmaster line is returned.
            if (CovenantEvents.Has(Events.GaveAcaProvost))
            {
                return "And the one who paid them will work at the Gates of Catharsis, beside my kind. I wonder which of them will learn more.";
            }
            if (CovenantEvents.Has(Events.GaveMercProvost))
            {
                return "And the woman you told will squeeze silver out of him for the rest of his life. A man on a leash still works. The nets will stay in the marsh.";
            }
            if (CovenantEvents.Has(Events.GaveToCyril))
            {
                return "And Berg buried it, and keeps the man in its pocket. Another leash. The jars will keep filling.";
            }
            if (CovenantEvents.Has(Events.GaveToJager))
            {
                return "You took his silver. I can smell it on you... I will not ask why. I would only like you not to do it again.";
            }
            if (CovenantEvents.Has(Events.GaveToRissa) || CovenantEvents.Has(Events.GaveToSagard) || CovenantEvents.Has(Events.GaveMatias))
            {
                return "Now everyone knows what he did. They also know what his pack was: monsters in nets. No one will mourn my kind for it.";
            }
            return "And your headmaster put a price on the head of the one who paid them. His men will scatter. Scattered men are still men with nets.";
        }

        public static bool KilledThePack
        {
            get { return CovenantEvents.Has(Events.KilledImmaculate); }
        }

        /// <summary>
        /// Clue thresholds: 5 is needed for the full finish in CanFinish, 3 for EnoughClues.
        /// </summary>
        public const int AllClues = 5;

        public static bool EnoughClues
        {
            get { return Clues >= 3; }
        }

        public static int Clues
        {
            // The count of Hints stacked in CovenantEvents.
            get { return CovenantEvents.Stack(Events.Hints); }
        }

        /// <summary>
        /// Too few clues, or the Purifier failed without Kevin having been met.
        /// </summary>
        public static bool WouldFail
        {
            // Example: 2 clues always fail. With 4 clues and the Purifier failed, the quest fails
            // only if the nervous man was not met.
            get { return !EnoughClues || (PurifierFailed && !KevinMet); }
        }

        public static void GiveBloodReward()
        {
            Character player = Player;
            if (player == null)
            {
                return;
            }
            // Pays Reward.BloodSilver; nothing is paid without a local player.
            player.Inventory.ReceiveMoneyReward(Reward.BloodSilver);
        }

        /// <summary>The Levant fact, if they were told.</summary>
        public static void GiveLevantReward()
        {
            Character player = Player;
            if (player == null)
            {
                return;
            }
            player.Inventory.ReceiveItemReward(
                Reward.EliteDesertTunic, 1, false);
            player.Inventory.ReceiveItemReward(
                Reward.WeatherDefensePotion, 1, false);
        }

        /// <summary>
        /// Returns unless one of the finish options is open. The failed flag is added before the
        /// stage moves to 2, so the Refresh at the end makes Update pick the failed entry. Example:
        /// Purifier over with 2 clues: CanFinish and WouldFail both hold, skill is forced to 0, and
        /// nothing is taught.
        /// </summary>
        public static void Finish(int skill)
        {
            if (!CanFinish && !CanFinishEarly)
            {
                return;
            }
            Character player = Player;
            if (WouldFail)
            {
                CovenantEvents.Add(LogFailed, 1);
            }
            if (!EnoughClues)
            {
                skill = 0;
            }
            CovenantEvents.Add("Wl08NWMJokemPVfTEyT3UA", 1);
            CovenantEvents.RaiseTo("altalix.immcov.q2.stage", 2);
            // Skips a skill the player already knows, and the no-skill finish passes 0.
            if (skill != 0 && player != null && !player.Inventory.SkillKnowledge.IsItemLearned(skill))
            {
                player.Inventory.ReceiveSkillReward(skill);
            }
            Lexicons.ReturnCorrupted(player);
            Journal.Refresh();
            Plugin.Log.LogMessage("[Q2] done: kevin " + KevinMet +
                ", blood " + FactBlood + ", levant " + FactLevant +
                ", purifier over " + PurifierOver +
                " (succeeded " + PurifierSucceeded + "), clues " + Clues +
                ", failed " + CovenantEvents.Has(LogFailed) + ", skill " + skill);
        }

        /// <summary>
        /// CovenantEvents keys. Of these, only HuntClues is added in this class; the rest are only
        /// read.
        /// </summary>
        public static class Events
        {
            public const string Hints = "q--_LPc6JEeCyRUjVQSgAA";
            public const string HuntClues = "ATdhTrxJJkO4rkPYdG4vYA";
            public const string Gave = "n_qdf8jRWkKYY83X4u3ltQ";
            public const string GaveAcaProvost = "oR57iG4vf06ASa_wE_qK7w";
            public const string GaveMercProvost = "zz1HNoURekWvmFHN4WZ8iw";
            public const string GaveToCyril = "gIsll-PGyky5srZFHboCuA";
            public const string GaveToJager = "_YpTpTGglUKzg5VP7octtg";
            public const string GaveToRissa = "cEIo8vpFBEe8ceQfiNoiBQ";
            public const string GaveToSagard = "LtINGWIMYkupqbFRXkW-DQ";
            public const string GaveMatias = "58WDGzQb4ky9u7-bPWhdjw";
            public const string KilledImmaculate = "tt1zE5uBKkKqGuX3dq3Y-A";
        }

        /// <summary>
        /// What the report pays out.
        /// </summary>
        public static class Reward
        {
            /// <summary>
            /// Silver passed to ReceiveMoneyReward by GiveBloodReward.
            /// </summary>
            public const int BloodSilver = 50;

            /// <summary>
            /// Item ids given one each by GiveLevantReward.
            /// </summary>
            public const int EliteDesertTunic = 3000202;

            public const int WeatherDefensePotion = 4300160;
        }
    }
}
