using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ImmaculateCovenant.Quests
{
    /// <summary>
    /// Q2, Another Leash: humans with nets hunted the Immaculate in the marsh. Offered by Ostwick,
    /// it tracks the jar-carriers, the one met leaving Dead Roots, the facts learnt from him, and
    /// the report that ends it with one of two lessons when enough clues were found.
    /// </summary>
    internal static class AnotherLeashQuest
    {
        /// <summary>
        /// Ids of events shared with other content. They must match exactly and are compared as
        /// given.
        /// </summary>
        public static class Events
        {
            public const string Hints = "q--_LPc6JEeCyRUjVQSgAA";
            public const string HuntClues = "ATdhTrxJJkO4rkPYdG4vYA";

            public const string Gave = "n_qdf8jRWkKYY83X4u3ltQ";
            public const string GaveMercProvost = "zz1HNoURekWvmFHN4WZ8iw";
            public const string GaveAcaProvost = "oR57iG4vf06ASa_wE_qK7w";
            public const string GaveToSagard = "LtINGWIMYkupqbFRXkW-DQ";
            public const string GaveToCyril = "gIsll-PGyky5srZFHboCuA";
            public const string GaveToRissa = "cEIo8vpFBEe8ceQfiNoiBQ";
            public const string GaveToJager = "_YpTpTGglUKzg5VP7octtg";
            public const string GaveMatias = "58WDGzQb4ky9u7-bPWhdjw";

            public const string KilledImmaculate = "tt1zE5uBKkKqGuX3dq3Y-A";
        }

        public static class Reward
        {
            public const int BloodSilver = 50;
            public const int EliteDesertTunic = 3000202;
            public const int WeatherDefensePotion = 4300160;
        }

        /// <summary>Delay after the first resident is met before the offer.</summary>
        public const int DelayHours = 72;

        public const int Purifier = 7011003;

        internal static bool IgnoreDelay;

        private const string LogOffered = "altalix.immcov.q2.offered";
        private const string LogTracked = "altalix.immcov.q2.tracked";
        private const string LogKevin = "altalix.immcov.q2.kevin";
        private const string LogReport = "altalix.immcov.q2.report";
        private const string LogDone = "altalix.immcov.q2.done";
        private const string LogFailed = "altalix.immcov.q2.failed";

        /// <summary>
        /// Stage 0 means not offered, 1 means active, and 2 means finished. RaiseTo only moves it
        /// upward.
        /// </summary>
        public static int Stage => CovenantEvents.Stack("altalix.immcov.q2.stage");
        /// <summary>Offered and not yet finished.</summary>
        public static bool Active => Stage == 1;

        public static bool Tracked => CovenantEvents.Has(LogTracked);
        public static bool KevinMet => CovenantEvents.Has(LogKevin);
        public static bool FactBlood => CovenantEvents.Has("altalix.immcov.q2.fact.blood");
        public static bool FactLevant => CovenantEvents.Has("altalix.immcov.q2.fact.levant");

        static Character Player => CharacterManager.Instance?.GetFirstLocalCharacter();

        static QuestProgress PurifierProgress
        {
            get
            {
                var world = CharacterManager.Instance?.GetWorldHostCharacter()?.Inventory?.QuestKnowledge;
                // Returns null until the host has learnt the Purifier quest. PurifierKnown and
                // PurifierOver rely on that.
                if (world == null || !world.IsItemLearned(Purifier)) return null;
                return (world.GetItemFromItemID(Purifier) as Quest)?.GetComponent<QuestProgress>();
            }
        }
        public static bool PurifierKnown => PurifierProgress != null;
        public static bool PurifierOver => PurifierProgress?.IsCompleted == true;
        public static bool PurifierSucceeded => CovenantEvents.Has(Events.Gave);
        /// <summary>
        /// True only once the Purifier is completed and Gave was never raised. While it is still
        /// running, this is false.
        /// </summary>
        public static bool PurifierFailed => PurifierOver && !PurifierSucceeded;

        public static int Clues => CovenantEvents.Stack(Events.Hints);
        public static bool EnoughClues => Clues >= 3;

        /// <summary>
        /// Example: with 3 clues and a failed Purifier, the quest fails unless Kevin was met. With
        /// 2 clues, it always fails.
        /// </summary>
        public static bool WouldFail => !EnoughClues || (PurifierFailed && !KevinMet);

        /// <summary>
        /// Rewrites every entry from current state on each refresh. An entry is marked complete
        /// once a later step makes it moot.
        /// </summary>
        static void Update(JournalQuest q)
        {
            var s = Stage;
            if (s < 1) return;

            // The offered entry closes as soon as the player tracks or the quest ends.
            q.Write(LogOffered, Tracked || s >= 2);
            if (Tracked) q.Write(LogTracked, KevinMet || PurifierOver || s >= 2);
            if (KevinMet) q.Write(LogKevin, true);
            if (CanFinish || s >= 2) q.Write(LogReport, s >= 2);
            if (s >= 2)
            {
                // Do not reveal why it really went wrong.
                bool fail = CovenantEvents.Has(LogFailed);
                q.Write(fail ? LogFailed : LogDone, true);
                q.Complete(!fail);
            }
        }

        /// <summary>
        /// Needs the membership event to be raised and, unless IgnoreDelay is set, 72 hours to have
        /// passed since it.
        /// </summary>
        public static bool CanOffer => Membership.IsMember && Stage < 1
                                   && CovenantEvents.Has("HbTd6ustoU-VhQeidJcAEw")
                                   && (IgnoreDelay || CovenantEvents.Elapsed("HbTd6ustoU-VhQeidJcAEw", DelayHours));

        /// <summary>
        /// The report is possible only after the Purifier quest completes, whether it succeeded or
        /// failed.
        /// </summary>
        public static bool CanFinish => Active && PurifierOver;
        public static bool Reminder => Active && !CanFinish;

        /// <summary>Starts Q2; <paramref name="track"/> records that the player chose to track the
        /// jar-carriers.</summary>
        public static void Offer(bool track)
        {
            // Guards against a second offer: both dialogue choices call this, and Stage must still
            // be 0.
            if (!CanOffer) return;
            CovenantEvents.RaiseTo("altalix.immcov.q2.stage", 1);
            if (track) CovenantEvents.Add(LogTracked, 1);
            Journal.Give();
            Journal.Refresh();
            Plugin.Log.LogMessage($"[Q2] offered, tracking: {track}");
        }

        /// <summary>Gives the world host the Purifier quest while Q2 is tracked and not over, and
        /// marks the hunt clues.</summary>
        public static void HandOverToPurifier()
        {
            if (!Active || !Tracked || PurifierOver) return;
            var host = CharacterManager.Instance?.GetWorldHostCharacter();
            if (host == null) return;
            if (!PurifierKnown) { host.Inventory.QuestKnowledge.ReceiveQuest(Purifier); Plugin.Log.LogMessage("[Q2] Purifier given"); }
            // HuntClues is added once only, however many Hallowed scenes load.
            if (!CovenantEvents.Has(Events.HuntClues)) CovenantEvents.Add(Events.HuntClues, 1);
        }

        /// <summary>The jar-carrier has been met, once, while Q2 is active.</summary>
        public static void MeetKevin()
        {
            if (!Active || KevinMet) return;
            CovenantEvents.Add(LogKevin, 1);
            Journal.Refresh();
        }

        public static void LearnBlood() => CovenantEvents.Add("altalix.immcov.q2.fact.blood", 1);
        public static void LearnLevant() => CovenantEvents.Add("altalix.immcov.q2.fact.levant", 1);

        /// <summary>Silver for telling Ostwick it is his blood they want.</summary>
        public static void GiveBloodReward() => Player?.Inventory.ReceiveMoneyReward(Reward.BloodSilver);

        /// <summary>Desert kit for telling Ostwick the jar is going to Levant: a tunic and a
        /// weather-defence potion.</summary>
        public static void GiveLevantReward()
        {
            var p = Player;
            if (p == null) return;
            p.Inventory.ReceiveItemReward(Reward.EliteDesertTunic, 1, false);
            p.Inventory.ReceiveItemReward(Reward.WeatherDefensePotion, 1, false);
        }

        public static void Finish(int skill)
        {
            // Ignored unless the quest is active and the Purifier is over, so repeated dialogue
            // calls finish it once.
            if (!CanFinish) return;
            var p = Player;
            // The fail flag is recorded before Stage reaches 2, so Update already sees it when it
            // completes the journal.
            if (WouldFail) CovenantEvents.Add(LogFailed, 1);
            if (!EnoughClues) skill = 0;

            CovenantEvents.Add("Wl08NWMJokemPVfTEyT3UA", 1);
            CovenantEvents.RaiseTo("altalix.immcov.q2.stage", 2);
            // The skill is given only to a present player who does not already know it.
            if (skill != 0 && p != null && !((CharacterKnowledge)p.Inventory.SkillKnowledge).IsItemLearned(skill))
                p.Inventory.ReceiveSkillReward(skill);
            // Called even when p is null.
            Lexicons.ReturnCorrupted(p);

            Journal.Refresh();
            Plugin.Log.LogMessage($"[Q2] done: kevin {KevinMet}, blood {FactBlood}, levant {FactLevant}, purifier over {PurifierOver} " +
                $"(succeeded {PurifierSucceeded}), clues {Clues}, failed {CovenantEvents.Has(LogFailed)}, skill {skill}");
        }

        /// <summary>What Ostwick says about who got the jar, once the Purifier succeeded; null
        /// otherwise.</summary>
        public static string RecipientLine()
        {
            if (!PurifierSucceeded) return null;
            // Checked in order and the first match wins, so a later event cannot override an
            // earlier one.
            if (CovenantEvents.Has(Events.GaveAcaProvost)) return "And the one who paid them will work at the Gates of Catharsis, beside my kind. I wonder which of them will learn more.";
            if (CovenantEvents.Has(Events.GaveMercProvost)) return "And the woman you told will squeeze silver out of him for the rest of his life. A man on a leash still works. The nets will stay in the marsh.";
            if (CovenantEvents.Has(Events.GaveToCyril)) return "And Berg buried it, and keeps the man in its pocket. Another leash. The jars will keep filling.";
            if (CovenantEvents.Has(Events.GaveToJager)) return "You took his silver. I can smell it on you... I will not ask why. I would only like you not to do it again.";
            if (CovenantEvents.Has(Events.GaveToRissa) || CovenantEvents.Has(Events.GaveToSagard) || CovenantEvents.Has(Events.GaveMatias))
                return "Now everyone knows what he did. They also know what his pack was: monsters in nets. No one will mourn my kind for it.";
            // Used when the Purifier succeeded but none of the named events is present.
            return "And your headmaster put a price on the head of the one who paid them. His men will scatter. Scattered men are still men with nets.";
        }

        public static bool KilledThePack => CovenantEvents.Has(Events.KilledImmaculate);

        public static readonly JournalQuest Journal = new JournalQuest(
            -71102, "Another Leash", "Humans with nets hunted the Immaculate in the Hallowed Marsh.", Update)
            .Entry(LogOffered, "Humans came for the Immaculate in the Hallowed Marsh, with nets and an empty jar. It got away, and keeps to its camps.")
            .Entry(LogTracked, "The jar-carriers left by the old roots, west of the pilgrims' camp, where the trees burrow underground: Dead Roots.")
            .Entry(LogKevin, "Leaving Dead Roots, I met one of them: a thin, nervous man holding a jar like it was gold.")
            .Entry(LogReport, "I should tell the Immaculate what became of the jar-carriers.")
            .Entry(LogFailed, "Whatever the jar-carriers wanted, the marsh has gone quiet.")
            .Entry(LogDone, "Another leash: the Scourge's blood remembers what it was made for.");
    }
}
