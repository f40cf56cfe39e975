/*
 * Runs a quest stretch in the Chersonese: Register hooks door refusal and death sparing, prepares
 * a gatekeeper template and asks for a Director to be created on each world load in a Chersonese
 * scene. The Director ticks once a second to hide camp models, keep a beaten Zephyrien seated,
 * start his challenge and signal pending places. PatchZephyrienTree adds delegate guards to
 * behaviour tree selectors so his encounter and fight branches follow ZephyrienWanted and
 * ZephyrienAttacks. The static fields zephyrien, zephyrienBeaten and zephyrienAttacks are shared
 * by the Director, those guards and the fight and fall methods, and each Director Start resets
 * them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ImmaculateCovenant.Companion;
using NodeCanvas.BehaviourTrees;
using NodeCanvas.Framework;
using NodeCanvas.Framework.Internal;
using NodeCanvas.Tasks.Actions;
using UnityEngine;
using UnityEngine.AI;
using HarmonyLib;
using ImmaculateCovenant.Dialogue;
using SideLoader;

namespace ImmaculateCovenant.Quests
{
    internal static class TwoHeartsWorld
    {
        public const string CampModel = "mdl_env_ImmaculatePoseA_c";
        public const string ZephyrienUID = "XVuyIaCAVkatv89kId9Uqw";
        public const string ZephyHMPathHelp = "eoBB-7QFmk2B8WYP33ZlPA";
        public const string PassiveZephyrien = "UNPC_ZephyrienA";

        /// <summary>
        /// Recorded by ZephyrienFalls; while it is absent, ZephyrienWanted is true for the whole
        /// journey.
        /// </summary>
        private const string ZephyrienEvent = "altalix.immcov.q1.zephyrien";
        private const GlobalAudioManager.Sounds SignalSound = (GlobalAudioManager.Sounds)40006;
        private const Character.SpellCastType SitDown = (Character.SpellCastType)41;

        /// <summary>
        /// Set only by ZephyrienFights; the health check, KeepSeated and ZephyrienSpared all act on
        /// this one character.
        /// </summary>
        private static Character zephyrien;
        private static bool zephyrienBeaten;
        private static bool zephyrienAttacks;

        public static void Register()
        {
            World.Doors.Refuse(10, "Q1: the Chersonese only, Burac at Cierzo", ExitClosed);
            World.Deaths.Spare(20, "Q1: Zephyrien sits down wounded", ZephyrienSpared);
            BuracTemplate.ApplyTemplate();
            Plugin.OnWorldLoaded("Q1 world", OnLoaded);
        }

        private static void Log(string s) => Plugin.Log.LogMessage("[Q1] " + s);

        /// <summary>
        /// Bonuses are granted on every world load, but only Chersonese scenes get a Director.
        /// Scene is assigned right after AddComponent, which is before Unity runs the Director's
        /// Start, so Start already sees it.
        /// </summary>
        private static void OnLoaded()
        {
            TwoHeartsBonuses.GrantPending();
            string scene = SceneManagerHelper.ActiveSceneName;
            if (!FiCompanion.IsChersonese(scene)) return;
            new GameObject("ImmCov_TwoHeartsDirector").AddComponent<Director>().Scene = scene;
        }

        /// <summary>
        /// Season names are matched by substring after lowercasing, and the lerp checks run in
        /// winter-then-autumn order. For example, a season named "Late_Autumn" with WinterLerp 0.7
        /// gives "winter". A missing environment yields an empty name and falls through to
        /// "summer".
        /// </summary>
        public static string Season()
        {
            var env = EnvironmentConditions.Instance;
            string season = env?.CurrentSeason != null ? env.CurrentSeason.name.ToLowerInvariant() : "";
            if (season.Contains("winter") || (env != null && env.WinterLerp > 0.5f)) return "winter";
            if (season.Contains("autumn") || season.Contains("fall") || (env != null && env.AutumnLerp > 0.5f)) return "autumn";
            if (season.Contains("spring")) return "spring";
            return "summer";
        }

        public static void SailAway()
        {
            Plugin.Instance.StartCoroutine(Sail());
        }

        /// <summary>
        /// Fi is sent towards the boats and polled every half second until she is within 3 units,
        /// is gone, or 15 seconds (30 polls) pass. The override is then cleared and the marker
        /// destroyed either way. The screen fades out, the quest's Sail runs 1.5 seconds later, and
        /// the screen fades back in.
        /// </summary>
        private static IEnumerator Sail()
        {
            Character fi = FiCompanion.Current;
            Character player = CharacterManager.Instance.GetFirstLocalCharacter();
            if (fi != null)
            {
                var target = new GameObject("ImmCov_Boats").transform;
                target.position = Boats;
                var keeper = CompanionKeeper.Of(fi);
                if (keeper != null) keeper.FollowOverride = target;
                for (float t = 0f; t < 15f && fi != null && Vector3.Distance(fi.transform.position, Boats) > 3f; t += 0.5f)
                    yield return new WaitForSeconds(0.5f);
                if (keeper != null) keeper.FollowOverride = null;
                UnityEngine.Object.Destroy(target.gameObject);
            }
            player?.CharacterUI?.StartFade(true, null);
            yield return new WaitForSeconds(1.5f);
            TwoHeartsQuest.Sail();
            player?.CharacterUI?.StartFade(false, null);
            player?.CharacterUI?.ShowInfoNotification("The Immaculate took one of the Fourth Watcher's boats.");
            Log("he sailed away");
        }

        private static readonly Vector3 CierzoExit = new Vector3(135.3f, 34.3f, 1461.3f);
        private static readonly Vector3 BuracPost = new Vector3(140.5f, 34.3f, 1458.5f);
        private static readonly Vector3 Boats = new Vector3(-437.8f, -8f, -82.5f);

        /// <summary>
        /// A temporary character with no faction and nothing it may target; Register applies it and
        /// Director.Start spawns it at BuracPost.
        /// </summary>
        private static readonly SL_Character BuracTemplate = new SL_Character
        {
            UID = "altalix.immcov.burac",
            Name = "Burac Carillon",
            SaveType = CharSaveType.Temporary,
            Faction = Character.Factions.NONE,
            TargetableFactions = new Character.Factions[0],
            CharacterVisualsData = new SL_Character.VisualData
            {
                Gender = Character.Gender.Male,
                HairStyleIndex = 8,
            },
            Helmet_ID = 3100001,
            Chest_ID = 3100000,
            Boots_ID = 3100002,
            Health = 2000f,
            StartSheathed = true,
        };

        /// <summary>
        /// While travelling, adding the help event is skipped and reported as not added. Every
        /// other event, and this one outside the journey, reaches the original method.
        /// </summary>
        [HarmonyPatch(typeof(QuestEventManager), "AddEvent", new Type[] { typeof(string), typeof(int), typeof(bool) })]
        private static class NoVanillaZephyrienHelp
        {
            private static bool Prefix(string _eventUID, ref bool __result)
            {
                if (_eventUID != ZephyHMPathHelp || !TwoHeartsQuest.Travelling) return true;
                __result = false;
                return false;
            }
        }

        /// <summary>
        /// One Director exists per loaded Chersonese scene, and its lifetime bounds Burac's.
        /// </summary>
        private class Director : MonoBehaviour
        {
            public string Scene;
            private float next;
            /// <summary>
            /// Last place announced, so the same pending place is not signalled again each tick.
            /// </summary>
            private TwoHeartsPlaces.Place signalled;
            private bool challenged;
            private Character burac;
            private GameObject[] campModels;
            private GameObject passiveZephyrien;
            private bool lookedUp;

            private void Start()
            {
                // A new scene starts with no fighter and no beaten flag. The beaten outcome
                // survives only through the recorded covenant event.
                zephyrien = null;
                zephyrienBeaten = false;
                zephyrienAttacks = false;

                if (TwoHeartsQuest.Travelling && Scene == "ChersoneseNewTerrain")
                {
                    // Burac appears only at the Cierzo gate of the open terrain, and only while
                    // travelling.
                    burac = BuracTemplate.Spawn(FiCompanion.FootLevel(null, BuracPost), new Vector3(0f, 240f, 0f));
                    Log("Burac at the Cierzo gate: " + (burac != null));
                }
            }

            private void OnDestroy()
            {
                // zephyrienBeaten is not reset here; the next Director's Start clears it.
                if (burac != null) Destroy(burac.gameObject);
                zephyrien = null;
                zephyrienAttacks = false;
            }

            private void Update()
            {
                // Tick runs at most once a second. After an exception the next attempt waits 10
                // seconds, so a repeating failure logs every 10 seconds rather than every second.
                if (Time.time < next) return;
                next = Time.time + 1f;
                try { Tick(); }
                catch (Exception e) { Plugin.Log.LogError("[Q1] director failed: " + e); next = Time.time + 10f; }
            }

            private void Tick()
            {
                // The scan runs once per Director. FindObjectsOfTypeAll also returns inactive
                // objects and assets, and the scene validity filter keeps only scene instances.
                // The passive Zephyrien is looked up only in the holy mission dungeon.
                if (!lookedUp && TwoHeartsQuest.Travelling && (Camps.CampOfScene(Scene) != null || Scene == "Chersonese_Dungeon4_HolyMission"))
                {
                    lookedUp = true;
                    var all = Resources.FindObjectsOfTypeAll<Transform>();
                    campModels = all.Where(x => x.name == CampModel && x.gameObject.scene.IsValid()).Select(x => x.gameObject).ToArray();
                    passiveZephyrien = Scene == "Chersonese_Dungeon4_HolyMission"
                        ? all.FirstOrDefault(x => x.name == PassiveZephyrien && x.gameObject.scene.IsValid() && x.gameObject.scene.name == Scene)?.gameObject
                        : null;
                }

                // Checked on every tick, so any camp model switched back on is hidden again within
                // a second.
                if (TwoHeartsQuest.Travelling && campModels != null)
                    foreach (var go in campModels)
                        if (go != null && go.activeSelf) go.SetActive(false);

                // Runs before the player and Fi checks, so a beaten Zephyrien stays seated even
                // when Fi is absent or dead.
                KeepSeated();

                var player = CharacterManager.Instance.GetFirstLocalCharacter();
                var fi = FiCompanion.Current;
                if (player == null || fi == null || fi.IsDead) return;

                // The challenge fires at most once per Director, when the player comes within 12
                // units of the active passive Zephyrien.
                if (Scene == "Chersonese_Dungeon4_HolyMission" && !challenged && ZephyrienWanted && !zephyrienBeaten && passiveZephyrien != null &&
                    passiveZephyrien.activeInHierarchy && Vector3.Distance(player.transform.position, passiveZephyrien.transform.position) < 12f)
                {
                    challenged = true;
                    CompanionTalk.Play(TwoHeartsDialogue.ZephyrienChallenge());
                }

                // The fall happens at a fifth of max health: with 500 max health it triggers once
                // current health is 100 or less. A killing blow is handled instead by
                // ZephyrienSpared.
                if (zephyrien != null && !zephyrienBeaten && zephyrien.Stats.CurrentHealth <= zephyrien.Stats.ActiveMaxHealth * 0.2f)
                    ZephyrienFalls();

                var place = TwoHeartsPlaces.Pending();
                // A place is announced only when Fi is not fighting and the player is out of
                // combat; otherwise it waits for a later tick.
                if (place != null && place != signalled && !(CompanionKeeper.Of(fi)?.Fighting ?? false) && !player.InCombat)
                {
                    Global.AudioManager.PlaySoundAtPosition(SignalSound, fi.transform, 0f, 1f, 1f, 1f, 1f);
                    player.CharacterUI?.ShowInfoNotification("The Immaculate has something to say.");
                    Log("signal at " + place.Id);
                    signalled = place;
                }
                // Cleared when no place is pending, so a place that clears and returns later
                // signals again.
                if (place == null) signalled = null;
            }
        }

        /// <summary>
        /// True while travelling if the event is not yet recorded, or if he was beaten in this same
        /// scene. After a reload, the event is recorded and the reset flag is false, so the
        /// encounter stays off.
        /// </summary>
        public static bool ZephyrienWanted => TwoHeartsQuest.Travelling && (!CovenantEvents.Has(ZephyrienEvent) || zephyrienBeaten);

        /// <summary>
        /// Also needs ZephyrienFights to have run since the last Director Start.
        /// </summary>
        private static bool ZephyrienAttacks => ZephyrienWanted && zephyrienAttacks;

        /// <summary>
        /// For each BinarySelector whose first child activates the fight object or the encounter
        /// object, the existing condition is wrapped in an any-true list together with a delegate
        /// check. That branch can then open through either condition. A selector whose list already
        /// holds a DelegateCondition is skipped, so patching the same graph twice adds nothing.
        /// Returns how many selectors were changed.
        /// </summary>
        internal static int PatchZephyrienTree(Graph graph)
        {
            if (!(graph is BehaviourTree)) return 0;
            int patched = 0;
            foreach (var select in graph.allNodes.OfType<BinarySelector>())
            {
                if (select.outConnections.Count < 2) continue;
                if (!(select.outConnections[0].targetNode is ITaskAssignable assignable) || !(assignable.task is ActionTask actions)) continue;

                // fights is captured separately for each selector, so each guard checks its own
                // flag.
                bool fights = Activates(actions, "FightZephy");
                if (!fights && !Activates(actions, "Zephyrien_D")) continue;

                // The selector's condition property is reached through Traverse rather than
                // directly.
                var existing = Traverse.Create(select).Property<ConditionTask>("condition").Value;
                bool belongsToUs = existing is ConditionList l && l.conditions.OfType<DelegateCondition>().Any();
                if (belongsToUs) continue;

                var guard = new ConditionList { checkMode = ConditionList.ConditionsCheckMode.AnyTrueSuffice };
                if (existing != null) guard.AddCondition(existing);
                guard.AddCondition(new DelegateCondition
                {
                    Label = fights ? "Q1 Zephyrien attacks" : "Q1 Zephyrien encounter",
                    Check = () => fights ? ZephyrienAttacks : ZephyrienWanted,
                });
                Traverse.Create(select).Property("condition").SetValue(guard);
                patched++;
            }
            return patched;
        }

        private static bool Activates(ActionTask action, string objectName)
        {
            // Only an ActionList's direct members, or the single action itself, are searched, and
            // only SetObjectActive actions in Activate mode with a matching agent name count.
            var members = action is ActionList l ? l.actions : new List<ActionTask> { action };
            return members.OfType<SetObjectActive>().Any(s => s.setTo == SetObjectActive.SetActiveMode.Activate && AgentName(s) == objectName);
        }

        private static string AgentName(Task task)
        {
            // Reads the task's overrideAgent field. It returns the bound object's name, falls back
            // to the parameter's own name, and returns null when there is no override.
            var agent = Traverse.Create(task).Field<TaskAgentParameter>("overrideAgent").Value;
            if (agent == null) return null;
            var value = agent.value;
            return value != null ? value.name : agent.name;
        }

        /// <summary>
        /// The attack flag is set before the fighter lookup, so the fight guard turns true even
        /// when the fighting body is missing. The fighter takes the passive model's position and
        /// rotation, and the passive model is hidden. He becomes a Bandit that targets only
        /// players, locks on the player, and his AI switches to its first AISCombat state.
        /// </summary>
        public static void ZephyrienFights()
        {
            zephyrienAttacks = true;
            var passive = FindInScene(PassiveZephyrien);
            var fighter = CharacterManager.Instance.GetCharacter(ZephyrienUID);
            if (fighter == null)
            {
                Log("Zephyrien attacks, but his fighting body is missing");
                return;
            }
            if (passive != null)
            {
                fighter.Teleport(passive.transform.position, passive.transform.rotation);
                passive.SetActive(false);
            }
            fighter.gameObject.SetActive(true);
            zephyrien = fighter;
            zephyrien.ChangeFaction(Character.Factions.Bandits, true);
            zephyrien.TargetingSystem.TargetableFactions = new[] { Character.Factions.Player };

            var player = CharacterManager.Instance.GetFirstLocalCharacter();
            if (player != null && zephyrien.CharacterControl is CharacterAI ai)
            {
                zephyrien.TargetingSystem.SetLockingPoint(player.LockingPoint);
                var states = ai.AiStates;
                for (int i = 0; states != null && i < states.Length; i++)
                {
                    if (states[i] is AISCombat)
                    {
                        ai.SwitchAiState(i);
                        break;
                    }
                }
            }
            Log("Zephyrien attacks at " + zephyrien.transform.position);
        }

        /// <summary>
        /// Searches only the active scene, inactive objects included.
        /// </summary>
        private static GameObject FindInScene(string name)
        {
            string scene = SceneManagerHelper.ActiveSceneName;
            return Resources.FindObjectsOfTypeAll<Transform>()
                .FirstOrDefault(t => t.name == name && t.gameObject.scene.IsValid() && t.gameObject.scene.name == scene)?.gameObject;
        }

        /// <summary>
        /// Runs at most once per fighter. Health is set to a fifth of max but at least 1: a max of
        /// 3 gives 0.6, which is raised to 1. He is then made invincible, neutral and untargetable,
        /// his actions are cancelled and he sits down. Fi's and the player's locks on him are
        /// released, and the event is recorded before the dialogue plays.
        /// </summary>
        private static void ZephyrienFalls()
        {
            if (zephyrien == null || zephyrienBeaten) return;
            zephyrienBeaten = true;
            var stats = zephyrien.Stats;
            stats.SetHealth(Mathf.Max(1f, stats.ActiveMaxHealth * 0.2f));
            zephyrien.Invincible = true;
            zephyrien.ChangeFaction(Character.Factions.NONE, true);
            zephyrien.TargetingSystem.TargetableFactions = new Character.Factions[0];
            zephyrien.TargetingSystem.ReleaseTarget();
            zephyrien.ForceCancel(true, true);
            KeepSeated();

            foreach (var c in new[] { FiCompanion.Current, CharacterManager.Instance.GetFirstLocalCharacter() })
                if (c != null && c.TargetingSystem != null && c.TargetingSystem.LockedCharacter == zephyrien)
                    c.TargetingSystem.ReleaseTarget();

            CovenantEvents.Add(ZephyrienEvent, 1);
            CompanionTalk.Play(TwoHeartsDialogue.ZephyrienBeaten());
            Log("Zephyrien beaten");
        }

        /// <summary>
        /// A running cast counts as seated. Without an animator, the default state info matches
        /// neither sit state.
        /// </summary>
        private static bool IsSeated(Character c)
        {
            if (c.IsCasting) return true;
            var state = c.Animator != null ? c.Animator.GetCurrentAnimatorStateInfo(0) : default(AnimatorStateInfo);
            return state.IsName("Base Layer.SpellCasts.Sit.SitDown") || state.IsName("Base Layer.SpellCasts.Sit.SitIdle");
        }

        /// <summary>
        /// Safe to call on every tick: the AI is disabled only while still enabled, the nav agent
        /// is halted only when it is on a navmesh, and locomotion parameters are zeroed. The sit
        /// cast starts only when he is not already casting or in a sit state, so a running sit
        /// animation is not restarted.
        /// </summary>
        private static void KeepSeated()
        {
            if (zephyrien == null || !zephyrienBeaten) return;

            if (zephyrien.CharacterControl is CharacterAI ai && ai.enabled)
            {
                ai.SetNPCActive(false);
                ai.StopMovement();
                ai.enabled = false;
            }

            var agent = zephyrien.GetComponent<NavMeshAgent>();
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                agent.isStopped = true;
                agent.velocity = Vector3.zero;
            }

            var animator = zephyrien.Animator;
            if (animator != null)
            {
                animator.SetFloat("moveForward", 0f);
                animator.SetFloat("moveSide", 0f);
            }

            if (IsSeated(zephyrien)) return;
            if (zephyrien.CastSpell(SitDown, zephyrien.gameObject, Character.SpellCastModifier.Immobilized, 1, -1f))
                Log("Zephyrien sits down, wounded");
        }

        /// <summary>
        /// Returns true only for the current fighter, turning his death into the wounded fall; any
        /// other character returns false.
        /// </summary>
        private static bool ZephyrienSpared(Character c)
        {
            if (zephyrien == null || c != zephyrien) return false;
            ZephyrienFalls();
            return true;
        }

        /// <summary>
        /// Returning true refuses the door. This applies only on the open terrain while travelling,
        /// and doors leading to other Chersonese scenes stay open. The Cierzo gate plays Burac's
        /// line and other exits play "not yet". A notification is used instead when Fi is absent or
        /// the dialogue does not play.
        /// </summary>
        private static bool ExitClosed(InteractionSwitchArea door)
        {
            if (!TwoHeartsQuest.Travelling || SceneManagerHelper.ActiveSceneName != "ChersoneseNewTerrain") return false;

            var area = AreaManager.Instance.GetArea(door.Area);
            if (area != null && FiCompanion.IsChersonese(area.SceneName)) return false;

            bool cierzo = door.Area == AreaManager.AreaEnum.CierzoVillage;
            if (FiCompanion.Current == null || !CompanionTalk.Play(cierzo ? TwoHeartsDialogue.BuracAtTheGate() : TwoHeartsDialogue.NotYet()))
                CharacterManager.Instance.GetFirstLocalCharacter()?.CharacterUI?.ShowInfoNotification(
                    cierzo ? "Burac Carillon will not let an Immaculate into Cierzo." : "Not yet. We have not finished with this land.");
            return true;
        }
    }
}
