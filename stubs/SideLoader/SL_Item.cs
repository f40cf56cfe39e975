// Stand-in for SideLoader: item templates (SL_Item, SL_Skill, SL_Quest) with their stats and extensions; not the real library.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using SideLoader.Model;
using UnityEngine;

namespace SideLoader
{
    public enum EditBehaviours { NONE, Override, Destroy }

    /// Copies the item Target_ItemID under New_ItemID with the values set here (null keeps the original's) and registers the copy.
    [XmlInclude(typeof(SL_Skill)), XmlInclude(typeof(SL_Quest))]
    public class SL_Item : ContentTemplate
    {
        public int Target_ItemID;
        public int New_ItemID;
        public string Name;
        public string Description;
        /// With SubfolderName: the icon is the pack's Items/SubfolderName/Textures/icon.png.
        public string SLPackName;
        public string SubfolderName;
        public SL_ItemStats StatsHolder;
        public SL_ItemExtension[] ItemExtensions;
        public EditBehaviours EffectBehaviour = EditBehaviours.Override;
        public SL_EffectTransform[] EffectTransforms;

        internal override void Apply()
        {
            var orig = ResourcesPrefabManager.Instance.GetItemPrefab(Target_ItemID);
            if (!orig) { SL.Log.LogError($"{GetType().Name} {New_ItemID}: no item {Target_ItemID} to copy"); return; }
            var item = Prefabs.Clone(orig, New_ItemID + "_" + (Name ?? orig.Name));
            item.ItemID = New_ItemID;
            if (Name != null) item.Name = Name;
            if (Description != null) item.Description = Description;
            if (SLPackName != null)
            {
                var path = Path.Combine(SL.GetSLPack(SLPackName)?.FolderPath ?? "", "Items", SubfolderName ?? "", "Textures", "icon.png");
                if (CustomTextures.LoadTexture(path, false, false) is Texture2D tex) item.ItemIcon = CustomTextures.CreateSprite(tex);
                else SL.Log.LogWarning($"{GetType().Name} {New_ItemID}: no icon in pack '{SLPackName}' ({path})");
            }
            StatsHolder?.ApplyToItem(item);
            foreach (var ext in ItemExtensions ?? new SL_ItemExtension[0]) ext.ApplyToItem(item);
            SL_EffectTransform.ApplyAll(item.transform, EffectBehaviour, EffectTransforms);
            ApplyToItem(item);
            Prefabs.Register("ITEM_PREFABS", New_ItemID, item);
        }

        internal virtual void ApplyToItem(Item item) { }
        internal virtual void ParseItem(Item item) { }

        public static SL_Item ParseItemToTemplate(Item item)
        {
            var t = item is Skill ? new SL_Skill() : item is Quest ? new SL_Quest() : new SL_Item();
            t.Target_ItemID = t.New_ItemID = item.ItemID;
            t.Name = item.Name;
            t.Description = item.Description;
            t.EffectTransforms = SL_EffectTransform.ParseAll(item.transform);
            t.ParseItem(item);
            return t;
        }

        /// Writes the item's icon as dir/icon.png.
        public static void SaveItemIcons(Item item, string dir) { if (item && item.ItemIcon) CustomTextures.SaveIconAsPNG(item.ItemIcon, dir, "icon"); }
    }

    public class SL_Skill : SL_Item
    {
        public float? ManaCost;
        internal override void ApplyToItem(Item item) { if (ManaCost is float m && item is Skill s) s.ManaCost = m; }
        internal override void ParseItem(Item item) => ManaCost = ((Skill)item).ManaCost;
    }

    public class SL_Quest : SL_Item
    {
        static readonly List<SL_Quest> applied = new();
        public bool? IsSideQuest;
        /// Raised with each quest of this template the world host holds when gameplay resumes after a load.
        public event Action<Quest> OnQuestLoaded;

        internal override void ApplyToItem(Item item)
        {
            if (IsSideQuest is bool side && item is Quest q) q.IsSideQuest = side;
            if (!applied.Contains(this)) applied.Add(this);
        }
        internal override void ParseItem(Item item) => IsSideQuest = ((Quest)item).IsSideQuest;

        internal static void RaiseLoaded()
        {
            var knowledge = CharacterManager.Instance.GetWorldHostCharacter()?.Inventory?.QuestKnowledge;
            if (!knowledge) return;
            foreach (var t in applied.ToList())
                if (knowledge.GetItemFromItemID(t.New_ItemID) is Quest q && q) t.OnQuestLoaded?.Invoke(q);
        }
    }

    [XmlInclude(typeof(SL_EquipmentStats))]
    public class SL_ItemStats
    {
        /// <summary>
        /// This stub does nothing here, whereas SideLoader's SL_ItemStats carries and applies the
        /// item's base value, weight and durability.
        /// </summary>
        internal virtual void ApplyToItem(Item item) { }
    }

    public class SL_EquipmentStats : SL_ItemStats
    {
        /// One bonus per damage type.
        public float[] Damage_Bonus;
        public float? Mana_Use_Modifier;
        internal override void ApplyToItem(Item item)
        {
            var stats = item.GetComponent<EquipmentStats>() ?? item.gameObject.AddComponent<EquipmentStats>();
            if (Damage_Bonus != null) stats.m_damageAttack = (float[])Damage_Bonus.Clone();
            if (Mana_Use_Modifier is float m) stats.m_manaUseModifier = m;
        }
    }

    [XmlInclude(typeof(SL_QuestProgress))]
    public abstract class SL_ItemExtension
    {
        internal abstract void ApplyToItem(Item item);
    }

    /// Sets the quest's log signatures, in order.
    public class SL_QuestProgress : SL_ItemExtension
    {
        public SL_QuestLogEntrySignature[] LogSignatures;
        internal override void ApplyToItem(Item item)
        {
            var progress = item.GetComponent<QuestProgress>() ?? item.gameObject.AddComponent<QuestProgress>();
            if (LogSignatures != null) progress.m_logSignatures = LogSignatures.Select(s => new QuestLogEntrySignature { UID = s.UID, Text = s.Text }).ToList();
        }
    }

    public class SL_QuestLogEntrySignature
    {
        public string UID;
        public string Text;
    }
}
