using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ImmaculateCovenant.Companion;
using NodeCanvas.DialogueTrees;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace ImmaculateCovenant.Rally {
    using ImmaculateCovenant.Camp;

    /// The Rallied Immaculates, each standing as a clone of an Immaculate
    /// body at its own spot in its home camp.
    internal static class RallyCamp {
        public const string ObjectPrefix = "ImmCov_Rallied_";

        private static string cachedScene;
        private static List<Character> sceneCharacters;
        private static GameObject posedFi;
        private static readonly Dictionary<string, Character> spawned = new Dictionary<string, Character>();

        private static void Log(string s) => RallyWorld.Log("[camp] " + s);

        public static void Register() => Plugin.OnWorldLoaded("rally camp", OnLoaded);

        private static void OnLoaded() {
            // Scene caches are cleared on every world load so the next lookup rescans the new
            // scene.
            cachedScene = null;
            sceneCharacters = null;
            posedFi = null;
            GatheringQuest.Refresh();

            string camp = Camps.CampOfScene(SceneManagerHelper.ActiveSceneName);
            if (camp == null) return;
            var rallied = RallyRegistry.All.Where(c => c.HomeCamp == camp && c.Rallied).ToList();
            if (rallied.Count > 0) Plugin.Instance.StartCoroutine(SpawnAll(camp, rallied));
        }

        private static IEnumerator SpawnAll(string camp, List<RallyCandidate> rallied) {
            // The one second delay lets the scene's characters exist before bodies are searched
            // for.
            yield return new WaitForSeconds(1f);
            for (int i = 0; i < rallied.Count; i++) {
                RallyCandidate c = rallied[i];
                // The index is copied so the closure keeps this iteration's slot.
                int index = i;
                // A skipped Walk errand still uses up its index, so the other Rallied keep their
                // own anchors.
                if (CampQuests.Active(c).Kind == ErrandKind.Walk) continue;   // it went away, it is not in camp
                Plugin.Guard($"rallied {c.Id}", () => Spawn(c, camp, index));
                // One spawn per frame spreads the cloning cost.
                yield return null;
            }
        }

        internal static Character BodySource(RallyCandidate c) {
            if (c.Scene == SceneManagerHelper.ActiveSceneName) {
                Character found = RallyWorld.Find(c);
                if (found != null) return found;
            }
            // Already spawned camp clones and sparring fighters are excluded so they are never
            // cloned again.
            var others = SceneCharacters().Where(ch => ch != null && !IsCampNpc(ch) && !ButcherSpar.IsFighter(ch)).ToList();
            if (c.Build == "Sword") {
                // A Sword build prefers the one-handed body and falls back to the general search
                // when none is present.
                Character sword = others.FirstOrDefault(ch => ch.m_nameLocKey == "Horror_OnehandedImmaculate");
                if (sword != null) return sword;
            }
            // First choice is a body carrying the given death quest event, then any plain
            // Immaculate.
            return others.FirstOrDefault(ch => ch.GetComponentsInChildren<QuestEventOnDeath>(true)
                    .Any(q => q.m_questEventRef != null && q.m_questEventRef.EventUID == "MTRMDD0o0UGhfrQ4-pRNYw"))
                ?? others.FirstOrDefault(ch => ch.m_nameLocKey == "Horror_Immaculate");
        }

        /// <summary>
        /// A destroyed clone compares equal to null under Unity, so a stale entry reads as absent.
        /// </summary>
        public static Character Find(RallyCandidate c) =>
            spawned.TryGetValue(c.Id, out Character ch) && ch != null ? ch : null;

        public static bool IsCampNpc(Character ch) => ch != null && spawned.Values.Contains(ch);

        public static void Remove(RallyCandidate c) {
            Character ch = Find(c);
            spawned.Remove(c.Id);
            if (ch != null) UnityEngine.Object.Destroy(ch.gameObject);
        }

        public static void Respawn(RallyCandidate c) {
            string camp = c.HomeCamp;
            // The index is the candidate's place among its camp's Rallied, the same order SpawnAll
            // uses, so it gets back its old anchor; -1 means it is not Rallied there and nothing
            // spawns.
            int index = RallyRegistry.All.Where(x => x.HomeCamp == camp && x.Rallied).ToList().IndexOf(c);
            if (index >= 0) Plugin.Guard($"rallied {c.Id}", () => Spawn(c, camp, index));
        }

        private static void Spawn(RallyCandidate candidate, string camp, int index) {
            // Spawning twice is a no-op while the clone for this Id is alive.
            if (Find(candidate) != null) return;

            Character source = BodySource(candidate);
            if (source == null) {
                Log($"{camp}: no Immaculate body in the scene, {candidate.Id} cannot appear");
                return;
            }

            (Vector3 spot, Quaternion facing) = Place(camp, index);

            Character clone = CharacterCloner.Clone(source, ObjectPrefix + candidate.Id, spot, facing);
            // Registered before setup so IsCampNpc already knows the clone while the rest runs.
            spawned[candidate.Id] = clone;
            clone.gameObject.AddComponent<StayPut>();
            // Clones must not be hurt and must not fight; the faction and empty target list are
            // set anew each spawn.
            clone.Invincible = true;
            // Set the faction on every spawn, and let the clone target no one.
            clone.ChangeFaction(Character.Factions.Player, false);
            clone.TargetingSystem.TargetableFactions = new Character.Factions[0];

            // Only wild Sword builds wear the runed look; every other clone has it removed, since
            // the source body may carry it.
            if (candidate.Kind == RallyKind.Wild && candidate.Build == "Sword") RunedLook.Apply(clone);
            else RunedLook.Remove(clone);

            DialogueTreeController tree = CompanionTalk.AttachTo(clone, Dialogue(candidate), candidate.Speaker);
            CampMerchants.Attach(clone, candidate);
            Log($"{candidate.Id} in the {camp} camp at {clone.transform.position} (body from '{source.name}', talkable {tree != null})");
        }

        private static void Cache() {
            Scene scene = SceneManager.GetActiveScene();
            // The rescan happens only when the active scene name changes or the list was cleared.
            if (cachedScene == scene.name && sceneCharacters != null) return;
            cachedScene = scene.name;
            // FindObjectsOfTypeAll also returns inactive objects and assets, so the list is
            // narrowed to this scene.
            sceneCharacters = Resources.FindObjectsOfTypeAll<Character>()
                .Where(ch => ch != null && ch.gameObject.scene == scene).ToList();
            posedFi = Resources.FindObjectsOfTypeAll<Transform>()
                .FirstOrDefault(t => t != null && t.gameObject.scene == scene && t.name.StartsWith("mdl_env_ImmaculatePoseA_c"))
                ?.gameObject;
        }

        private static List<Character> SceneCharacters() { Cache(); return sceneCharacters; }

        internal static GameObject PosedFriendlyImmaculate() { Cache(); return posedFi; }

        // Fixed spots per camp, in the order of the camp's Rallied.
        internal static readonly Dictionary<string, Vector3[]> Anchors = new Dictionary<string, Vector3[]> {
            ["HallowedMarsh"] = new[] { new Vector3(2397, 0, 9.50f), new Vector3(2407.5f, 0, 10.00f), new Vector3(2401.5f, 0, 6.50f), new Vector3(2397.5f, 0, 6.50f) },
            ["Chersonese"] = new[] { new Vector3(2396, 0, 10.00f), new Vector3(2400.5f, 0, 15.50f), new Vector3(2402.5f, 0, 7.00f), new Vector3(2397.5f, 0, 6.50f) },
            ["Enmerkar"] = new[] { new Vector3(1801, 0, -3.50f), new Vector3(1797.5f, 0, -5.00f), new Vector3(1803.5f, 0, -12.50f), new Vector3(1796, 0, -1.00f) },
            ["Abrassar"] = new[] { new Vector3(1502, 5, 20), new Vector3(1497.5f, 5, 18.5f), new Vector3(1499.5f, 5, 17), new Vector3(1496.5f, 5, 21) },
            ["AntiqueField"] = new[] { new Vector3(274, -4, 30), new Vector3(279, -4, 29), new Vector3(277, -4, 38.5f), new Vector3(283, -4, 35.5f), new Vector3(272.5f, -4, 36.5f) },
            ["Caldera"] = new[] { new Vector3(906, 0.3f, 20.50f), new Vector3(900.5f, 0.3f, 21), new Vector3(906.5f, 0.3f, 27), new Vector3(903, 0.3f, 18.50f) },
        };

        internal static (Vector3 spot, Quaternion facing) Place(string camp, int index) {
            GameObject fi = PosedFriendlyImmaculate();
            Vector3 spot;
            // An index past the camp's anchors, or an unknown camp, falls to a ring around the
            // posed Immaculate, or around the player when it is missing.
            if (Anchors.TryGetValue(camp, out Vector3[] slots) && index < slots.Length) {
                spot = slots[index];
            } else {
                Vector3 center = fi != null ? fi.transform.position : CharacterManager.Instance.GetFirstLocalCharacter().transform.position;
                // Ring step is 72 degrees at 4 units out; index 2 sits 144 degrees round, and
                // index 5 reuses index 0's spot.
                spot = center + Quaternion.Euler(0f, 360f / 5 * index, 0f) * Vector3.back * 4f;
                Log($"{camp}: no anchor {index}, placed near the Friendly Immaculate");
            }
            // The spot snaps to the nearest navmesh point within 2 units; if none is found it is
            // kept as is.
            if (NavMesh.SamplePosition(spot, out NavMeshHit hit, 2f, NavMesh.AllAreas)) spot = hit.position;
            Vector3 toFi = (fi != null ? fi.transform.position : spot + Vector3.forward) - spot;
            toFi.y = 0;
            // Without a posed Immaculate the clone faces world forward; a near-zero direction
            // gives the identity rotation.
            return (spot, toFi.sqrMagnitude > .01f ? Quaternion.LookRotation(toFi.normalized) : Quaternion.identity);
        }

        public static DialogueTreeExt Dialogue(RallyCandidate c) =>
            c.Kind == RallyKind.Butcher ? ButcherSpar.CampDialogue(c) : CampTalk.Build(c);

        /// Holds a clone on the spot and facing it started with.
        private class StayPut : MonoBehaviour {
            private Vector3 spot;
            private Quaternion facing;

            private void Start() {
                spot = transform.position;
                facing = transform.rotation;
            }

            private void LateUpdate() {
                // Drift past 0.2 units snaps back; rotation is always reset.
                if ((transform.position - spot).sqrMagnitude > .04f) transform.position = spot;
                transform.rotation = facing;
            }
        }
    }
}
