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
    internal static partial class CampNets
    {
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

        private static readonly Dictionary<(int tier, int w), SL_Character> templates =
            new Dictionary<(int, int), SL_Character>();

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
    }
}
