/*
 * When the game starts with --immcov-templates followed by a folder, waits for SideLoader packs to
 * load, then writes XML templates and PNG icons of selected items, imbue presets and status
 * effects there. Dump works through fixed ID lists first, then reads the prefab manager's private
 * effect and item tables by reflection. Skills whose names contain a word from Names are exported
 * too. Each missing asset is logged and skipped, so one gap does not stop the dump.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using SideLoader;
using UnityEngine;

namespace ImmaculateCovenant.Debug
{
    // Dev-only: writes templates and icons of the game assets we copy.
    internal static class TemplateDump
    {
        private static readonly int[] Items = { 8200100, 8200104, 8200105 };
        private static readonly int[] Imbues = { 219, 223, 222 };
        private static readonly string[] Names = { "Curse", "Logistic" };

        public static void Init()
        {
            var args = Environment.GetCommandLineArgs();
            var at = Array.IndexOf(args, "--immcov-templates");
            // Without the flag, or with the flag as the last argument, nothing is registered.
            if (at < 0 || at + 1 >= args.Length) return;
            var dir = args[at + 1];

            // Postponed until packs are loaded, because the prefabs and SideLoader parsers are
            // needed.
            SL.OnPacksLoaded += () => Plugin.Guard("template dump", () => Dump(dir));
        }

        private static void Log(string s)
        {
            Plugin.Log.LogMessage("immcov-templates: " + s);
        }

        private static void Dump(string dir)
        {
            // Creates the folder and any missing parents; an existing folder is kept.
            Directory.CreateDirectory(dir);

            foreach (var id in Items)
            {
                var item = ResourcesPrefabManager.Instance.GetItemPrefab(id);
                if (item == null) { Log($"item {id} missing"); continue; }
                Serializer.SaveToXml(dir, $"item_{id}", SL_Item.ParseItemToTemplate(item));
                Log($"item {id} '{item.Name}' written");
            }
            foreach (var id in Imbues)
            {
                var preset = ResourcesPrefabManager.Instance.GetEffectPreset(id) as ImbueEffectPreset;
                if (preset == null) { Log($"imbue {id} missing"); continue; }
                Serializer.SaveToXml(dir, $"imbue_{id}", SL_ImbueEffect.ParseImbueEffect(preset));
                Log($"imbue {id} '{preset.Name}' written");
            }

            // Their icons.
            foreach (var id in new[] { 8200105, 8200104, 8200190 })
            {
                var item = ResourcesPrefabManager.Instance.GetItemPrefab(id);
                if (item != null) SL_Item.SaveItemIcons(item, Path.Combine(dir, "icons", $"item_{id}"));
            }

            var possessed = ResourcesPrefabManager.Instance.GetStatusEffectPrefab("Possessed");
            Log($"status Possessed: {(possessed != null ? possessed.StatusName : "missing")}, icon {possessed?.StatusIcon?.name}");
            if (possessed?.StatusIcon != null)
                CustomTextures.SaveIconAsPNG(possessed.StatusIcon, Path.Combine(dir, "icons"), "status_Possessed");

            // Reads the private static preset dictionary and writes the icon of every imbue preset
            // in it.
            foreach (var preset in (HarmonyLib.Traverse.Create(typeof(ResourcesPrefabManager)).Field("EFFECTPRESET_PREFABS").GetValue() as IDictionary).Values)
                if (preset is ImbueEffectPreset p)
                {
                    Log($"imbue preset {p.PresetID} '{p.Name}' icon {p.ImbueStatusIcon?.name}");
                    if (p.ImbueStatusIcon != null)
                        CustomTextures.SaveIconAsPNG(p.ImbueStatusIcon, Path.Combine(dir, "icons"), $"imbue_{p.PresetID}");
                }

            // Case-insensitive substring match; an item with no name is matched as empty.
            foreach (var item in PrefabTables.ItemPrefabs().Where(it =>
                it != null && Names.Any(n => (it.Name ?? "").IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0)))
            {
                Log($"match {item.ItemID} '{item.Name}' ({item.GetType().Name})");
                // Only skills are exported; other matches are logged only.
                if (item is Skill)
                {
                    Serializer.SaveToXml(dir, $"item_{item.ItemID}", SL_Item.ParseItemToTemplate(item));
                    SL_Item.SaveItemIcons(item, Path.Combine(dir, "icons", $"item_{item.ItemID}"));
                }
            }

            var curse = ResourcesPrefabManager.Instance.GetStatusEffectPrefab("Curse");
            Log($"status Curse: {(curse != null ? curse.StatusName : "missing")} ident {curse?.IdentifierName}, icon {curse?.StatusIcon?.name}");
            if (curse != null)
            {
                Serializer.SaveToXml(dir, "status_Curse", SL_StatusEffect.ParseStatusEffect(curse));
                if (curse.StatusIcon != null)
                    CustomTextures.SaveIconAsPNG(curse.StatusIcon, Path.Combine(dir, "icons"), "status_Curse");
            }

            Log("done");
        }

        private static class PrefabTables
        {
            public static IEnumerable<Item> ItemPrefabs()
            {
                var prefabs = HarmonyLib.Traverse.Create(typeof(ResourcesPrefabManager)).Field("ITEM_PREFABS").GetValue() as IDictionary;
                // If the field is not a dictionary, nothing is yielded.
                if (prefabs == null) yield break;
                foreach (var value in prefabs.Values)
                    if (value is Item item) yield return item;
            }
        }
    }
}
