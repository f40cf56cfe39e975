/*
 * Spawns the rallied candidates of a camp as standing, talkable companions each time a camp scene
 * loads. Register hooks OnLoaded to world loads; OnLoaded clears the per-scene cache, finds the
 * camp for the active scene and starts SpawnAll, which waits a second and then spawns one
 * candidate per frame. Spawn picks a body through BodySource, a spot and heading through Place,
 * clones the body, records it in the spawned map, strips its AI and gives it StayPut, the player's
 * faction, dialogue and merchant. StayPut then pins the clone in place every frame, re-binds its
 * skinned meshes to its own skeleton for its first 20 seconds, and logs diagnostics once when the
 * player comes near. The spawned map, keyed by candidate Id, backs Find, IsCampNpc and Remove, and
 * keeps a candidate from being cloned twice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ImmaculateCovenant.Companion;
using NodeCanvas.DialogueTrees;
using UnityEngine;
using UnityEngine.AI;

namespace ImmaculateCovenant.Rally
{
    /// The rallied Immaculates as companions inside the camps: each is cloned from an Immaculate body
    /// in the scene, posed near the camp's Friendly Immaculate, kept in place and given the camp dialogue.
    static class RallyCamp
    {
        /// <summary>
        /// Name prefix of every clone's GameObject; Spawn appends the candidate's Id.
        /// </summary>
        public const string ObjectPrefix = "ImmCov_Rallied_";

        /// <summary>
        /// Candidate Id to its live clone. A clone destroyed by the scene unloading stays as a key
        /// until Remove, so Find also checks the value against Unity's null.
        /// </summary>
        private static readonly Dictionary<string, Character> spawned = new Dictionary<string, Character>();

        static void Log(string s) { RallyWorld.Log("[camp] " + s); }

        public static void Register()
        {
            // OnLoaded runs after each world load, under the label "rally camp".
            Plugin.OnWorldLoaded("rally camp", OnLoaded);
        }

        /// <summary>
        /// Per-scene cache that Cache fills: the scene name it was built for, that scene's
        /// characters, and the posed Friendly Immaculate found there.
        /// </summary>
        private static string cachedScene;
        private static List<Character> sceneCharacters;
        private static GameObject posedFi;

        static void OnLoaded()
        {
            // Cleared on every load so Cache rebuilds even when a scene of the same name is loaded
            // again; otherwise the list would still hold characters of the unloaded scene.
            cachedScene = null;
            sceneCharacters = null;
            posedFi = null;

            GatheringQuest.Refresh();

            string camp = Camps.CampOfScene(SceneManagerHelper.ActiveSceneName);
            if (camp == null) return;

            // The position of a candidate in this list is the index that picks his anchor in
            // Place; Respawn rebuilds the same list the same way so he keeps the same place.
            var rallied = RallyRegistry.All.Where(c => c.HomeCamp == camp && c.Rallied).ToList();
            if (rallied.Count > 0) Plugin.Instance.StartCoroutine(SpawnAll(camp, rallied));
        }

        static IEnumerator SpawnAll(string camp, List<RallyCandidate> rallied)
        {
            yield return new WaitForSeconds(1.0f);
            for (int i = 0; i < rallied.Count; i++)
            {
                RallyCandidate c = rallied[i];
                // A per-iteration copy for the lambda, because a for-loop variable is one variable
                // shared by all iterations.
                int index = i;
                // A candidate on a Walk errand is left out, but the others keep their indices and
                // so their own anchors.
                if (Camp.CampQuests.Active(c).Kind == Camp.ErrandKind.Walk) continue;
                Plugin.Guard("rallied " + c.Id, () => Spawn(c, camp, index));
                // One spawn per frame.
                yield return null;
            }
        }

        /// <summary>
        /// Picks the character to clone, in this order: his own game instance, the one-handed body
        /// for the "Sword" build, the body carrying the quest-event death trigger, then any plain
        /// Immaculate. Returns null when none exists, and Spawn then logs and gives up.
        /// </summary>
        internal static Character BodySource(RallyCandidate c)
        {
            // His own instance from the game itself, when he is in this scene; otherwise an Immaculate
            // body of the scene.
            if (c.ForceActive && c.Scene == SceneManagerHelper.ActiveSceneName)
            {
                Character self = RallyWorld.Find(c);
                if (self != null) return self;
            }
            // Existing clones and sparring fighters are excluded so that neither is picked as the
            // body for the next clone.
            List<Character> all = SceneCharacters().Where(ch =>
                ch != null && !IsCampNpc(ch) && !ButcherSpar.IsFighter(ch)).ToList();
            // The swordsman's body, when the scene has one.
            if (c.Build == "Sword")
            {
                Character own = all.FirstOrDefault(ch => ch.m_nameLocKey == "Horror_OnehandedImmaculate");
                if (own != null) return own;
            }
            // The one bound to the quest event, or else any Immaculate.
            Character body = all.FirstOrDefault(ch => ch.GetComponentsInChildren<QuestEventOnDeath>(true)
                .Any(q => q.m_questEventRef?.EventUID == "MTRMDD0o0UGhfrQ4-pRNYw"));
            if (body == null) body = all.FirstOrDefault(ch => ch.m_nameLocKey == "Horror_Immaculate");
            return body;
        }
        public static Character Find(RallyCandidate c)
        {
            // Null both for a candidate never spawned and for one whose clone has been destroyed.
            return spawned.TryGetValue(c.Id, out var ch) && ch != null ? ch : null;
        }

        public static bool IsCampNpc(Character ch)
        {
            // Linear scan over the clones.
            return ch != null && spawned.Values.Contains(ch);
        }

        /// Take a rallied companion out of the live scene.
        public static void Remove(RallyCandidate c)
        {
            Character ch = Find(c);
            // The entry goes before the Destroy call; Destroy only takes effect at the end of the
            // frame, but Find already returns null from here on.
            spawned.Remove(c.Id);
            if (ch != null) GameObject.Destroy(ch.gameObject);
        }

        /// Spawn (or re-spawn) one candidate in whatever camp scene is currently loaded.
        public static void Respawn(RallyCandidate c)
        {
            string camp = c.HomeCamp;
            // Same list as OnLoaded builds, so the same index; a candidate not rallied or not of
            // this camp gives -1 and nothing spawns.
            int index = RallyRegistry.All.Where(x => x.HomeCamp == camp && x.Rallied).ToList().IndexOf(c);
            if (index < 0) return;
            Plugin.Guard("rallied " + c.Id, () => Spawn(c, camp, index));
        }

        static void Spawn(RallyCandidate candidate, string camp, int index)
        {
            // A candidate that already has a live clone is not cloned again.
            if (Find(candidate) != null) return;
            Character body = BodySource(candidate);
            if (body == null)
            {
                Log(camp + ": no Immaculate body in the scene, " + candidate.Id + " cannot appear");
                return;
            }
            var (where, heading) = Place(camp, index);

            // Cloned without AI, at the spot and heading from Place.
            Character ch = CharacterCloner.Clone(
                body, ObjectPrefix + candidate.Id, where, heading, withAi: false);
            // Recorded at once, so IsCampNpc keeps this clone out of BodySource for the candidates
            // spawned after him.
            spawned[candidate.Id] = ch;

            // DestroyImmediate removes these components now rather than at the end of the frame,
            // before the character's reference to them is cleared.
            foreach (CharAIDisable dis in ch.GetComponents<CharAIDisable>()) GameObject.DestroyImmediate(dis);
            ch.CharAIDisable = null;
            // StayPut takes the clone's current position and rotation as the ones it holds.
            ch.gameObject.AddComponent<StayPut>();
            ch.Invincible = true;
            ch.NoFall = true;
            ch.ChangeFaction(Character.Factions.Player, false); // one of the player's; not one the camp fights
            // An empty array: he targets no faction at all.
            ch.TargetingSystem.TargetableFactions = new Character.Factions[0];

            // The swordsman companion wears the runed look; everyone else has it taken off.
            if (candidate.Kind == RallyKind.Willing && candidate.Build == "Sword") RunedLook.Apply(ch);
            else RunedLook.Remove(ch);
            // The tree can be null; the log line then shows talkable False.
            DialogueTreeController tree = CompanionTalk.AttachTo(ch, Dialogue(candidate), candidate.Speaker);
            Camp.CampMerchants.Attach(ch, candidate);

            Log($"{candidate.Id} in the {camp} camp at {ch.transform.position} " +
                $"(body from '{body.name}', talkable {tree != null})");
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns inactive objects and assets, so each result is
        /// filtered to the active scene. The Friendly Immaculate is the first transform whose name
        /// starts with the pose model's prefix, or null.
        /// </summary>
        static void Cache()
        {
            UnityEngine.SceneManagement.Scene scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            // Rebuilt only when the active scene's name changes or OnLoaded has cleared the list.
            if (cachedScene == scene.name && sceneCharacters != null) return;
            cachedScene = scene.name;
            sceneCharacters = Resources.FindObjectsOfTypeAll<Character>()
                .Where(ch => ch != null && ch.gameObject.scene == scene).ToList();
            Transform pose = Resources.FindObjectsOfTypeAll<Transform>().FirstOrDefault(t =>
                t != null && t.gameObject.scene == scene && t.name.StartsWith("mdl_env_ImmaculatePoseA_c"));
            posedFi = pose != null ? pose.gameObject : null;
        }

        static List<Character> SceneCharacters()
        {
            Cache();
            return sceneCharacters;
        }

        internal static GameObject PosedFriendlyImmaculate()
        {
            Cache();
            return posedFi;
        }

        /// <summary>
        /// Keyed by camp; entry i is the spot of the i-th rallied candidate of that camp.
        /// AntiqueField has five spots and the others four; a higher index falls back to the ring
        /// in Place.
        /// </summary>
        internal static readonly Dictionary<string, Vector3[]> Anchors = new Dictionary<string, Vector3[]>
        {
            // Where the rallied companions stand in each camp, in their order.
            ["HallowedMarsh"] = new[] {
                new Vector3(2397.0f, 0.0f,   9.5f), new Vector3(2407.5f, 0.0f, 10.0f),
                new Vector3(2401.5f, 0.0f,   6.5f), new Vector3(2397.5f, 0.0f,  6.5f) },
            ["Chersonese"] = new[] {
                new Vector3(2396.0f, 0.0f,  10.0f), new Vector3(2400.5f, 0.0f, 15.5f),
                new Vector3(2402.5f, 0.0f,   7.0f), new Vector3(2397.5f, 0.0f,  6.5f) },
            ["Enmerkar"] = new[] {
                new Vector3(1801.0f, 0.0f,  -3.5f), new Vector3(1797.5f, 0.0f, -5.0f),
                new Vector3(1803.5f, 0.0f, -12.5f), new Vector3(1796.0f, 0.0f, -1.0f) },
            ["Abrassar"] = new[] {
                new Vector3(1502.0f, 5.0f,  20.0f), new Vector3(1497.5f, 5.0f, 18.5f),
                new Vector3(1499.5f, 5.0f,  17.0f), new Vector3(1496.5f, 5.0f, 21.0f) },
            ["AntiqueField"] = new[] {
                new Vector3( 274.0f, -4.0f, 30.0f), new Vector3( 279.0f, -4.0f, 29.0f),
                new Vector3( 277.0f, -4.0f, 38.5f), new Vector3( 283.0f, -4.0f, 35.5f),
                new Vector3( 272.5f, -4.0f, 36.5f) },
            ["Caldera"] = new[] {
                new Vector3( 906.0f, 0.3f,  20.5f), new Vector3( 900.5f, 0.3f, 21.0f),
                new Vector3( 906.5f, 0.3f,  27.0f), new Vector3( 903.0f, 0.3f, 18.5f) },
        };

        /// Where a rallied companion stands, and the way he faces: the camp's anchor for his place, or
        /// 4 m out from the Friendly Immaculate (or the player), facing the Friendly Immaculate.
        internal static (Vector3 position, Quaternion rotation) Place(string camp, int index)
        {
            GameObject fi = PosedFriendlyImmaculate();
            Vector3 where;
            // With no anchor, the spot is 4 m from the Friendly Immaculate, or from the player
            // when there is none, turned 72° per index. For index 2 the offset (0,0,-4) turned
            // 144° is about (-2.35, 0, 3.24); indices 0 to 4 go round the full circle, and index 5
            // lands on index 0's spot.
            if (Anchors.TryGetValue(camp, out Vector3[] anchors) && index < anchors.Length)
            {
                where = anchors[index];
            }
            else
            {
                where = (fi != null ? fi.transform.position : CharacterManager.Instance.GetFirstLocalCharacter().transform.position)
                      + Quaternion.Euler(0.0f, 72.0f * index, 0.0f) * new Vector3(0.0f, 0.0f, -4.0f);
                Log($"{camp}: no anchor {index}, placed near the Friendly Immaculate");
            }
            // Snapped to the nearest nav mesh point within 2 m; when there is none, the unsnapped
            // point is kept.
            if (NavMesh.SamplePosition(where, out NavMeshHit hit, 2.0f, NavMesh.AllAreas)) where = hit.position;

            // Faces the Friendly Immaculate on the horizontal plane; without one the vector is
            // Vector3.forward and he faces world +z.
            Vector3 face = (fi != null ? fi.transform.position : where + Vector3.forward) - where;
            face.y = 0.0f;
            // Within 0.1 m of the Friendly Immaculate the direction is too short to turn to, so he
            // keeps the identity rotation.
            return (where, face.sqrMagnitude > 0.01f ? Quaternion.LookRotation(face.normalized) : Quaternion.identity);
        }

        public static DialogueTreeExt Dialogue(RallyCandidate c)
        {
            // The Butcher gets the sparring dialogue; every other kind gets the camp talk.
            if (c.Kind != RallyKind.Butcher) return Camp.CampTalk.Build(c);
            return ButcherSpar.CampDialogue(c);
        }
        /// Stands in place, facing the way he was set.
        class StayPut : MonoBehaviour
        {
            /// <summary>
            /// Captured in Start from where Spawn put him, and restored in every LateUpdate.
            /// </summary>
            Vector3 spot;
            Quaternion facing;
            Character npc;
            /// <summary>
            /// Report logs only once per clone.
            /// </summary>
            bool reported;
            /// <summary>
            /// Inspect runs only once per clone, when the player first comes within 10 m.
            /// </summary>
            bool inspected;
            float nextRebind;
            /// <summary>
            /// Rebind is retried every 0.5 s until 20 s after Start; -1 until Start sets it.
            /// </summary>
            float rebindUntil = -1f;

            void Start()
            {
                spot = transform.position;
                facing = transform.rotation;
                npc = GetComponent<Character>();
                // Keep him animated and drawn while he is off screen.
                if (npc != null && npc.Animator != null)
                    npc.Animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                // Skinned meshes recompute their bounds each frame, even off screen.
                foreach (SkinnedMeshRenderer r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    r.updateWhenOffscreen = true;
                rebindUntil = Time.time + 20f;
                // First attempt at once; LateUpdate repeats it during the 20-second window.
                Rebind();
            }

            // The clone may skin its body to a bone rig it does not contain: the renderers' bones point
            // back at the source, so the animator moves one skeleton and the drawn body never moves.
            // Re-point each bone to the transform of the same name inside this body.
            void Rebind()
            {
                Animator anim = npc?.Animator;
                // Non-humanoid rigs have no hips bone and are left as they are.
                Transform hips = anim != null && anim.isHuman ? anim.GetBoneTransform(HumanBodyBones.Hips) : null;
                if (hips == null) return;
                // Starting from the hips' parent also takes in the bones beside the hips.
                Transform root = hips.parent ?? hips;
                var byName = new Dictionary<string, Transform>();
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                    if (!byName.ContainsKey(t.name)) byName[t.name] = t;
                if (root.parent != null && !byName.ContainsKey(root.name)) byName[root.name] = root;
                foreach (SkinnedMeshRenderer r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    Transform[] bones = r.bones;
                    // A renderer that already uses this body's hips is taken as bound to the
                    // animated skeleton.
                    if (bones == null || bones.Length == 0 || bones.Contains(hips)) continue;
                    Transform[] rebound = bones.Select(b => b != null && byName.TryGetValue(b.name, out Transform t) ? t : b).ToArray();
                    int repointed = rebound.Where((b, i) => b != bones[i]).Count();
                    // Rebound only when at least half its bones map to another transform; with 60
                    // bones, 25 repointed is skipped and 30 is rebound. Bones whose names are not
                    // found keep their old transform.
                    if (repointed < bones.Length / 2) continue;
                    r.bones = rebound;
                    if (r.rootBone != null && byName.TryGetValue(r.rootBone.name, out Transform rt)) r.rootBone = rt;
                    RallyCamp.Log($"{name}: mesh '{r.name}' was skinned to an unanimated skeleton: {repointed}/{bones.Length} bones bound to the animated one");
                }
            }

            /// <summary>
            /// Up to six names, from the highest ancestor reached down to the transform itself,
            /// joined by "/".
            /// </summary>
            static string PathOf(Transform t)
            {
                var parts = new List<string>();
                for (int i = 0; t != null && i < 6; i++, t = t.parent) parts.Insert(0, t.name);
                return string.Join("/", parts);
            }

            void LateUpdate()
            {
                // Rebind on its 0.5 s schedule within the 20-second window.
                if (npc != null && Time.time < rebindUntil && Time.time >= nextRebind)
                {
                    nextRebind = Time.time + 0.5f;
                    Rebind();
                }
                if (!inspected && npc != null)
                {
                    Character player = CharacterManager.Instance?.GetFirstLocalCharacter();
                    // The first time the player is within 10 m, Inspect runs once.
                    if (player != null && Vector3.Distance(player.transform.position, transform.position) < 10f)
                    {
                        inspected = true;
                        StartCoroutine(Inspect());
                    }
                }

                // The ordinary NPC's AI has to stop, or it walks him back to his post.
                if (npc != null)
                {
                    var ai = npc.CharacterControl as CharacterAI;
                    if (ai != null && ai.enabled)
                    {
                        ai.SetNPCActive(false);
                        ai.enabled = false;
                    }
                    // A living body whose animator has been switched off is made active again.
                    Animator anim = npc.Animator;
                    // An animator switched off on a living character is brought back through
                    // SetCharacterActive.
                    if (anim != null && !anim.enabled && npc.Alive) npc.SetCharacterActive(true);

                    // Nothing keeps him in his idle state: hold him still, and send him from Falling or
                    // Landing back to the locomotion state.
                    if (anim != null && anim.isActiveAndEnabled)
                    {
                        anim.SetFloat("moveForward", 0f);
                        anim.SetFloat("moveSide", 0f);
                        anim.SetBool("IsMoving", false);
                        int state = anim.GetCurrentAnimatorStateInfo(0).fullPathHash;
                        // Falling and Landing are sent straight to the locomotion state once no
                        // transition is under way.
                        if (state == FallingState || state == LandingState)
                        {
                            // Mid-transition Play() is ignored, so wait for it to end.
                            if (!anim.IsInTransition(0)) anim.Play(LocomotionState, 0);
                        }

                        // Any other state held for more than a second is reported once and sent back
                        // to the locomotion state.
                        if (state == LocomotionState || anim.IsInTransition(0)) offSince = -1f;
                        else if (offSince < 0f) offSince = Time.time;
                        else if (Time.time - offSince > 1f)
                        {
                            Report(anim, state);
                            anim.Play(LocomotionState, 0);
                            offSince = -1f;
                        }
                    }
                }

                // Drift beyond 0.2 m (0.04 is its square) snaps him back; smaller drift is left
                // alone. His rotation is reset every frame.
                if ((transform.position - spot).sqrMagnitude > 0.04f) transform.position = spot;
                transform.rotation = facing;
            }

            /// <summary>
            /// Time he left the locomotion state, or -1 while he is in it or in a transition.
            /// </summary>
            float offSince = -1f;

            void Report(Animator animator, int state)
            {
                if (reported) return;
                reported = true;
                // The current clips, or "-" when the animator is not running.
                string clips = animator != null && animator.isActiveAndEnabled
                    ? string.Join(",", animator.GetCurrentAnimatorClipInfo(0).Select(ci => ci.clip.name)) : "-";
                RallyCamp.Log($"{name}: not idle after 1 s, state {state} clips [{clips}], animator enabled {animator?.enabled} " +
                    $"active {animator?.isActiveAndEnabled} culling {animator?.cullingMode} speed {animator?.speed}, character enabled {npc.enabled} alive {npc.Alive}, renderers visible {GetComponentsInChildren<Renderer>().Count(r => r.isVisible)}; " +
                    "sent back to the idle");
            }

            /// <summary>
            /// Hashes of the full state paths, compared against fullPathHash; LocomotionState is a
            /// fixed hash used the same way.
            /// </summary>
            static readonly int FallingState = Animator.StringToHash("Base Layer.Falling");
            static readonly int LandingState = Animator.StringToHash("Base Layer.Landing");
            const int LocomotionState = 666273647;

            /// <summary>
            /// Diagnostics only: after a second it logs how the body is animated, skinned, grounded
            /// and surrounded, and changes nothing.
            /// </summary>
            System.Collections.IEnumerator Inspect()
            {
                Quaternion held = Quaternion.identity;
                // How far an arm bone turns in a second shows whether the body is being animated.
                Transform bone = (npc.Animator != null && npc.Animator.isHuman
                    ? npc.Animator.GetBoneTransform(HumanBodyBones.RightUpperArm) : null)
                    ?? GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault()?.bones?.Skip(10).FirstOrDefault();
                // Falls back to the eleventh bone of the first skinned mesh when the rig is not
                // humanoid.
                held = bone != null ? bone.localRotation : Quaternion.identity;
                float at = Time.time;
                yield return new WaitForSeconds(1.0f);
                // The angle is -1 when no bone was found.
                float turned = bone != null ? Quaternion.Angle(held, bone.localRotation) : -1f;

                // Every animator on him, and the components other mods have put on him.
                var animators = GetComponentsInChildren<Animator>(true)
                    .Select(a => $"'{a.name}' enabled {a.enabled} active {a.isActiveAndEnabled} controller '{a.runtimeAnimatorController?.name}' avatar '{a.avatar?.name}' culling {a.cullingMode} init {a.isInitialized} graph {(a.playableGraph.IsValid() ? a.playableGraph.GetPlayableCount().ToString() : "none")} state {(a.isActiveAndEnabled && a.runtimeAnimatorController != null ? a.GetCurrentAnimatorStateInfo(0).fullPathHash.ToString() : "-")}"
                        + (a == npc.Animator ? " (the character's)" : ""));
                // Only mod assemblies; the game's own components are on every NPC and say nothing.
                var others = GetComponentsInChildren<MonoBehaviour>(true)
                    .Where(m => m != null).Select(m => m.GetType())
                    .Where(t => { string a = t.Assembly.GetName().Name; return a != null && a != "Assembly-CSharp" && a != "ImmaculateCovenant" && !a.StartsWith("Unity") && !a.StartsWith("NodeCanvas"); })
                    .Select(t => t.Assembly.GetName().Name + ":" + t.Name).Distinct();
                // A turn near 0 degrees over the second means the bone is not being animated.
                RallyCamp.Log($"{name}: player near; bone '{bone?.name}' turned {turned:0.0} deg in {Time.time - at:0.0} s; " +
                    $"time scale {Time.timeScale}; renderers visible {GetComponentsInChildren<Renderer>().Count(r => r.isVisible)}; " +
                    $"animators [{string.Join(" | ", animators)}]; other mods' components [{string.Join(", ", others)}]");

                // Each skinned mesh, and whether its bones belong to this body.
                foreach (SkinnedMeshRenderer skin in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    // Per skin: how many bones lie under this body, how many are missing, and
                    // whether its bone of the watched bone's name is that same transform.
                    Transform[] bones = skin.bones ?? new Transform[0];
                    int under = bones.Count(b => b != null && b.IsChildOf(transform));
                    Transform same = bone != null ? bones.FirstOrDefault(b => b != null && b.name == bone.name) : null;
                    RallyCamp.Log($"{name}: skin '{skin.name}' mesh '{skin.sharedMesh?.name}' enabled {skin.enabled} active {skin.gameObject.activeInHierarchy} " +
                        $"visible {skin.isVisible}; bones {bones.Length}, {under} under this NPC, {bones.Count(b => b == null)} missing; root '{skin.rootBone?.name}' " +
                        $"under NPC {skin.rootBone != null && skin.rootBone.IsChildOf(transform)}; '{bone?.name}' of the skin is the animated one " +
                        $"{same == bone}; bounds centre {Vector3.Distance(skin.bounds.center, transform.position):0.0} m away");
                }

                // Layers, clips with their weights, float parameters and the bools that are true,
                // only while the animator runs.
                Animator anim = npc.Animator;
                if (anim != null && anim.isActiveAndEnabled)
                {
                    var layers = Enumerable.Range(0, anim.layerCount)
                        .Select(l => $"{anim.GetLayerName(l)} w {anim.GetLayerWeight(l):0.##} [{string.Join(",", anim.GetCurrentAnimatorClipInfo(l).Select(ci => $"{ci.clip.name}:{ci.weight:0.##}"))}]{(anim.IsInTransition(l) ? $" ->{anim.GetNextAnimatorStateInfo(l).fullPathHash}" : "")}");
                    var floats = anim.parameters.Where(p => p.type == AnimatorControllerParameterType.Float)
                        .Select(p => $"{p.name}={anim.GetFloat(p.name):0.##}");
                    var bools = anim.parameters.Where(p => p.type == AnimatorControllerParameterType.Bool && anim.GetBool(p.name))
                        .Select(p => p.name);
                    RallyCamp.Log($"{name}: layers [{string.Join(" | ", layers)}]; {string.Join(" ", floats)}; true [{string.Join(",", bools)}]; root motion {anim.applyRootMotion}");
                }

                Transform hips = anim != null && anim.isHuman ? anim.GetBoneTransform(HumanBodyBones.Hips) : null;
                // Casts from 1 m above the root down 5 m against the large environment; the log
                // gives the gap between his root and the ground hit.
                bool grounded = Physics.Raycast(transform.position + Vector3.up, Vector3.down,
                    out RaycastHit ground, 5f, Global.LargeEnvironmentMask);
                RallyCamp.Log($"{name}: at {transform.position:F2} (spot {spot:F2}), ground " +
                    (grounded ? $"{transform.position.y - ground.point.y:0.00} m below" : "none") +
                    $", hips '{hips?.name}' {(hips != null ? (hips.position - transform.position).ToString("F2") : "-")} from the root; " +
                    $"falling {npc.Falling}, character enabled {npc.enabled}, controller enabled {npc.CharacterController?.enabled}");

                // Other bodies drawn close to him.
                var bodies = UnityEngine.Object.FindObjectsOfType<SkinnedMeshRenderer>()
                    .Where(r => !r.transform.IsChildOf(transform) && r.isVisible
                        && Vector3.Distance(r.bounds.center, transform.position) < 3f)
                    .Select(r => $"'{RallyCamp.StayPut.PathOf(r.transform)}' active {r.gameObject.activeInHierarchy}");
                // FindObjectsOfType finds only active objects; this lists other visible skinned
                // meshes within 3 m, by path, that could be drawn over him.
                RallyCamp.Log($"{name}: other skinned meshes drawn within 3 m: [{string.Join(" | ", bodies)}]");
            }
        }
    }
}
