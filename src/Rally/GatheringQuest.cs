/*
 * Keeps a journal quest that shows how many rallied characters wait in each camp. Build creates
 * the quest once, when the class is loaded: an intro entry, one entry per camp in Camps.All, and
 * Update as its writer. Update writes the intro and a count line for each camp that has at least
 * one rallied character. Refresh gives the quest once anyone has rallied, and after that only
 * refreshes it.
 */
using System.Linq;
using ImmaculateCovenant.Quests;

namespace ImmaculateCovenant.Rally
{
    /// <summary>
    /// The player-facing record of who answered: one quest with a journal entry
    /// per camp, telling how many have rallied there.
    /// </summary>
    static class GatheringQuest
    {
        const string LogIntro = "altalix.immcov.rally.log.intro";
        /// <summary>
        /// Per-camp entry key: the log prefix with the camp id appended.
        /// </summary>
        static string LogCamp(string camp) => "altalix.immcov.rally.log." + camp;

        static JournalQuest Build()
        {
            var q = new JournalQuest(
                Ids.Rally_TheGathering,
                "The Gathering",
                "Immaculates who chose the Covenant are gathering in the camps " +
                "of the one who reads.",
                Update)
                .Entry(LogIntro,
                    "Some Immaculates have chosen the Covenant. They wait in the camps " +
                    "where the Friendly Immaculate stops on his journey.");
            foreach (var camp in Camps.All)
                q.Entry(LogCamp(camp), $"{Camps.RegionName(camp)} camp: {{1}}");
            return q;
        }

        public static int Total => RallyRegistry.All.Count(c => c.Rallied);

        static void Update(JournalQuest q)
        {
            q.Write(LogIntro, false);
            foreach (var camp in Camps.All)
            {
                int n = RallyRegistry.RalliedIn(camp);
                // Camps with no one rallied get no line. The text reads "1 Immaculate", or for
                // example "3 Immaculates".
                if (n > 0) q.WriteParams(LogCamp(camp), n == 1 ? "1 Immaculate" : $"{n} Immaculates");
            }
        }

        /// <summary>Gives the quest once someone has rallied, or refreshes it.</summary>
        public static void Refresh()
        {
            // Nothing happens until at least one candidate has rallied; after the first give,
            // later calls only refresh.
            if (Total < 1) return;
            if (!Journal.IsKnown) { Journal.Give(); return; }
            Journal.Refresh();
        }

        public static readonly JournalQuest Journal = Build();
    }
}
