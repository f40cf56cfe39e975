/*
 * Drives a chain of area loads off the gameplay-resumed event: each resume waits, dumps the scene
 * if it is the one last requested, moves the shared index `next` on and requests the next region,
 * whose arrival fires the event again. Dump picks the looting characters of that scene, collapses
 * repeats by name key and table names, and writes one line per distinct pair. Describe turns each
 * dropper's guaranteed drops and random tables into text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SideLoader;
using UnityEngine;

namespace ImmaculateCovenant.Debug
{
    /// <summary>
    /// Dev-only dump of the drop tables of the characters met in a round of regions:
    /// for each bandit, or anyone wearing chest armour, that carries loot, its gear and
    /// what its tables hold. Runs when the game starts with --immcov-lootcensus, travels
    /// from region to region and prints to LogOutput.log.
    /// </summary>
    internal static class LootCensus
    {
        /// <summary>
        /// Visited in this order: `next` indexes it, and a region is dumped only when it is the
        /// active scene on the resume after its request.
        /// </summary>
        static readonly string[] Regions =
        {
            "ChersoneseNewTerrain", "Emercar", "HallowedMarshNewTerrain",
            "Abrassar", "AntiqueField", "Caldera",
        };
        /// <summary>
        /// Starts at -1 so the scene the game first loads into is never dumped. Trace: first
        /// resume, no dump, next becomes 0 and travel to Regions[0]; on arrival it dumps and moves
        /// to 1; after the sixth region next becomes 6 and "done" is logged.
        /// </summary>
        static int next = -1;

        public static void Init()
        {
            if (!Environment.GetCommandLineArgs().Contains("--immcov-lootcensus"))
            {
                return;
            }
            // The handler stays subscribed, so every later resume runs Step again; once `next` is
            // past the end, each one only logs "done".
            SL.OnGameplayResumedAfterLoading +=
                () => Plugin.Instance.StartCoroutine(Step());
        }

        static void Log(string s) { Plugin.Log.LogMessage("immcov-lootcensus: " + s); }

        static IEnumerator Step()
        {
            // Real-time wait, so a paused or slowed game clock does not stretch it.
            yield return new WaitForSecondsRealtime(4f);
            string here = SceneManagerHelper.ActiveSceneName;
            // If the resume lands anywhere other than the requested region, nothing is dumped but
            // the round still moves on.
            if (next >= 0 && next < Regions.Length && here == Regions[next])
            {
                Dump(here);
            }
            next++;
            if (next >= Regions.Length)
            {
                Log("done");
                yield break;
            }
            Log("travel to " + Regions[next]);
            // Arriving raises OnGameplayResumedAfterLoading, which re-enters Step for the next
            // turn of the round.
            NetworkLevelLoader.Instance.RequestSwitchArea(Regions[next], 0, 1.5f, false);
        }

        static void Dump(string scene)
        {
            // New for each scene, so a character met in two regions is listed once in each.
            var seen = new HashSet<string>();
            // FindObjectsOfTypeAll also returns inactive objects; the scene-name filter keeps only
            // those in the scene being dumped.
            foreach (Character c in Resources.FindObjectsOfTypeAll<Character>()
                .Where(c => c != null && c.gameObject.scene.name == scene))
            {
                LootableOnDeath lootable = c.GetComponent<LootableOnDeath>();
                if (lootable == null || lootable.LootDrops == null || lootable.LootDrops.Length == 0
                    || c.Faction == Character.Factions.Player || c.Faction == Character.Factions.NONE)
                {
                    continue;
                }
                // Bandits, or anyone else wearing chest armour.
                if (c.Faction != Character.Factions.Bandits
                    && c.Inventory?.Equipment?.GetEquippedItem(EquipmentSlot.EquipmentSlotIDs.Chest) == null)
                {
                    continue;
                }
                // Droppers that are null are left out. Two tables named A and B give "A + B".
                string tables = string.Join(" + ", lootable.LootDrops
                    .Where(d => d?.Dropper != null)
                    .Select(d => d.Dropper.name));
                // Two characters with the same name key and the same tables make one line; the
                // same name with other tables makes a second line.
                string key = c.m_nameLocKey + "|" + tables;
                if (!seen.Add(key))
                {
                    continue;
                }
                CharacterEquipment eq = c.Inventory?.Equipment;
                // Item IDs of helmet, chest and right hand, in that order, with "-" for an empty
                // slot; with only a chest piece it reads "-,id,-", and "-" alone when there is no
                // equipment.
                string gear = eq == null ? "-"
                    : string.Join(",", new[]
                    {
                        EquipmentSlot.EquipmentSlotIDs.Helmet,
                        EquipmentSlot.EquipmentSlotIDs.Chest,
                        EquipmentSlot.EquipmentSlotIDs.RightHand,
                    }
                    .Select(s => eq.GetEquippedItem(s)?.ItemID.ToString() ?? "-"));
                // Max health is printed with no decimals, and as nothing when Stats is null.
                var line = new StringBuilder(
                    $"[{scene}] '{c.m_nameLocKey}' ({c.name}) faction {c.Faction}, health {c.Stats?.MaxHealth:0}, gear {gear}, tables {tables}");
                foreach (DropInstance d in lootable.LootDrops.Where(d => d?.Dropper != null))
                {
                    line.Append(" || ").Append(Describe(d.Dropper));
                }
                Log(line.ToString());
            }
        }

        /// <summary>
        /// Searches the dropper's children, inactive ones included. A guaranteed drop prints as
        /// "always[name x1-2]", and a table as "table 1-3 empty chance[name chance x1-1, ...]".
        /// </summary>
        internal static string Describe(Dropable dropper)
        {
            var sb = new StringBuilder(dropper.name + ":");
            foreach (GuaranteedDrop g in dropper.GetComponentsInChildren<GuaranteedDrop>(true))
            {
                sb.Append(" always[" + string.Join(", ", g.m_itemDrops.Select(i =>
                    $"{i.DroppedItem?.Name} x{i.MinDropCount}-{i.MaxDropCount}")) + "]");
            }
            foreach (DropTable t in dropper.GetComponentsInChildren<DropTable>(true))
            {
                sb.Append($" table {t.MinNumberOfDrops}-{t.MaxNumberOfDrops} empty {t.m_emptyDropChance}[" +
                    string.Join(", ", t.m_itemDrops.Select(i =>
                        $"{i.DroppedItem?.Name} {i.DropChance} x{i.MinDropCount}-{i.MaxDropCount}")) + "]");
            }
            return sb.ToString();
        }
    }
}
