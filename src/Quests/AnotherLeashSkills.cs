/*
 * Registers the two reward skills and the imbue that one of them lays. Each is a SideLoader
 * template cloned from an existing game item or status, with the cloned effects replaced by its
 * own. A Harmony postfix on the requirement check then keeps Immaculate Balance unusable below a
 * Corruption threshold.
 */
using HarmonyLib;
using SideLoader;

namespace ImmaculateCovenant.Quests
{
    /// <summary>Another Leash's reward skills.</summary>
    internal static class AnotherLeashSkills
    {
        /// <summary>
        /// Ids of the game items and status that the new templates are cloned from.
        /// </summary>
        const int InfuseMana = 8200104;
        const int GreaterDecayImbue = 211;
        const int Possessed = 8200190;

        public const string Pack = "ImmaculateCovenant";

        /// <summary>
        /// Raw Corruption amounts (IsRaw). The postfix compares the holder's Corruption against
        /// BalanceRequired.
        /// </summary>
        public const float InfuseCorruption = 80f;
        public const float BalanceRequired = 100f;
        public const float BalanceRemoved = 100f;

        /// <summary>
        /// Once the packs are loaded: the Decay imbue (Greater Decay's look, the weapon's damage turned to Decay and
        /// x1.25) before the skill that lays it, then both skills with their icons from the pack.
        /// </summary>
        public static void Build()
        {
            // EditBehaviours.Destroy drops the cloned status's effects, so only the Decay damage
            // override remains.
            new SL_ImbueEffect
            {
                TargetStatusID = GreaterDecayImbue,
                NewStatusID = Ids.Q2_DecayImbue,
                EffectBehaviour = EditBehaviours.Destroy,
                Effects = new[] { new SL_EffectTransform { TransformName = "Effects", Effects = new SL_Effect[]
                {
                    new SL_WeaponDamage { Override_DType = DamageType.Types.Decay, Damage_Multiplier = 1.25f }
                } } },
            }.ApplyTemplate();
            // The imbue lasts 180 seconds on the main-hand weapon, and each cast adds
            // InfuseCorruption in raw units.
            new SL_Skill
            {
                Target_ItemID = InfuseMana,
                New_ItemID = Ids.Q2_InfuseDecay,
                Name = "Infuse Decay",
                Description = "Your weapon drinks a little of the Scourge in you and gives it to whatever it strikes: its damage turns to Decay for a while. Adds 8% Corruption.",
                SLPackName = Pack,
                SubfolderName = "InfuseDecay",
                EffectBehaviour = EditBehaviours.Destroy,
                EffectTransforms = new[] { new SL_EffectTransform { TransformName = "Effects", Effects = new SL_Effect[]
                {
                    new SL_ImbueWeapon { ImbuePreset_ID = Ids.Q2_DecayImbue, Lifespan = 180f, Imbue_Slot = Weapon.WeaponSlot.MainHand },
                    new SL_AffectCorruption { AffectQuantity = InfuseCorruption, IsRaw = true }
                } } },
            }.ApplyTemplate();
            // Only the negative Corruption change is kept here; the Corruption requirement is
            // enforced by the postfix below, not by the template.
            new SL_Skill
            {
                Target_ItemID = Possessed,
                New_ItemID = Ids.Q2_ImmaculateBalance,
                Name = "Immaculate Balance",
                Description = "Breathe the rot out, slowly, the way the Immaculate do without thinking. Removes 10% Corruption. Requires 10% Corruption.",
                SLPackName = Pack,
                SubfolderName = "ImmaculateBalance",
                EffectBehaviour = EditBehaviours.Destroy,
                EffectTransforms = new[] { new SL_EffectTransform { TransformName = "Effects", Effects = new SL_Effect[]
                {
                    new SL_AffectCorruption { AffectQuantity = -BalanceRemoved, IsRaw = true }
                } } },
            }.ApplyTemplate();
        }

        /// <summary>
        /// Zero for a null character or one without PlayerStats, which the postfix then treats as
        /// below the threshold.
        /// </summary>
        public static float Corruption(Character c)
        {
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
                // Other skills are untouched, and a refusal is never turned into success.
                if (!__result ||
                    __instance.ItemID != Ids.Q2_ImmaculateBalance)
                {
                    return;
                }
                Character holder = __instance.OwnerCharacter;
                // Example: Corruption 99.9 is below BalanceRequired 100, so the skill is refused.
                if (Corruption(holder) >= BalanceRequired)
                {
                    return;
                }
                __result = false;
                // The notice appears only on an activation attempt, not on other requirement
                // checks.
                if (_tryingToActivate && holder != null)
                {
                    holder.CharacterUI?.ShowInfoNotification(
                        "Requires 10% Corruption.");
                }
            }
        }
    }
}
