using System;
using System.Collections.Generic;
using System.Linq;
using ImmaculateCovenant.Rally;
using SideLoader;
using UnityEngine;

namespace ImmaculateCovenant.Camp
{
    // Hunters waiting at a dungeon door for a camp's Nets errand. They
    // spawn when the player comes near the door, and the errand counts
    // as cleared once all of them are dead.
    internal static class CampNets
    {
        public const float AppearRange = 80f;

        private static readonly int[] Weapons =
        {
            2000010,
            2130110,
            2020010,
        };

        public static string ClearedEvent(RallyCandidate c)
        {
            return "altalix.immcov.camp." + c.Id + ".nets.cleared";
        }

        public static bool Cleared(RallyCandidate c)
        {
            return CovenantEvents.Has(ClearedEvent(c));
        }

        // Hunter strength by home camp: tier 1, 2, or 3 everywhere else.
        private static int Tier(string camp)
        {
            switch (camp)
            {
                case "Chersonese":
                case "Enmerkar": return 1;
                case "HallowedMarsh":
                case "Abrassar": return 2;
                default: return 3;
            }
        }

        private static void Log(string s)
        {
            Plugin.Log.LogMessage("[Nets] " + s);
        }

        private static readonly Dictionary<(int tier, int w), SL_Character> templates =
            new Dictionary<(int, int), SL_Character>();

        public static void Register()
        {
            for (int tier = 1; tier <= 3; tier++)
            for (int w = 0; w < Weapons.Length; w++)
            {
                // Tier 1 wears one armour set, the higher tiers another.
                bool leather = tier == 1;
                var t = new SL_Character
                {
                    UID = string.Format("altalix.immcov.hunter.{0}.{1}", tier, w),
                    Name = "Covenant Hunter",
                    SaveType = CharSaveType.Temporary,
                    Faction = Character.Factions.Bandits,
                    TargetableFactions = new[] { Character.Factions.Player },
                    CharacterVisualsData = new SL_Character.VisualData
                    {
                        Gender = w == 1 ? Character.Gender.Female : Character.Gender.Male,
                        HairStyleIndex = 2 + w,
                    },
                    Weapon_ID = Weapons[w],
                    Helmet_ID = leather ? 3000011 : 3100007,
                    Chest_ID = leather ? 3000010 : 3100006,
                    Boots_ID = leather ? 3000012 : 3100008,
                    Health = 120f + 100f * tier,
                    Protection = 2f * tier,
                    ImpactResist = 5f * tier,
                    Damage_Bonus = new[] { 10f * (tier - 1), 0f, 0f, 0f, 0f, 0f },
                    LootableOnDeath = true,
                    DropWeapons = false,
                    StartSheathed = false,
                    AI = new SL_CharacterAIMelee(),
                };
                t.ApplyTemplate();
                templates[(tier, w)] = t;
            }
            Plugin.OnWorldLoaded("camp nets", OnLoaded);
        }

        private static void OnLoaded()
        {
            var scene = SceneManagerHelper.ActiveSceneName;
            foreach (var c in RallyRegistry.All)
            {
                // Only camps whose active errand is Nets and not yet cleared get a squad, one per
                // such camp whose door is in this scene.
                if (!CampQuests.Gives(c) || CampQuests.Active(c).Kind != ErrandKind.Nets) continue;
                if (Cleared(c)) continue;
                var dungeon = CampQuests.DungeonOf(c, CampQuests.Active(c));
                if (dungeon == null) continue;
                // The door into the errand's dungeon, in this scene.
                var door = Resources.FindObjectsOfTypeAll<InteractionSwitchArea>()
                    .FirstOrDefault(d => d.gameObject.scene.name == scene
                        && dungeon.Matches((int)d.Area, d.SpawnPoint));
                if (door == null) continue;
                new GameObject("ImmCov_Nets_" + c.Id).AddComponent<Squad>()
                    .Init(c, door.transform.position);
            }
        }

        // The hunters last sent out.
        internal static readonly List<Character> Out = new List<Character>();

        private class Squad : MonoBehaviour
        {
            private RallyCandidate candidate;
            private Vector3 door;
            private bool spawned;
            private float next;
            private readonly List<Character> hunters = new List<Character>();

            public void Init(RallyCandidate c, Vector3 at)
            {
                candidate = c;
                door = at;
                CampNets.Log(string.Format("{0}: hunters wait by the door at {1}", c.Id, at));
            }

            private void Update()
            {
                // Ticks run about once a second, not every frame.
                if (Time.time < next) return;
                next = Time.time + 1f;
                try { Tick(); }
                catch (Exception ex)
                {
                    Plugin.Log.LogError("[Nets] tick failed: " + ex);
                    // After a failure the next tick waits ten seconds instead of one.
                    next = Time.time + 10f;   // back off before trying again
                }
            }

            private void Tick()
            {
                var pc = CharacterManager.Instance.GetFirstLocalCharacter();
                if (pc == null || CampQuests.Active(candidate).Kind != ErrandKind.Nets
                    || CampNets.Cleared(candidate)) return;
                if (!spawned)
                {
                    // Hunters appear only once the player is within 80 units of the door.
                    if (Vector3.Distance(pc.transform.position, door) > AppearRange) return;
                    spawned = true;
                    int tier = CampNets.Tier(candidate.HomeCamp);
                    // Tiers 1 and 2 send three hunters, tier 3 sends four.
                    int n = tier == 3 ? 4 : 3;   // one more hunter at the hardest tier
                    for (int i = 0; i < n; i++)
                    {
                        // Weapon index wraps with i, so a fourth hunter reuses the first
                        // template's weapon and look.
                        var ch = CampNets.templates[(tier, i % Weapons.Length)]
                            .Spawn(CampNets.Camp(door, i), new Vector3(0f, 90f * i, 0f),
                                string.Format("altalix.immcov.hunter.{0}.{1}", candidate.Id, i), null);
                        if (ch != null) hunters.Add(ch);
                    }
                    // Out holds only the last squad spawned; a squad appearing later replaces the
                    // list.
                    CampNets.Out.Clear();
                    CampNets.Out.AddRange(hunters);
                    CampNets.Log(string.Format("{0}: {1} hunters out (tier {2})", candidate.Id, hunters.Count, tier));
                }
                else if (hunters.Count > 0
                    && hunters.All(h => h == null || h.IsDead))
                {
                    CovenantEvents.Add(ClearedEvent(candidate), 1);
                    CampQuests.ErrandsQuest.Refresh();
                    pc.CharacterUI?.ShowInfoNotification("The hunters are scattered. The " + candidate.Epithet + " will want to know.");
                    CampNets.Log(candidate.Id + ": hunters down");
                    // Emptying the list stops the cleared branch from firing again.
                    hunters.Clear();
                }
            }

            private void OnDestroy()
            {
                // Living hunters go with the squad.
                foreach (var h in hunters)
                    if (h != null && !h.IsDead) Destroy(h.gameObject);
            }
        }

        // Spawn spot around the door, snapped to the navmesh when possible.
        private static Vector3 Camp(Vector3 door, int i)
        {
            // Spots sit 9 units from the door at 30, 120, 210 and 300 degrees for i 0 to 3.
            var p = door + Quaternion.Euler(0f, 90f * i + 30f, 0f) * new Vector3(0f, 0f, 9f);
            // Snaps to navmesh within 8 units, any area; otherwise the raw point is kept.
            if (UnityEngine.AI.NavMesh.SamplePosition(p, out var hit, 8f, -1))
                p = hit.position;
            return ImmaculateCovenant.Companion.FiCompanion.FootLevel(null, p);
        }
    }
}
