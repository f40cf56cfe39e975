using UnityEngine;

namespace ImmaculateCovenant.Quests
{
    /// <summary>
    /// The two lessons Ostwick teaches at the end of Q2.
    /// </summary>
    internal static class AnotherLeashSkills
    {
        // Vanilla numbers.
        private const int InfuseMana = 8200104;
        private const int GreaterDecayImbue = 211;
        private const int Possessed = 8200190;

        public const string Pack = "ImmaculateCovenant";
        /// <summary>
        /// Corruption values use the same scale as PlayerStats.Corruption.
        /// </summary>
        public const float InfuseCorruption = 80f;
        public const float BalanceRequired = 100f;
        public const float BalanceRemoved = 100f;

        public static float Corruption(Character c) =>
            c?.PlayerStats != null ? c.PlayerStats.Corruption : 0f;

        /// <summary>Balance cannot be used without enough corruption in its bearer.</summary>
        [HarmonyLib.HarmonyPatch(typeof(Skill), "HasAllRequirements")]
        private static class BalanceNeedsCorruption
        {
            static void Postfix(Skill __instance, bool _tryingToActivate, ref bool __result)
            {
                // Only narrows the result: a skill that already fails keeps failing, and every
                // skill other than -71112 is untouched.
                if (!__result || ((Item)__instance).ItemID != -71112)
                    return;
                var bearer = __instance.OwnerCharacter;
                // Exactly BalanceRequired is enough. A null bearer counts as 0, so it is blocked.
                if (AnotherLeashSkills.Corruption(bearer) >= AnotherLeashSkills.BalanceRequired)
                    return;
                __result = false;
                // The notice shows only on an actual activation attempt, not on passive
                // requirement checks.
                if (_tryingToActivate && bearer != null)
                    bearer.CharacterUI?.ShowInfoNotification("Requires 10% Corruption.");
            }
        }
    }
}
