// Stand-in for SideLoader: SL_Character, a character template registered by UID that spawns characters with its values; not the real library.
using System.Collections.Generic;
using SideLoader.Model;
using UnityEngine;

namespace SideLoader
{
    public enum CharSaveType { Temporary }

    /// The default AI of a spawned character: it wanders and fights. With no AI the character only stands.
    public abstract class SL_CharacterAI
    {
        internal virtual void Apply(CharacterAI ai) { }
    }

    public class SL_CharacterAIMelee : SL_CharacterAI { }

    public class SL_Character : ContentTemplate
    {
        /// Applied templates by UID.
        public static readonly Dictionary<string, SL_Character> Templates = new();

        public class VisualData
        {
            public Character.Gender Gender;
            public int HairStyleIndex;
        }

        public string UID;
        public string Name;
        public CharSaveType SaveType;
        public Character.Factions? Faction;
        public Character.Factions[] TargetableFactions;
        public VisualData CharacterVisualsData;
        public int? Weapon_ID, Helmet_ID, Chest_ID, Boots_ID;
        public float? Health, Protection, ImpactResist;
        /// Added to the damage multiplier of each damage type, in DamageType.Types order.
        public float[] Damage_Bonus;
        public bool LootableOnDeath;
        public bool DropWeapons;
        public bool StartSheathed = true;
        public SL_CharacterAI AI;

        internal override void Apply() => Templates[UID] = this;

        /// A new character with this template's values at position, turned by the Euler angles rotation; null before the template is applied.
        public Character Spawn(Vector3 position, Vector3 rotation, string characterUID = null, string extraRpcData = null)
        {
            if (UID == null || !Templates.TryGetValue(UID, out var t) || t != this) { SL.Log.LogError($"SL_Character '{UID}': spawned before ApplyTemplate"); return null; }
            var c = CharacterManager.CreateCharacter(Name, position);
            c.SetUID(new UID(characterUID ?? UID));
            c.transform.rotation = Quaternion.Euler(rotation);
            if (Faction is Character.Factions f) c.ChangeFaction(f, false);
            if (TargetableFactions != null) c.TargetingSystem.TargetableFactions = (Character.Factions[])TargetableFactions.Clone();
            foreach (var (id, slot) in new[] { (Weapon_ID, EquipmentSlot.EquipmentSlotIDs.RightHand), (Helmet_ID, EquipmentSlot.EquipmentSlotIDs.Helmet),
                (Chest_ID, EquipmentSlot.EquipmentSlotIDs.Chest), (Boots_ID, EquipmentSlot.EquipmentSlotIDs.Foot) })
                if (id is int itemID)
                {
                    if (ItemManager.Instance.GenerateItemNetwork(itemID) is Equipment e && e) c.Inventory.Equipment.EquipItem(e);
                    else SL.Log.LogWarning($"SL_Character '{UID}': no equipment {itemID} for the {slot} slot");
                }
            var stats = c.Stats;
            if (Health is float h) { stats.m_maxHealthStat.BaseValue = h; stats.SetHealth(h); }
            if (ImpactResist is float ir) stats.m_impactResistance.BaseValue = ir;
            for (int i = 0; Damage_Bonus != null && i < Damage_Bonus.Length && i < stats.m_damageTypesModifier.Length; i++)
            {
                stats.m_damageTypesModifier[i].AddStack(new StatStack("SL_Character", Damage_Bonus[i]), false);
                stats.m_damageTypesModifier[i].Update();
            }
            if (LootableOnDeath) c.gameObject.AddComponent<global::LootableOnDeath>();
            c.m_sheathed = StartSheathed;
            if (c.CharacterControl is CharacterAI ai)
            {
                if (AI != null) AI.Apply(ai);
                else if (ai.AIStatesPrefab) { Object.DestroyImmediate(ai.AIStatesPrefab.gameObject); ai.AIStatesPrefab = null; }
            }
            return c;
        }
    }
}
