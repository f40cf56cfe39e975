/*
 * Turns a copied Curse into the Quieting Rune skill and its Quieted status, then decides in code
 * whether that status may land. When the skill's hit adds Quieted, the Harmony prefix calls Cast,
 * which answers NotInCoop outside solo play and otherwise runs Resolve's ordered checks against
 * the rally registry, the target's RallyKeeper and its health. Only a null answer, with the keeper
 * reporting Quieted, lets the game add the status. Every other answer blocks it and is shown to
 * the caster. The postfix only logs the case where the game still rejects the status after the
 * keeper was quieted.
 */
using System.Linq;
using ImmaculateCovenant.Companion;
using NodeCanvas.DialogueTrees;
using SideLoader;
using UnityEngine;

namespace ImmaculateCovenant.Rally {
    /// Quieting Rune: cast on a wild Immaculate that has been weakened below
    /// WeakenedBelow of its health, it quiets it for QuietSeconds through its
    /// RallyKeeper. Every other target gets a sentence back instead. The rune
    /// only works in solo play.
    internal static class QuietingRune {
        /// <summary>
        /// Item ID of the template skill that Build copies under the rune's own ID.
        /// </summary>
        private const int CurseHex = 8201023;
        public const string Status = "Quieted";
        public const string SkillName = "Quiet";
        /// <summary>
        /// Fraction of ActiveMaxHealth. With 500 max health the target must be at or below 200,
        /// because Resolve rejects only values strictly above the limit.
        /// </summary>
        public const float WeakenedBelow = 0.40f;
        public const float QuietSeconds = 90f;
        public const float ManaCost = 40f;
        /// <summary>
        /// Overwritten on every Cast, and set to null after a successful quieting.
        /// </summary>
        internal static string LastSaid;
        public const string NoTarget = "No Immaculate is close enough to hear it.";
        public const string Grotesque = "There is no one inside to hear it.";
        public const string Unknown = "This one is too deep in the Scourge to hear you.";
        public const string TooStrong = "The leash pulls too hard. Weaken it first.";
        public const string NeverAgain = "It will not listen to you again.";
        public const string AlreadyHears = "This one already hears you.";
        public const string NotInCoop = "The rune stays silent: the Covenant walks alone (solo mod).";

        private static void Log(string s) => RallyWorld.Log("[quiet] " + s);

        /// Once the packs are loaded: the Quieted status, a copy of the Curse with no effects of its
        /// own (the rune's patch and the keeper do the work), then the skill that lays it on its target.
        public static void Build() {
            // Destroy strips the template's effects, so the status does nothing until the patch
            // and keeper act on it.
            new SL_StatusEffect {
                TargetStatusIdentifier = "Curse", StatusIdentifier = Status, NewStatusID = Ids.Rally_Quieted, Name = Status,
                EffectBehaviour = EditBehaviours.Destroy,
            }.ApplyTemplate();
            new SL_Skill {
                Target_ItemID = CurseHex, New_ItemID = Ids.Rally_QuietingRune, Name = SkillName, ManaCost = ManaCost,
                Description = "A rune that quiets the leash in a weakened Immaculate long enough for it to hear you.",
                EffectBehaviour = EditBehaviours.Destroy,
                EffectTransforms = new[] { new SL_EffectTransform { TransformName = "HitEffects", Effects = new SL_Effect[] { new SL_AddStatusEffect { StatusEffect = Status } } } },
            }.ApplyTemplate();
        }

        public static bool Known(Character c) => c != null && c.Inventory != null && c.Inventory.SkillKnowledge.IsItemLearned(Ids.Rally_QuietingRune);
        /// <summary>
        /// Does nothing for a null character or one who already knows the rune, so repeated calls
        /// are harmless.
        /// </summary>
        public static void Teach(Character c) {
            if (c == null || Known(c)) return;
            c.Inventory.ReceiveSkillReward(Ids.Rally_QuietingRune);
            Log("taught to " + c.Name);
        }
        /// <summary>
        /// Matches any name localization key that contains the word, not only exact keys.
        /// </summary>
        public static bool IsImmaculate(Character c) => c != null && c.m_nameLocKey != null && c.m_nameLocKey.Contains("Immaculate");
        public static bool IsGrotesque(Character c) => c != null && c.m_nameLocKey != null && c.m_nameLocKey.Contains("Grotesque");

