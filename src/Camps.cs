using System;

namespace ImmaculateCovenant
{
    /// <summary>
    /// Camps are keyed by these internal names; every lookup below compares against them with
    /// ordinal string equality, so a caller must pass one of these exact constants.
    /// </summary>
    internal static class Camps
    {
        // internal names of the six camps
        public const string Enmerkar = "Enmerkar";
        public const string Chersonese = "Chersonese";
        public const string HallowedMarsh = "HallowedMarsh";
        public const string Abrassar = "Abrassar";
        public const string AntiqueField = "AntiqueField";
        public const string Caldera = "Caldera";

        /// <summary>
        /// All fixes the order CampOfScene searches in; since each camp maps to a distinct scene,
        /// the order does not change its result.
        /// </summary>
        public static readonly string[] All =
        {
            Enmerkar, Chersonese, HallowedMarsh, Abrassar, AntiqueField, Caldera
        };

        // dialogue graph id: "Dialogue_" + 'Camp' + "_Immaculate_Real", and Enmerkar is spelled
        // 'Emercar' there, e: Dialogue_Emercar_Immaculate_Real
        public static string GraphOf(string camp) =>
            camp == Enmerkar ? "Dialogue_Emercar_Immaculate_Real" : "Dialogue_" + camp + "_Immaculate_Real";

        /// <summary>
        /// Any name outside the six falls through to the default arm and comes back unchanged.
        /// </summary>
        public static string RegionName(string camp) => camp switch
        {
            Enmerkar => "Enmerkar Forest",
            HallowedMarsh => "Hallowed Marsh",
            AntiqueField => "Antique Plateau",
            // Chersonese, Abrassar and Caldera keep their internal name
            _ => camp
        };

        // the camp whose scene this is, one camp per scene; null when none
        public static string? CampOfScene(string scene) =>
            Array.Find(All, c => SceneOf(c) == scene);

        /// <summary>
        /// Returns null for an unknown camp, which CampOfScene never matches, since it only
        /// compares the six known camps' scenes.
        /// </summary>
        public static string? SceneOf(string camp) => camp switch
        {
            Enmerkar => "EmercarDungeonsSmall",
            Chersonese => "ChersoneseDungeonsSmall",
            HallowedMarsh => "HallowedDungeonsSmall",
            Abrassar => "AbrassarDungeonsSmall",
            AntiqueField => "AntiqueFieldDungeonsSmall",
            Caldera => "CalderaDungeonsSmall",
            _ => null
        };
    }
}
