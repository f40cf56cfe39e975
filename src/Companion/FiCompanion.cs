using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace ImmaculateCovenant.Companion {
    /// <summary>
    /// The Immaculate, walking beside the player after his mission.
    ///
    /// The body is taken from whichever Immaculate is alive in a loaded world, so the
    /// face and the armour are the game's own, on a living rig. Friend mode spawns a
    /// copy of that object and wakes its behaviour.
    /// </summary>
    internal static class FiCompanion {
        public const string ObjectName = "ImmCov_FriendlyImmaculate";

        /// <summary>Test only, so the companion can be checked without the new game it needs.</summary>
        internal static bool ForceActive;

        static GameObject holder;
        static GameObject template;

        /// <summary>Where the companion stands, in the player's own frame.</summary>
        internal static Vector3 LastSpawnLocal;

        internal static Character Current { get; private set; }

        internal static float HealthRatio { get => State.HealthRatio; set => State.HealthRatio = value; }
        internal static bool Downed { get => State.Downed; set => State.Downed = value; }

        /// <summary>
        /// He is wanted at all: the mission has not failed, and he is a companion.
        /// </summary>
        public static bool Wanted => !CovenantEvents.Has("altalix.immcov.q1.failed")
            && (ForceActive || CovenantEvents.Has("altalix.immcov.q1.companion"));

        /// <summary>
        /// Chersonese, not Obsidian Watch Camp.
        /// </summary>
        public static bool IsChersonese(string scene) =>
            scene.StartsWith("Chersonese", StringComparison.Ordinal);

        public static void Init() {
            // Deathless until he leaves: a companion kneels instead of dying.
            ImmaculateCovenant.World.Deaths.Spare(30, "a companion kneels instead", CompanionKeeper.KneelsInstead);
            // Runs on every world load: Current is cleared and the companion rebuilt from scratch.
            Plugin.OnWorldLoaded("companion", OnLoaded);
        }

        static void Log(string s) => Plugin.Log.LogMessage("[Companion] " + s);

        static void OnLoaded() {
            Current = null;
            // While he is wanted, or for a member whose mission is not yet finished,
            // so a save taken mid-run can still make one.
            if (Wanted || (Membership.IsMember
                && ImmaculateCovenant.Quests.TwoHeartsQuest.Stage < 3
                && !CovenantEvents.Has("altalix.immcov.q1.failed")))
                Harvest();
            // He is only spawned in Chersonese.
            var scene = SceneManagerHelper.ActiveSceneName;
            // Harvest may have run above even when nothing is spawned; the template outlives the
            // scene through the holder.
            if (!Wanted || !IsChersonese(scene)) return;
            // A companion left down since the last loading screen is Lost, not respawned.
            if (Downed) { Lose("the player left while he was down"); return; }
            Spawn();
        }

        static Transform Holder() {
            if (holder == null) {
                holder = new GameObject("ImmCov_CompanionTemplates");
                // The holder is inactive, so templates parented under it never run their
                // behaviour.
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }
            return holder.transform;
        }

        static string PathOf(Transform t) => t.parent ? PathOf(t.parent) + "/" + t.name : t.name;

        /// <summary>
        /// The gameplay entity, not a statue: no UNPC, static, quest NPC or cutscene
        /// fight object, and one whose AI has its states.
        /// </summary>
        static bool Usable(Character c) {
            var path = PathOf(c.transform);
            // Copies placed by quests, statues or the fight scene are skipped by path so only a
            // free-roaming entity is copied.
            if (path.Contains("_UNPC/") || path.Contains("_Static/") || path.Contains("Quest_NPCs/")
                || path.Contains("ImmaculateFight/")) return false;
            // An Immaculate without AI states would not act.
            var ai = c.GetComponent<CharacterAI>();
            return ai != null && ai.AIStatesPrefab != null;
        }

        static void Harvest() {
            // Captured once per session; later worlds reuse the first template.
            if (template != null) return;
            var source = Resources.FindObjectsOfTypeAll<Character>().FirstOrDefault(c =>
                c != null && c.gameObject.scene.IsValid()
                && c.name.StartsWith("Immaculate", StringComparison.OrdinalIgnoreCase) && Usable(c));
            if (source == null) return;
            // Ragdoll state on the source is put back in finally, even if copying throws.
            bool restored = RestoreJoints(source);
            try {
                var copy = UnityEngine.Object.Instantiate(source.gameObject, Holder());
                copy.name = "ImmCov_Template";
                Strip(copy);
                template = copy;
                Log("template captured from '" + PathOf(source.transform) + "' in " + SceneManagerHelper.ActiveSceneName);
            } finally {
                if (restored) source.SetRagdollActive(false);
            }
        }

        /// <summary>
        /// A source without limb joints gets its ragdoll back before the copy, so the
        /// copy has them too. Returns whether that was done and has to be undone.
        /// </summary>
        static bool RestoreJoints(Character source) {
            if (source.GetComponentsInChildren<CharacterJoint>(true).Length > 0) return false;
            // Returns true only when turning the ragdoll on actually produced joints; otherwise
            // there is nothing to undo.
            source.SetRagdollActive(true);
            return source.GetComponentsInChildren<CharacterJoint>(true).Length > 0;
        }

        /// <summary>
        /// Removes everything that must not come along: quest events on death, loot on
        /// death and squad membership.
        /// </summary>
        internal static void Strip(GameObject copy) {
            // Without these a downed or killed companion would fire the source's quest events,
            // drop its loot or answer its squad.
            foreach (var quest in copy.GetComponentsInChildren<QuestEventOnDeath>(true))
                UnityEngine.Object.DestroyImmediate(quest);
            foreach (var loot in copy.GetComponentsInChildren<LootableOnDeath>(true))
                UnityEngine.Object.DestroyImmediate(loot);
            foreach (var squad in copy.GetComponentsInChildren<AISquadMember>(true))
                UnityEngine.Object.DestroyImmediate(squad);
        }

        public static Character Spawn() {
            var player = CharacterManager.Instance?.GetFirstLocalCharacter();
            if (template == null || player == null) {
                Log($"cannot spawn: template={template != null}, player={player != null}");
                return null;
            }
            var copy = UnityEngine.Object.Instantiate(template, Holder());
            // Inactive until UIDs, views, position and AI are set, so nothing starts with the
            // template's identity.
            copy.SetActive(false); // in the template's state; the spawn brings him to life

            copy.name = ObjectName;
            var c = copy.GetComponent<Character>();

            // New save UIDs, since this is a living entity. The original keeps its own.
            var uid = UID.Generate().ToString();
            // Views are bound before the UID is set and before activation, so no scene view ID is
            // shared with the source.
            BindViews(copy);
            c.SetUID(new UID(uid));
            int index = 0;
            // Each carried item gets a distinct UID from the character's, e.g. uid_e0, uid_e1, so
            // no item collides with the source's.
            foreach (var it in copy.GetComponentsInChildren<Item>(true)) it.UID = uid + "_e" + (index++);

            var at = SpawnPoint(c, player);
            // Out of the holder, into the active scene.
            copy.transform.SetParent(null, true);
            // Detached with world position kept, then moved to the active scene so it unloads with
            // that scene.
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(copy, UnityEngine.SceneManagement.SceneManager.GetActiveScene());
            copy.transform.position = at;
            copy.transform.rotation = player.transform.rotation;

            WakeAi(copy);
            var ai = copy.GetComponent<CharacterAI>();
            // If the copied AI lost its states reference, it is pointed at the AIRoot found in the
            // copy.
            if (ai != null && ai.AIStatesPrefab == null) ai.AIStatesPrefab = copy.GetComponentInChildren<AIRoot>(true);

            copy.SetActive(true);
            // Equipment init runs only after activation.
            c.EquipmentInitDone();

            // The chosen one, spoken to. Plugged into him before the keeper runs.
            CompanionTalk.Attach(c, ImmaculateCovenant.Quests.TwoHeartsDialogue.Menu());
            copy.AddComponent<CompanionKeeper>().Npc = c;
            Current = c;
            // Stored in the player's frame: a point 1 unit ahead maps to about (0, y, 1).
            LastSpawnLocal = player.transform.InverseTransformPoint(at);
            Log($"spawned '{c.Name}' uid {uid} view {c.photonView?.viewID} at {at} near {player.Name} (health {HealthRatio:P0}, downed {Downed})");
            return c;
        }

        /// <summary>
        /// Gone for good: the mission is marked failed and he is dismissed.
        /// </summary>
        public static void Lose(string why) {
            Log("companionship lost: " + why);
            CovenantEvents.Add("altalix.immcov.q1.failed", 1);
            CovenantEvents.Remove("altalix.immcov.q1.companion");
            ImmaculateCovenant.Quests.TwoHeartsQuest.Journal.Refresh();
            CharacterManager.Instance?.GetFirstLocalCharacter()?.CharacterUI?.ShowInfoNotification(
                "The Immaculate is gone. He will find his way back to his camp, alone.");
            Dismiss();
        }

        public static void Dismiss() {
            if (Current != null) UnityEngine.Object.Destroy(Current.gameObject);
            Current = null;
            // Dismissing resets the saved state, so the next spawn starts at full health and
            // standing.
            HealthRatio = 1f;
            Downed = false;
        }

        internal static void BindViews(GameObject copy) {
            foreach (var v in copy.GetComponentsInChildren<PhotonView>(true)) {
                // Every view belongs to the master client with fixed ownership, so no other client
                // takes the companion over.
                v.ownerId = 0; // master client
                v.ownershipTransfer = OwnershipOption.Fixed;
                if (v.ObservedComponents == null || v.ObservedComponents.Count < 1) {
                    var owner = v.GetComponent<Character>();
                    // A view with nothing observed is given the character, so its state is
                    // synchronised.
                    if (owner != null) v.ObservedComponents = new List<Component> { owner };
                }
                // Each view gets a fresh scene ID, so the copy never shares an ID with the
                // source's views.
                v.viewID = PhotonNetwork.AllocateSceneViewID();
            }
        }

        /// <summary>
        /// Every AIState, AIRoot and condition gets its inactive parents switched on,
        /// up to the copy's root.
        /// </summary>
        internal static void WakeAi(GameObject copy) {
            var all = copy.GetComponentsInChildren<AIRoot>(true).Cast<Component>()
                .Concat(copy.GetComponentsInChildren<AIState>(true))
                .Concat(copy.GetComponentsInChildren<AICondition>(true));
            foreach (var c in all)
                for (var t = c.transform; t != null && t != copy.transform; t = t.parent)
                    if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
        }

        static Vector3 SpawnPoint(Character c, Character owner) {
            var approx = owner.transform.position + owner.transform.forward * 1f;
            // The point 1 unit ahead is snapped to navmesh within 2 units; if none is found the
            // raw point is used.
            if (NavMesh.SamplePosition(approx, out var hit, 2f, NavMesh.AllAreas)) approx = hit.position;
            var pos = FootLevel(c, approx);
            // A ground hit more than 1.5 units off the player's height is dropped back to the
            // player's height.
            if (Mathf.Abs(pos.y - owner.transform.position.y) > 1.5f) pos.y = owner.transform.position.y;
            return pos;
        }

        /// <summary>
        /// Drops the capsule onto the ground, so a spawned character does not come out
        /// embedded in the rock.
        /// </summary>
        internal static Vector3 FootLevel(Character character, Vector3 position) {
            // Casts from 2 units above over 10 units, so ground up to 8 units below is found;
            // triggers are ignored.
            if (!Physics.Raycast(position + Vector3.up * 2f, Vector3.down, out var hit, 10f, ~0,
                    QueryTriggerInteraction.Ignore)) return position;
            float drop = 0f;
            var cc = character != null ? character.CharacterController : null;
            // drop is the controller's bottom offset: center.y 0.9, height 1.8 gives 0, so the
            // feet land on the hit point.
            if (cc != null) drop = cc.center.y - cc.height * 0.5f;
            return new Vector3(position.x, hit.point.y - drop, position.z);
        }

        /// <summary>The companion's lasting state: his health and whether he is down.</summary>
        internal static readonly CompanionState State = new CompanionState { Lose = Lose };
    }
}