        /// Returns the sentence for the player, or null once the Immaculate
        /// has been quieted. A sentence is also shown to the caster.
        public static string Cast(Character caster, Character target) {
            // Outside solo play Resolve never runs, so the status is always refused.
            string said = Plugin.Solo ? Resolve(caster, target) : NotInCoop;
            LastSaid = said;
            Log("by " + caster?.Name + " on '" + target?.name + "': " + (said ?? "(quieted)"));
            // A null result means success, so no notification is shown.
            if (said != null) caster?.CharacterUI?.ShowInfoNotification(said);
            return said;
        }

        private static string Resolve(Character caster, Character target) {
            if (target == null) return NoTarget;
            // Grotesques are refused before the registry lookup, so they never reach the keeper.
            if (IsGrotesque(target)) return Grotesque;
            RallyCandidate found = RallyRegistry.OfCharacter(target);
            if (found == null) return Unknown;
            // Butchers skip every later check, and their trial component supplies the answer.
            if (found.Kind == RallyKind.Butcher) {
                ButcherTrial trial = target.GetComponent<ButcherTrial>();
                return trial != null ? trial.OnRune() : Unknown;
            }
            // Refused candidates, and hostile ones that are not wild, get NeverAgain unless they
            // are both roaming and closed.
            if (!(found.Roaming && found.Closed) && (found.Refused || found.Kind != RallyKind.Wild && found.Hostile)) return NeverAgain;
            RallyKeeper keeper = target.GetComponent<RallyKeeper>();
            // This runs before the wild-kind check, so an already peaceful non-wild target gets
            // AlreadyHears rather than Unknown.
            if (keeper != null && keeper.Peaceful) return AlreadyHears;
            if (found.Kind != RallyKind.Wild) return Unknown;
            if (target.Stats.CurrentHealth > target.Stats.ActiveMaxHealth * WeakenedBelow) return TooStrong;
            (keeper ?? target.gameObject.AddComponent<RallyKeeper>()).InitQuieted(found, target, QuietSeconds);
            return null;
        }

        [HarmonyLib.HarmonyPatch(typeof(StatusEffectManager), nameof(StatusEffectManager.AddStatusEffect),
            new[] { typeof(StatusEffect), typeof(Character), typeof(string[]) })]
        private static class Lands {
            private static bool Prefix(StatusEffectManager __instance, StatusEffect _statusEffect,
                Character _dealer, string[] _loadData, ref StatusEffect __result) {
                // Other statuses, and calls that carry load data, reach the game unchanged.
                if (_statusEffect == null || _statusEffect.IdentifierName != Status || _loadData != null) return true;
                Character target = __instance.m_character;
                bool quieted = false;
                // A missing dealer falls back to the first local character. Success requires both
                // a null sentence and a keeper that now reports Quieted.
                Plugin.Guard(Status, () => quieted = QuietingRune.Cast(_dealer ?? CharacterManager.Instance.GetFirstLocalCharacter(), target) == null && target.GetComponent<RallyKeeper>()?.Quieted == true);
                if (quieted) {
                    return true;
                }
                // Skipping the original with a null result keeps the status off the target.
                __result = null;
                return false;
            }

            private static void Postfix(StatusEffectManager __instance, StatusEffect _statusEffect, StatusEffect __result) {
                // Diagnostics run only when the status failed to land while the keeper claims the
                // target was quieted.
                if (_statusEffect == null || _statusEffect.IdentifierName != Status || __result != null) return;
                Character c = __instance.m_character;
                if (c?.GetComponent<RallyKeeper>()?.Quieted != true) return;
                Log($"the game refused Quieted on '{c.name}': immune {c.Stats.HasStatusImmunity(_statusEffect.InheritedTags)}, "
                  + $"build-up modifier {c.Stats.GetStatusBuildUpModifier(_statusEffect.IdentifierName)}, quest immunity {c.QuestStatusImmunity}, "
                  + $"tags [{string.Join(",", _statusEffect.InheritedTags.Select(t => t.TagName))}]");
            }
        }
    }
}
