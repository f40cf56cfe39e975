/*
 * Runs the first quest through a stage number stored as a CovenantEvents stack. Offer raises it to
 * 1 and gives the journal quest. Any of the three Prove methods takes the proof and raises it to
 * 2. Swear raises it to 3, joins the player and starts the next quest. After each change
 * Journal.Refresh runs Update, which rewrites the log entries from the stage. The gate properties
 * combine the stage with shared event flags, and the proof checks look at the first local
 * character.
 */
namespace ImmaculateCovenant.Quests
{
    // Q0: prove yourself to the Immaculate in one of three ways, then swear to join it.
    internal static class RecruitmentQuest
    {
        public const int ThornyCartilage = 6600140;
        /// <summary>
        /// ProveWithCartilage removes exactly this many; holding 2 fails HasCartilage, holding 5
        /// leaves 2.
        /// </summary>
        public const int CartilageNeeded = 3;

        /// <summary>
        /// Compared with CorruptionRatio: 0.3 bears the mark, 0.2 does not.
        /// </summary>
        public const float MarkCorruptionRatio = 0.25f;

        /// <summary>
        /// These uids must match the Entry uids below, or Write finds no signature and writes
        /// nothing.
        /// </summary>
        private const string LogOffered = "altalix.immcov.q0.offered";
        private const string LogTasks = "altalix.immcov.q0.tasks";
        private const string LogTaskDone = "altalix.immcov.q0.taskdone";
        private const string LogSworn = "altalix.immcov.q0.sworn";

        // 0 nothing, 1 offered, 2 proven, 3 sworn.
        public static int Stage { get { return CovenantEvents.Stack("altalix.immcov.q0.stage"); } }

        /// <summary>
        /// Entries are added in log order; Build and Give need them all in place first.
        /// </summary>
        public static readonly JournalQuest Journal = new JournalQuest(Ids.Q0_Recruitment, "Let Me Dream", "An Immaculate who refuses to be a beast asks for help.", Update)
            .Entry(LogOffered, "An Immaculate wishes to be free of the instincts the Scourge gave it. You offered your help.")
            .Entry(LogTasks, "Prove yourself to the Immaculate, in one of three ways: bring it 3 Thorny Cartilage, carry the Scourge's mark (at least a quarter of your maximum Corruption), or bring it a book made for mages: a Lexicon.")
            .Entry(LogTaskDone, "The Immaculate accepted your proof. Ask it whether it needs more of your help.")
            .Entry(LogSworn, "You agreed to join the Immaculate in its journey.");

        private static void Update(JournalQuest q)
        {
            int stage = Stage;
            // At stage 2, for example, the offer and task entries are written as completed, the
            // task-done entry stays open and the sworn entry is left out.
            if (stage >= 1) { q.Write(LogOffered, completed: true); q.Write(LogTasks, completed: stage >= 2); }
            if (stage >= 2) { q.Write(LogTaskDone, completed: stage >= 3); }
            // Completes the quest successfully; a repeated Refresh at stage 3 leaves it completed.
            if (stage >= 3) { q.Write(LogSworn, completed: true); q.Complete(true); }
        }

        /// <summary>
        /// Needs one event flag set, another unset and stage 0.
        /// </summary>
        public static bool CanBeOffered { get { return CovenantEvents.Has("ZYzrMi1skUiJ4BgXXQ3sfw") && !CovenantEvents.Has("bjVloYMQxk6KXx0gph2A1Q") && Stage < 1; } }

        public static bool AwaitingProof { get { return Stage == 1 && !CovenantEvents.Has("bjVloYMQxk6KXx0gph2A1Q"); } }

        public static bool CanSwear { get { return Stage == 2 && !CovenantEvents.Has("bjVloYMQxk6KXx0gph2A1Q"); } }

        public static bool HasCartilage { get { Character player = Player; return player != null && player.Inventory.ItemCount(ThornyCartilage) >= CartilageNeeded; } }

        public static bool BearsTheMark { get { Character player = Player; return player != null && player.PlayerStats != null && player.PlayerStats.CorruptionRatio >= MarkCorruptionRatio; } }

        public static bool HasBook(Lexicons.Kind kind) { return Lexicons.Has(Player, kind); }
        public static bool HasAnyBook { get { return HasBook(Lexicons.Kind.Plain) || HasBook(Lexicons.Kind.ForbiddenKnowledge) || HasBook(Lexicons.Kind.LightMender); } }

        private static Character Player { get { return CharacterManager.Instance?.GetFirstLocalCharacter(); } }

        public static void Offer()
        {
            CovenantEvents.RaiseTo("altalix.immcov.q0.stage", 1);
            Journal.Give();
            // Give is refused for a guest or a quest already known; Refresh still updates a
            // journal that was given earlier.
            Journal.Refresh();
        }

        /// <summary>
        /// The count is checked before anything is removed, so a short stack is left untouched.
        /// </summary>
        public static void ProveWithCartilage() { if (!HasCartilage) { return; }
                Player.Inventory.RemoveItem(ThornyCartilage, CartilageNeeded); Proven("altalix.immcov.q0.task.cartilage"); }

        public static void ProveWithMark() { if (BearsTheMark) { Proven("altalix.immcov.q0.task.mark"); } }

        public static void ProveWithBook(Lexicons.Kind kind)
        {
            // Take returns false when no lexicon of that kind is carried, and the stage then stays
            // where it was.
            if (!Lexicons.Take(Player, kind)) { return; }
            // Lexicons.ReturnCorrupted needs this flag before it hands back the Corrupted Lexicon.
            if (kind == Lexicons.Kind.LightMender) { CovenantEvents.Add("altalix.immcov.lexicon.lightmender", 1); }
            else if (kind == Lexicons.Kind.ForbiddenKnowledge) { CovenantEvents.Add("altalix.immcov.lexicon.forbidden", 1); }
            Proven("altalix.immcov.q0.task.book");
        }

        private static void Proven(string task)
        {
            CovenantEvents.Add(task, 1);
            CovenantEvents.RaiseTo("altalix.immcov.q0.stage", 2);
            Journal.Refresh();
        }

        public static void Swear()
        {
            // Swear sets the flag that CanSwear rejects, so a second call returns here.
            if (!CanSwear) { return; }
            CovenantEvents.Add("P2rqNERqN0O1RhkD1ff7_w", 1);
            CovenantEvents.Add("bjVloYMQxk6KXx0gph2A1Q", 1);
            CovenantEvents.Add("altalix.immcov.faction", 1);
            CovenantEvents.Add("bm3rB3abI0KFok2x5P0lrg", 1);
            CovenantEvents.RaiseTo("altalix.immcov.q0.stage", 3);
            Membership.Join(Player);
            Journal.Refresh();
            TwoHeartsQuest.Start();
        }
    }
}
