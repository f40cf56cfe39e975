/*
 * Spawns a squad of hostile hunters by an errand's door once the local player comes near, gives
 * them the camp's loot table and marks the errand cleared when all of them are dead. Register
 * builds one character template per tier and weapon index and passes OnLoaded to
 * Plugin.OnWorldLoaded. A Squad component then ticks once a second. Its first spawning tick fills
 * Out with the hunters and hands them a Dropable from FindLoot through GiveLoot. Destroying the
 * Squad removes every hunter still alive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using ImmaculateCovenant.Companion;
using ImmaculateCovenant.Rally;
using SideLoader;
using UnityEngine;
using UnityEngine.AI;

namespace ImmaculateCovenant.Camp
{
    /// <summary>
    /// "Destroy the nets!" - a squad of hunters waits by the errand's dungeon door.
    /// Kill them all and the errand is cleared.
    /// </summary>
    internal static partial class CampNets
    {
        /// <summary>
        /// Distance in world units from player to door. Tick spawns at or below it and returns
        /// early beyond it, so exactly 80 still spawns.
        /// </summary>
        public const float AppearRange = 80f;

        /// <summary>Best tables for the camp first.</summary>
        private static string[] LootTables(string camp) => camp switch
        {
            "Chersonese" => new[] { "DropTable_BanditMelee_Chersonese_Med", "DropTable_BanditMelee_Chersonese_Low" },
            "Enmerkar" => new[] { "DropTable_BanditMelee_Enmercar_Med", "DropTable_BanditMelee_Enmercar_Low" },
            "HallowedMarsh" => new[] { "DropTable_BanditArcher_HallowedMarsh_Med", "DropTable_BanditMelee_HallowedMarsh_High", "DropTable_BanditArcher_HallowedMarsh_Low" },
            "Abrassar" => new[] { "DropTable_BanditMelee_Abrassar_Med", "DropTable_BanditMelee_Abrassar_Low" },
            _ => new[] { "DropTable_BanditMelee_KaziteLieut_AntiqueField_DLC1", "DropTable_BanditMelee_KaziteBasic_AntiqueField_DLC1", "DropTable_BanditMelee_Chersonese_High", "DropTable_BanditMelee_Chersonese_Med" },
        };

        /// <summary>
        /// The Dropable this crew's bodies drop from.
        /// Prefer an inactive resource prefab; failing that any copy.
        /// </summary>
        internal static Dropable FindLoot(string camp)
        {
            // FindObjectsOfTypeAll also returns inactive objects and assets outside any scene,
            // which lets the first search prefer a copy whose scene is invalid over one placed in
            // a scene.
            var all = Resources.FindObjectsOfTypeAll<Dropable>();
            // Names are tried in order and the first one with any match wins, so later tables are
            // used only when earlier ones are not loaded; null when none are.
            foreach (string name in LootTables(camp))
            {
                var table = all.FirstOrDefault(d => d != null && d.name == name && !d.gameObject.scene.IsValid())
                     ?? all.FirstOrDefault(d => d != null && d.name == name);
                if (table != null) return table;
            }
            return null;
        }

        /// <summary>
        /// Returns true when the hunter already drops from this table or now does, and false when
        /// there is no LootableOnDeath, no table or the hunter is dead. Any other drops are
        /// replaced outright.
        /// </summary>
        internal static bool GiveLoot(Character hunter, Dropable table)
        {
            var lod = hunter != null ? hunter.GetComponent<LootableOnDeath>() : null;
            if (lod == null || table == null || hunter.IsDead) return false;
            // Keyed on the whole table, not position zero.
            if (lod.LootDrops != null && lod.LootDrops.Any(d => d?.Dropper == table)) return true;
            lod.LootDrops = new[] { new DropInstance { Dropper = table, Instantiated = false } };
            lod.m_lootDroppers = new[] { ItemManager.Instance.GetSharedDropable(table) };
            lod.m_lootable = true;
            return true;
        }

        private static void Log(string s) => Plugin.Log.LogMessage("[Nets] " + s);

        public static void Register()
        {
            // Each tier from 1 to 3 gets one template per weapon index, keyed (tier, n). Tier 2,
            // for example, gets Health 120 + 200 = 320, Protection 4, ImpactResist 10 and a first
            // damage bonus of 0.1, while tier 1 has no bonus.
            for (int tier = 1; tier <= 3; tier++)
            {
                for (int n = 0; n < Weapons.Length; n++)
                {
                    // Tier 1 wears the first armour set and tiers 2 and 3 the second.
                    bool gold = tier == 1;
                    var t = new SL_Character
                    {
                        UID = string.Format("altalix.immcov.hunter.{0}.{1}", tier, n),
                        Name = "Covenant Hunter",
                        SaveType = CharSaveType.Temporary,
                        Faction = Character.Factions.Bandits,
                        TargetableFactions = new[] { Character.Factions.Player },
                        CharacterVisualsData = new SL_Character.VisualData
                        {
                            Gender = n == 1 ? Character.Gender.Female : Character.Gender.Male,
                            HairStyleIndex = 2 + n,
                        },
                        Weapon_ID = Weapons[n],
                        Helmet_ID = gold ? 3_000_011 : 3_100_007,
                        Chest_ID = gold ? 3_000_010 : 3_100_006,
                        Boots_ID = gold ? 3_000_012 : 3_100_008,
                        Health = 120 + 100 * tier,
                        Protection = 2f * tier,
                        ImpactResist = 5f * tier,
                        Damage_Bonus = new[] { 0.1f * (tier - 1), 0f, 0f, 0f, 0f, 0f },
                        LootableOnDeath = true,
                        DropWeapons = false,
                        StartSheathed = false,
                        AI = new SL_CharacterAIMelee(),
                    };
                    t.ApplyTemplate();
                    // Squad.Tick spawns from these entries, so Register has to run before any
                    // squad reaches its first spawn.
                    templates[(tier, n)] = t;
                }
            }
            Plugin.OnWorldLoaded("camp nets", OnLoaded);
        }

        /// <summary>A spot around the door for hunter <paramref name="i"/>, snapped to the navmesh and the ground.</summary>
        private static Vector3 Spot(Vector3 door, int i)
        {
            // Turns a 9-unit offset by 90·i + 30 degrees about the vertical axis, which places
            // hunters 0 to 3 at 30, 120, 210 and 300 degrees. If no navmesh point lies within 8
            // units, the raw point is kept before FootLevel adjusts it.
            var at = door + Quaternion.Euler(0f, 90f * i + 30f, 0f) * new Vector3(0f, 0f, 9f);
            if (NavMesh.SamplePosition(at, out var hit, 8f, NavMesh.AllAreas)) at = hit.position;
            return FiCompanion.FootLevel(null, at);
        }

        /// <summary>
        /// Holds one errand's hunters. The spawned flag keeps the spawn to a single attempt, and
        /// next throttles Update.
        /// </summary>
        private sealed class Squad : MonoBehaviour
        {
            private readonly List<Character> hunters = new();
            private RallyCandidate candidate;
            private Vector3 door;
            private bool spawned;
            private Dropable loot;
            private float next;

            /// <summary>
            /// Supplies the candidate and door position that every Tick reads.
            /// </summary>
            public void Init(RallyCandidate c, Vector3 at)
            {
                candidate = c;
                door = at;
                Log($"{c.Id}: hunters wait by the door at {at}");
            }

            private void Update()
            {
                // Runs at most one tick per second. A tick that throws is logged and the next one
                // waits ten seconds.
                if (Time.time < next) return;
                next = Time.time + 1f;
                try { Tick(); }
                catch (Exception e) { Plugin.Log.LogError("[Nets] tick failed: " + e); next = Time.time + 10f; }
            }

            private void Tick()
            {
                var player = CharacterManager.Instance.GetFirstLocalCharacter();
                // Nothing happens without a local player, while the candidate's active errand is
                // not Nets, or once the errand is cleared.
                if (player == null || CampQuests.Active(candidate).Kind != ErrandKind.Nets || CampNets.Cleared(candidate)) return;

                if (!spawned)
                {
                    if (Vector3.Distance(player.transform.position, door) > AppearRange) return;
                    // The flag is set before the loop, so the spawn is never retried even if part
                    // of it fails.
                    spawned = true;
                    int tier = CampNets.Tier(candidate.HomeCamp);
                    // Tier 3 fields four hunters and other tiers three. Weapon indexes wrap
                    // through i % Weapons.Length.
                    int size = tier == 3 ? 4 : 3;
                    for (int i = 0; i < size; i++)
                    {
                        var h = templates[(tier, i % Weapons.Length)].Spawn(Spot(door, i), new Vector3(0, 90 * i, 0),
                            string.Format("altalix.immcov.hunter.{0}.{1}", candidate.Id, i));
                        // Failed spawns are skipped, so the list can end up shorter than size.
                        if (h != null) hunters.Add(h);
                    }
                    Out.Clear(); Out.AddRange(hunters);
                    loot = CampNets.FindLoot(candidate.HomeCamp);
                    foreach (var h in hunters) CampNets.GiveLoot(h, loot);
                    Log($"{candidate.Id}: {hunters.Count} hunters out (tier {tier}), loot '{(loot != null ? loot.name : "none loaded")}'");
                    return;
                }

                // The table lookup repeats each tick while nothing has been found. GiveLoot
                // returns early for hunters already keyed to the table.
                if (loot == null) loot = CampNets.FindLoot(candidate.HomeCamp);
                foreach (var h in hunters)
                    if (h != null && !h.IsDead) CampNets.GiveLoot(h, loot);

                // Count > 0 stops an empty list from counting as all dead, since All is true on an
                // empty list. Clearing the list afterwards keeps the cleared event from being
                // added twice.
                if (hunters.Count > 0 && hunters.All(h => h == null || h.IsDead))
                {
                    CovenantEvents.Add(CampNets.ClearedEvent(candidate), 1);
                    CampQuests.ErrandsQuest.Refresh();
                    player.CharacterUI?.ShowInfoNotification("The hunters are scattered. The " + candidate.Epithet + " will want to know.");
                    Log(candidate.Id + ": hunters down");
                    hunters.Clear();
                }
            }

            private void OnDestroy()
            {
                // Only living hunters are destroyed, and dead bodies are left where they fell.
                foreach (var h in hunters) if (h != null && !h.IsDead) Destroy(h.gameObject);
            }
        }
    }
}
