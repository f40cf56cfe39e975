/*
 * Gathers the mod's quest and item ids as named constants, so other code refers to each by name
 * rather than by its raw negative number.
 */
namespace ImmaculateCovenant
{
    /// <summary>
    /// Every id this mod uses for its quests and items.
    /// </summary>
    internal static class Ids
    {
        /// <summary>
        /// Values run one apart, in declaration order, from -71100 down to -71116 rather than
        /// grouped by quest, so the next value down is -71117.
        /// </summary>
        public const int Q0_Recruitment = -71100;
        public const int Q1_TwoHearts = -71101;
        public const int Q2_AnotherLeash = -71102;
        public const int Q3_TwoBirdsOneBullet = -71103;
        public const int Q4_Finale = -71104;

        public const int CorruptedLexicon = -71105;

        public const int TwoHearts_Health = -71106;
        public const int TwoHearts_Stamina = -71107;
        public const int TwoHearts_Mana = -71108;

        public const int Q5_Dreamer = -71109;
        public const int Q2_InfuseDecay = -71110;

        public const int Q2_DecayImbue = -71111;
        public const int Q2_ImmaculateBalance = -71112;

        public const int Rally_TheGathering = -71113;
        public const int Rally_QuietingRune = -71114;
        public const int Rally_Quieted = -71115;

        public const int Camp_KinErrands = -71116;

    }
}
