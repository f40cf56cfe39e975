using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using ImmaculateCovenant.Rally;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ImmaculateCovenant.Debug
{
    /// <summary>
    /// The cost of the mod running instead of loading: each scenario is travelled to
    /// with the game's own loading screen while the mod stays enabled, then the frame
    /// time, garbage and load time are logged. Activated only by "--immcov-perfscenario".
    /// </summary>
    internal static class PerfScenario
    {
        /// <summary>
        /// The waypoint number goes to LoadLevel as the spawn point in that scene.
        /// </summary>
        private static readonly (string name, string scene, int waypoint, Action state)[] Steps =
        {
            ("S1 Chersonese, not a member", "ChersoneseNewTerrain", 0, NotMember),
            ("S2 Chersonese, Q1 under way", "ChersoneseNewTerrain", 0, Q1),
            ("S3 Plateau camp, 3 rallied", "AntiqueFieldDungeonsSmall", 8, PlateauCamp),
        };

        private static int step = -1;
        private static readonly Dictionary<MethodBase, long> spent = new Dictionary<MethodBase, long>();

        public static void Init()
        {
            if (!Environment.GetCommandLineArgs().Contains("--immcov-perfscenario")) return;
            SideLoader.SL.OnGameplayResumedAfterLoading += OnLoaded;
            Instrument();
        }

        /// <summary>
        /// The mod's Update, LateUpdate, OnLoaded and coroutine steps are timed, so the
        /// report tells the cost of the mod rather than the cost of loading.
        /// </summary>
        private static void Instrument()
        {
            var harmony = new HarmonyLib.Harmony("Altalix.ImmaculateCovenant.perfscenario");
            var begin = new HarmonyLib.HarmonyMethod(typeof(PerfScenario).GetMethod("Begin", BindingFlags.Static | BindingFlags.NonPublic));
            var end = new HarmonyLib.HarmonyMethod(typeof(PerfScenario).GetMethod("End", BindingFlags.Static | BindingFlags.NonPublic));
            int n = 0;
            foreach (var type in typeof(Plugin).Assembly.GetTypes())
            {
                // The Debug namespace is skipped so the timing hooks never time themselves. Types
                // with open generic parameters cannot be patched.
                if (type.Namespace == null || type.Namespace.EndsWith(".Debug") || type.ContainsGenericParameters) continue;
                foreach (var m in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // MoveNext catches coroutine steps, which the compiler places in iterator
                    // classes.
                    if (m.Name != "Update" && m.Name != "LateUpdate" && m.Name != "OnLoaded" && m.Name != "MoveNext") continue;
                    // Methods without a body cannot be patched.
                    if (m.IsAbstract || m.ContainsGenericParameters || m.GetMethodBody() == null) continue;
                    // A failed patch is logged and skipped, so the remaining methods are still
                    // timed.
                    try { harmony.Patch(m, prefix: begin, postfix: end); n++; }
                    catch (Exception e) { Log("cannot time " + type.Name + "." + m.Name + ": " + e.Message); }
                }
            }
            Log(string.Format("{0} methods of the mod timed", n));
        }

        /// <summary>
        /// Harmony passes __state from this prefix to the postfix of the same call.
        /// </summary>
        private static void Begin(out long __state) { __state = Stopwatch.GetTimestamp(); }
        private static void End(long __state, MethodBase __originalMethod)
        {
            long dt = Stopwatch.GetTimestamp() - __state;
            // Ticks add up per method across all calls until spent is cleared.
            spent[__originalMethod] = (spent.TryGetValue(__originalMethod, out var t) ? t : 0) + dt;
        }

        private static string Spent()
        {
            // Only the four most expensive methods are listed, with milliseconds each.
            var top = spent.OrderByDescending(kv => kv.Value).Take(4)
                .Select(kv => string.Format("{0}.{1} {2:0.0}", kv.Key.DeclaringType?.FullName?.Replace("ImmaculateCovenant.", ""), kv.Key.Name, hh(kv.Value)));
            return string.Format("mod time {0:0.0} ms [{1}]", hh(spent.Values.Sum()), string.Join("; ", top));
        }
        /// <summary>
        /// Converts Stopwatch ticks to milliseconds. At a Frequency of 10,000,000, 25,000 ticks is
        /// 2.5 ms.
        /// </summary>
        internal static double hh(long ticks) { return ticks * 1000.0 / Stopwatch.Frequency; }

        private static void Log(string s) { Plugin.Log.LogMessage("immcov-perfscenario: " + s); }

        private static Character Player => CharacterManager.Instance.GetFirstLocalCharacter();

        private static void OnLoaded()
        {
            // A load that ends while a scenario is in range is that scenario's arrival. Measure
            // calls Next when it finishes.
            if (step >= 0 && step < Steps.Length)
            {
                Plugin.Instance.StartCoroutine(Measure(Steps[step].name));
                return;
            }
            // Past the last step, step equals Steps.Length, so later loads do nothing.
            if (step < 0) Next(); // first load: travel to the first scenario
        }

        private static void Next()
        {
            step++;
            if (step >= Steps.Length) { Log("done"); return; }
            // The story state is set before travelling, so the scene loads under it. Clearing
            // spent here makes the load window include the mod's time during loading.
            Steps[step].state();
            spent.Clear();
            NetworkLevelLoader.Instance.LoadLevel(Steps[step].scene, Steps[step].waypoint, 1.5f, false);
        }

        // ---------------------------------------------------------------- the scenarios

        private static void Set(string uid, bool on)
        {
            // An event already present keeps its value. Turning on only adds missing events, with
            // value 1.
            if (on && !CovenantEvents.Has(uid)) { CovenantEvents.Add(uid, 1); return; }
            if (!on) CovenantEvents.Remove(uid);
        }
        private static void NotMember()
        {
            foreach (var uid in new[] { "altalix.immcov.faction", "altalix.immcov.q1.companion", "altalix.immcov.q1.stage", "HbTd6ustoU-VhQeidJcAEw" })
                Set(uid, false);
            foreach (var c in RallyRegistry.All) Set(c.RalliedEvent, false);
        }
        private static void Q1()
        {
            foreach (var uid in new[] { "bjVloYMQxk6KXx0gph2A1Q", "altalix.immcov.faction", "P2rqNERqN0O1RhkD1ff7_w", "altalix.immcov.q1.companion" })
                Set(uid, true);
            Set("altalix.immcov.q1.failed", false);
            CovenantEvents.RaiseTo("altalix.immcov.q1.stage", 2);
        }
        private static void PlateauCamp()
        {
            Set("altalix.immcov.q1.companion", false);
            CovenantEvents.RaiseTo("altalix.immcov.q1.stage", 4);
            Set("HbTd6ustoU-VhQeidJcAEw", true);
            foreach (var id in new[] { "runed", "butcher", "wild.plateau" })
                Set(RallyRegistry.Get(id).RalliedEvent, true);
            QuietingRune.Teach(Player);
        }

        // --------------------------------------------------------------- the measurement

        /// <summary>
        /// The first seconds of the area are measured apart from the steady state.
        /// </summary>
        private static IEnumerator Measure(string name)
        {
            var load = new List<float>();
            int gc0 = GC.CollectionCount(0);
            // Unscaled delta keeps pauses or time scaling from stretching the window. The window
            // closes once about 8 s of frame time has summed, and it holds at least one frame.
            for (float t = 0; t < 8f;) { yield return null; load.Add(Time.unscaledDeltaTime * 1000f); t += Time.unscaledDeltaTime; }
            int gcLoad = GC.CollectionCount(0) - gc0;
            // The load figures are captured, then cleared, so the steady window counts only its
            // own time.
            string loadSpent = Spent();
            spent.Clear();

            var steady = new List<float>();
            gc0 = GC.CollectionCount(0);
            for (float t = 0; t < 30f;) { yield return null; steady.Add(Time.unscaledDeltaTime * 1000f); t += Time.unscaledDeltaTime; }
            int gcSteady = GC.CollectionCount(0) - gc0;

            Log(string.Format("{0} | load 8 s: {1}, gen0 GC {2}, {3}", name, Stats(load), gcLoad, loadSpent));
            Log(string.Format("{0} | steady 30 s: {1}, gen0 GC {2}, {3}", name, Stats(steady), gcSteady, Spent()));
            // Chains straight into the next scenario's state and travel.
            Next();
        }

        private static string Stats(List<float> ms)
        {
            var sorted = ms.OrderBy(x => x).ToList();
            // Nearest-rank index: 200 frames gives index 190, and 1 frame gives index 0. Min keeps
            // the index inside the list.
            float p95 = sorted[Math.Min(sorted.Count - 1, (int)(sorted.Count * 0.95f))];
            return string.Format("{0} frames, mean {1:0.0} ms, p95 {2:0.0} ms, max {3:0.0} ms, >30 ms: {4}",
                ms.Count, ms.Average(), p95, sorted.Last(), ms.Count(x => x > 30f));
        }
    }
}
