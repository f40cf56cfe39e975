using HarmonyLib;

namespace ImmaculateCovenant.Quests
{
    /// <summary>Another Leash's reward skills.</summary>
    internal static class AnotherLeashSkills
    {
        const int InfuseMana = 8200104;
        const int GreaterDecayImbue = 211;
        const int Possessed = 8200190;

        public const string Pack = "ImmaculateCovenant";

        public const float InfuseCorruption = 80f;
        /// <summary>
        /// 100 Corruption is what the notice below shows as 10%.
        /// </summary>
        public const float BalanceRequired = 100f;
        public const float BalanceRemoved = 100f;

        public static float Corruption(Character c)
        {
            // A missing character or stats reads as 0, which fails the balance requirement.
            return c?.PlayerStats != null ? c.PlayerStats.Corruption : 0f;
        }

        // The balance skill refuses below the required Corruption, with a notice
        // when the player tries to use it.
        [HarmonyPatch(typeof(Skill), nameof(Skill.HasAllRequirements))]
        private static class BalanceNeedsCorruption
        {
            private static void Postfix(Skill __instance,
                bool _tryingToActivate, ref bool __result)
            {
                // Only narrows an allowed result, and only for the balance skill from the report.
                if (!__result ||
                    __instance.ItemID != -71112)
                {
                    return;
                }
                Character holder = __instance.OwnerCharacter;
                if (Corruption(holder) >= BalanceRequired)
                {
                    return;
                }
                __result = false;
                // Only when actually activating, so checks made without activating stay silent.
                if (_tryingToActivate && holder != null)
                {
                    holder.CharacterUI?.ShowInfoNotification(
                        "Requires 10% Corruption.");
                }
            }
        }
    }
}
