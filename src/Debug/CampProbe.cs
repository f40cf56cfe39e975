/*
 * Diagnostic probe switched on by a command-line flag. Each time gameplay resumes after loading a
 * scene that has a camp, a coroutine waits and moves the local player near the first rallied body
 * it finds, if the player is more than 30 m away. It then logs every loaded character whose name
 * key contains "Immaculate", and for each rallied entry its errand, animator, renderers,
 * components, the ground below it and twelve timed animator samples. With the switch flag, the
 * first pass reloads the same scene, which starts a second pass through the same load hook.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;

using HarmonyLib;
using SideLoader;
using UnityEngine;

using ImmaculateCovenant.Rally;

namespace ImmaculateCovenant.Debug
{
    /// <summary>
    /// Runs `--immcov-campprobe`: after loading into a camp scene, this
    /// teleports the player to the camp and logs the state of each rallied
    /// body over time.
    /// </summary>
    internal static class CampProbe
    {
        /// <summary>
        /// Both counters are static, so they carry across passes; shots gives each screenshot its
        /// own file number and passes numbers each Run.
        /// </summary>
        static int shots;
        static int passes;

        /// <summary>With `--immcov-campprobe-switch` the first pass ends by
        /// reloading the area, so a second pass runs in the new scene.</summary>
        public static void Init()
        {
            // The load handler is subscribed only when this flag is on the command line, so
            // without it nothing in this class runs.
            if (!Environment.GetCommandLineArgs().Contains("--immcov-campprobe")) return;
            SL.OnGameplayResumedAfterLoading += () =>
            {
                // This fires on every load, including the area reload that the first pass
                // requests, which is how the second pass begins.
                if (Camps.CampOfScene(SceneManagerHelper.ActiveSceneName) != null)
                    Plugin.Instance.StartCoroutine(Run());
            };
        }

        static void Log(string s) => Plugin.Log.LogMessage("immcov-campprobe: " + s);

        static IEnumerator Run()
        {
            // The pass number is taken before the first yield, so a later Run cannot change the
            // number this pass logs.
            int pass = ++passes;
            yield return new WaitForSeconds(3f);
            var localPlayer = CharacterManager.Instance.GetFirstLocalCharacter();
            // Picks the first rallied registry entry whose body RallyCamp.Find locates; the result
            // is null if none is rallied or no body is found.
            var camp = RallyRegistry.All.Where(c => c.Rallied).Select(RallyCamp.Find)
                                     .FirstOrDefault(n => n != null);
            if (localPlayer != null && camp != null
                && Vector3.Distance(localPlayer.transform.position, camp.transform.position) > 30f)
            {
                Log($"pass {pass}: far from the camp ({Vector3.Distance(localPlayer.transform.position, camp.transform.position):0} m), animator {Describe(camp.Animator)}");
                // Lands the player at an offset of 4 m and 6 m on the ground plane and 0.2 m up
                // from the body, then waits another three seconds.
                localPlayer.Teleport(camp.transform.position + new Vector3(4f, 0.2f, 6f), localPlayer.transform.rotation);
                yield return new WaitForSeconds(3f);
            }
            Log($"scene {SceneManagerHelper.ActiveSceneName}, camp {Camps.CampOfScene(SceneManagerHelper.ActiveSceneName)}, " +
                $"player at {CharacterManager.Instance.GetFirstLocalCharacter()?.transform.position}");

            // FindObjectsOfTypeAll also returns inactive objects and assets, and the scene.IsValid
            // filter drops those that are not in a loaded scene, such as prefabs.
            foreach (var n in Resources.FindObjectsOfTypeAll<Character>()
                                       .Where(c => c != null && c.gameObject.scene.IsValid()
                                                && c.m_nameLocKey != null && c.m_nameLocKey.Contains("Immaculate")))
                Log($"body '{n.name}' key {n.m_nameLocKey} active {n.gameObject.activeInHierarchy} at {n.transform.position} " +
                    $"animator {Describe(n.Animator)}");

            foreach (var c in RallyRegistry.All.Where(c => c.Rallied))
            {
                var npc = RallyCamp.Find(c);
                Log($"{c.Id}: home {c.HomeCamp}, errand {Camp.CampQuests.Active(c).Kind}, npc {(npc != null ? npc.name : "none")}");
                // An entry without a located body skips the rest of the per-body logging,
                // including its 24 seconds of sampling.
                if (npc == null) continue;

                Log($"  {c.Id} animator {Describe(npc.Animator)}, rigidbody kinematic {npc.GetComponent<Rigidbody>()?.isKinematic}");

                Log($"  {c.Id} " + Detail(npc));
                // What lies beneath the body.
                var hits = Physics.RaycastAll(npc.transform.position + Vector3.up, Vector3.down, 5f, ~0, QueryTriggerInteraction.Ignore)
                                  .Where(h => !h.collider.transform.IsChildOf(npc.transform)).OrderBy(h => h.distance).ToList();
                // Rays start 1 m above the body's origin, so subtracting 1 gives the height of the
                // hit below the origin; a hit at distance 1.30 logs 0.30 m, and a negative value
                // means the hit is above it.
                Log($"  {c.Id} ground below: " + string.Join(", ", hits.Take(3).Select(h =>
                    $"'{h.collider.name}' layer {LayerMask.LayerToName(h.collider.gameObject.layer)} at {h.distance - 1f:0.00} m")));

                // Animation state over time.
                foreach (var name in new[] { "m_grounded", "Grounded", "m_isGrounded" })
                {
                    // AccessTools.Field returns null for a name that Character lacks, so only
                    // field names that exist get logged.
                    var gf = AccessTools.Field(typeof(Character), name);
                    if (gf != null) Log($"  {c.Id} {name} = {gf.GetValue(npc)}");
                }
                if (npc.Animator != null && npc.Animator.isActiveAndEnabled)
                    foreach (var name in new[] { "Locomotion", "Locomotion.Locomotion", "Grounded", "Movement", "Idle", "Move", "Locomotions", "MoveBlend", "Walk", "Run", "Locomotion.Idle", "Locomotion.Move", "Locomotion.Blend", "FallingIdle", "Falling", "Fall", "Land", "Landing", "Falling.FallingIdle", "Locomotion.Walk", "Locomotion.Movement" })
                    {
                        // The state hash is built from the full path under "Base Layer", and
                        // HasState checks only layer 0, so only matching base-layer states are
                        // logged.
                        int h = Animator.StringToHash("Base Layer." + name);
                        if (npc.Animator.HasState(0, h)) Log($"  state 'Base Layer.{name}' = {h}");
                    }
                // Twelve samples two seconds apart take about 24 seconds per body, and bodies are
                // sampled one after another.
                for (int i = 0; i < 12; i++)
                {
                    var a = npc.Animator;
                    Log($"  {c.Id} t{i} at {npc.transform.position.ToString("F2")} state " +
                        ((a != null && a.isActiveAndEnabled)
                            ? a.GetCurrentAnimatorStateInfo(0).fullPathHash + (a.IsInTransition(0) ? " (transition)" : "") + " "
                              + string.Join(",", a.GetCurrentAnimatorClipInfo(0).Select(ci => ci.clip.name))
                            : "-"));
                    yield return new WaitForSeconds(2f);
                }
            }

            if (!Application.isBatchMode)
            {
                // The pre-increment numbers the files from 1, so the first pass writes
                // immcov_campprobe_1.png in the temp folder.
                var shot = Path.Combine(Path.GetTempPath(), $"immcov_campprobe_{++shots}.png");
                ScreenCapture.CaptureScreenshot(shot);
                yield return new WaitForSeconds(1f);
                Log("screenshot " + shot);
            }
            Log($"pass {pass} done");

            // The same query as at the start is run again, this time to find where to switch to.
            var near = RallyRegistry.All.Where(c => c.Rallied).Select(RallyCamp.Find).FirstOrDefault(n => n != null);
            // Only pass 1 can request the reload, so the second pass ends with "done" instead of
            // reloading again.
            if (pass == 1 && near != null && Environment.GetCommandLineArgs().Contains("--immcov-campprobe-switch")
                && SpawnPointManager.Instance != null)
            {
                // Switch into the scene's own spawn point nearest the camp.
                var spawns = SpawnPointManager.Instance.SpawnPoints;
                // Null spawn points sort last through float.MaxValue, so the nearest non-null
                // spawn point is picked.
                int spawn = Enumerable.Range(0, spawns.Length).OrderBy(i =>
                    spawns[i] == null ? float.MaxValue : Vector3.Distance(spawns[i].position, near.transform.position)).First();
                Log($"switch to {SceneManagerHelper.ActiveSceneName} spawn {spawn} at {spawns[spawn].position} ({Vector3.Distance(spawns[spawn].position, near.transform.position):0} m from the camp)");
                // Passing the current scene name reloads this same area at the chosen spawn index.
                NetworkLevelLoader.Instance.RequestSwitchArea(SceneManagerHelper.ActiveSceneName, spawn, 1.5f, false);
            }
            else Log("done");
        }

        /// <summary>
        /// Builds one line that lists each layer's name, weight and weighted clips, then the float,
        /// bool and int parameters (other types add nothing), then renderer counts including
        /// inactive children, then the root's MonoBehaviours with "(off)" on disabled ones.
        /// </summary>
        internal static string Detail(Character npc)
        {
            var anim = npc.Animator;
            var sb = new StringBuilder();
            if (anim != null && anim.isActiveAndEnabled)
            {
                for (int l = 0; l < anim.layerCount; l++)
                    sb.Append($"layer {l} '{anim.GetLayerName(l)}' w {anim.GetLayerWeight(l):0.##} clips [{string.Join(",", anim.GetCurrentAnimatorClipInfo(l).Select(ci => ci.clip.name + ":" + ci.weight.ToString("0.##")))}]; ");
                foreach (var p in anim.parameters)
                    sb.Append(p.type == AnimatorControllerParameterType.Float ? $"{p.name}={anim.GetFloat(p.name):0.##} "
                        : p.type == AnimatorControllerParameterType.Bool ? $"{p.name}={anim.GetBool(p.name)} "
                        : p.type == AnimatorControllerParameterType.Int ? $"{p.name}={anim.GetInteger(p.name)} " : "");
            }
            var rs = npc.GetComponentsInChildren<Renderer>(true);
            sb.Append($"| renderers {rs.Length}, enabled {rs.Count(x => x.enabled && x.gameObject.activeInHierarchy)}, visible {rs.Count(x => x.isVisible)}");
            sb.Append(" | components " + string.Join(",", npc.GetComponents<MonoBehaviour>().Where(m => m != null).Select(m => m.GetType().Name + (m.enabled ? "" : "(off)"))));
            return sb.ToString();
        }

        /// <summary>
        /// The state is the layer-0 full-path hash when the animator is active and has a
        /// controller, "?" otherwise, or the exception type name if reading it throws.
        /// </summary>
        internal static string Describe(Animator a)
        {
            if (a == null) return "none";
            string state = "?";
            try { if (a.isActiveAndEnabled && a.runtimeAnimatorController != null)
                      state = a.GetCurrentAnimatorStateInfo(0).fullPathHash.ToString(); }
            catch (Exception e) { state = e.GetType().Name; }
            return $"enabled {a.enabled} active {a.isActiveAndEnabled} controller '{a.runtimeAnimatorController?.name}' avatar '{a.avatar?.name}' " +
                   $"culling {a.cullingMode} rootMotion {a.applyRootMotion} speed {a.speed} initialized {a.isInitialized} state {state}";
        }
    }
}
