/*
 * Builds three passive skills, one per vital, each raising a maximum stat by 5, and teaches them
 * from event flags. Build registers the skills from the Skills table once the packs are loaded.
 * Grant records a chosen vital as an event flag and calls GrantPending, which teaches each chosen
 * skill the player hasn't learned yet. Because the choices stay stored as flags, a later
 * GrantPending call teaches a skill that was skipped before, such as the Mana one once the player
 * has Mana.
 */
using SideLoader;

namespace ImmaculateCovenant.Quests
{
    // Q1's reward: a skill raising maximum Health, Stamina or Mana by 5, for each vital the player chose.
    internal static class TwoHeartsBonuses
    {
        public enum Vital { Health = 1, Stamina = 2, Mana = 3 }

        /// <summary>
        /// Any value other than Health or Stamina maps to the Mana event.
        /// </summary>
        public static string EventOf(Vital v)
        {
            switch (v)
            {
                case Vital.Health: return "altalix.immcov.q1.vital.health";
                case Vital.Stamina: return "altalix.immcov.q1.vital.stamina";
                default: return "altalix.immcov.q1.vital.mana";
            }
        }

        /// <summary>
        /// These ids must stay in step with the Skills table: GrantPending checks the table's id
        /// but teaches the id returned here.
        /// </summary>
        private static int SkillOf(Vital v)
        {
            switch (v)
            {
                case Vital.Health: return -71106;
                case Vital.Stamina: return -71107;
                default: return -71108;
            }
        }

        /// <summary>
        /// Each row's key names the stat tag its skill raises, and its icon item is the template
        /// that gets copied.
        /// </summary>
        private static readonly (Vital vital, int skillID, int iconItemID, string key, string name, string description)[] Skills =
        {
            (Vital.Health, -71106, 8205100, "MaxHealth", "A Ship at Sea", "Planks rot and are replaced while the water tries to come in. Your maximum Health is increased by 5."),
            (Vital.Stamina, -71107, 8205060, "MaxStamina", "Inside Wind", "Stamina is not how far you can run, but how often you choose to get up. Your maximum Stamina is increased by 5."),
            (Vital.Mana, -71108, 8205110, "MaxMana", "Given, Not Taken", "The same flow, a wound or a gift. Your maximum Mana is increased by 5."),
        };

        private const float Bonus = 5f;

        // Once the packs are loaded: each vital's passive skill, a copy of its icon item whose only effect raises the
        // stat named by its key.
        public static void Build()
        {
            foreach (var (_, skillID, iconItemID, key, name, description) in Skills)
            {
                new SL_Skill
                {
                    // EditBehaviours.Destroy drops the copied item's existing effects, so the stat
                    // bonus is the skill's only effect.
                    Target_ItemID = iconItemID,
                    New_ItemID = skillID,
                    Name = name,
                    Description = description,
                    EffectBehaviour = EditBehaviours.Destroy,
                    EffectTransforms = new[] { new SL_EffectTransform { TransformName = "Effects", Effects = new SL_Effect[] { new SL_AffectStat { Stat_Tag = key, AffectQuantity = Bonus } } } },
                }.ApplyTemplate();
            }
        }

        public static bool Acquired(Vital v) { return CovenantEvents.Has(EventOf(v)); }

        private static Character Player { get { return CharacterManager.Instance?.GetFirstLocalCharacter(); } }

        /// <summary>
        /// A vital already acquired returns at once, so granting it twice records one flag.
        /// </summary>
        public static void Grant(Vital v) { if (Acquired(v)) { return; }
                CovenantEvents.Add(EventOf(v), 1); GrantPending(); }

        // Teaches every acquired vital's skill the player hasn't learned yet; the Mana one only to a player with Mana.
        public static void GrantPending()
        {
            Character player = Player;
            if (player == null) { return; }
            foreach (var (vital, skillID, _, _, name, _) in Skills)
            {
                // A skill is skipped when its vital was never chosen or the player already knows
                // it.
                if (!Acquired(vital) || player.Inventory.SkillKnowledge.IsItemLearned(skillID)) { continue; }
                // A player with 0 Mana is skipped but stays pending, so a later call can still
                // teach it.
                if (vital == Vital.Mana && player.Stats.ManaPoint <= 0) { continue; }
                player.Inventory.ReceiveSkillReward(SkillOf(vital));
                Plugin.Log.LogMessage(string.Format("[Q1] vital {0} learned ({1})", vital, name));
            }
        }
    }
}
