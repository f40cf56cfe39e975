/*
 * Init patches each Update, LateUpdate, OnLoaded and MoveNext of the mod's own types outside the
 * Debug namespace, so that Begin and End add the ticks of every call to `spent`. The first resume
 * calls Next, which applies the setup of a step, clears `spent` and loads that step's scene; the
 * resume that follows starts Measure, which logs the load and steady phases and then calls Next
 * again. The steps run in order and their event changes add up, since a setup only changes the
 * events it names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ImmaculateCovenant.Rally;
using SideLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ImmaculateCovenant.Debug
{
    /// <summary>
    /// The cost of this mod to the game, measured in the game. --immcov-perfscenario
    /// wraps the per-frame entry points of the mod in a stopwatch, plays three situations
    /// in turn (not a member, the first quest under way, the plateau camp with three
    /// rallied) and logs the frame times, gen0 collections and the mod's time, once for
    /// the scene loading and once for the steady state that follows.
    /// </summary>
    internal static class PerfScenario
    {
        /// <summary>
        /// Point goes to LoadLevel as its second argument. Each Setup runs before its scene is
        /// loaded.
        /// </summary>
        static readonly (string Name, string Scene, int Point, Action Setup)[] Steps =
        {
            ("S1 Chersonese, not a member", "ChersoneseNewTerrain", 0, NotMember),
            ("S2 Chersonese, Q1 under way", "ChersoneseNewTerrain", 0, Q1),
            ("S3 Plateau camp, 3 rallied", "AntiqueFieldDungeonsSmall", 8, PlateauCamp),
        };
        /// <summary>
        /// -1 until the resume after start-up has been handled; once it reaches Steps.Length every
        /// later resume is ignored.
        /// </summary>
        static int step = -1;
        /// <summary>
        /// Stopwatch ticks summed per patched method; cleared before each load and between the two
        /// phases of a measurement.
        /// </summary>
        static readonly Dictionary<MethodBase, long> spent = new Dictionary<MethodBase, long>();

        static Character Player => CharacterManager.Instance.GetFirstLocalCharacter();

        public static void Init()
        {
            if (!Environment.GetCommandLineArgs().Contains("--immcov-perfscenario"))
            {
                return;
            }
            SL.OnGameplayResumedAfterLoading += OnLoaded;
            // The patches are applied at Init, before any resume, so the first measured load is
            // already timed.
            Instrument();
        }

        static void Instrument()
        {
            var harmony = new Harmony("Altalix.ImmaculateCovenant.perfscenario");
            var pre = new HarmonyMethod(typeof(PerfScenario).GetMethod(nameof(Begin), BindingFlags.NonPublic | BindingFlags.Static));
            var post = new HarmonyMethod(typeof(PerfScenario).GetMethod(nameof(End), BindingFlags.NonPublic | BindingFlags.Static));
            int n = 0;
            foreach (Type t in typeof(Plugin).Assembly.GetTypes())
            {
                // Nested types share the namespace of their outer type, so Measure's own coroutine
                // and the Debug tools stay untimed. Types with open generic parameters are
                // skipped.
                if (t.Namespace == null || t.Namespace.EndsWith(".Debug") || t.ContainsGenericParameters)
                {
                    continue;
                }
                foreach (MethodInfo m in t.GetMethods(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static
                    | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    // The state machines of the coroutines are MoveNext, so the coroutines
                    // are measured where they run, next to the per-frame and load hooks.
                    if (m.Name != "Update" && m.Name != "LateUpdate"
                        && m.Name != "OnLoaded" && m.Name != nameof(IEnumerator.MoveNext))
                    {
                        continue;
                    }
                    // Abstract methods and methods with no body cannot be patched.
                    if (m.IsAbstract || m.ContainsGenericParameters || m.GetMethodBody() == null)
                    {
                        continue;
                    }
                    // A method that fails to patch is logged and left out of the count n.
                    try { harmony.Patch(m, pre, post); n++; } catch (Exception e)
                    {
                        Log("cannot time " + t.Name + "." + m.Name + ": " + e.Message);
                    }
                }
            }
            Log($"{n} methods of the mod timed");
        }

        /// <summary>
        /// Harmony hands __state from this prefix to the postfix of the same call, so each call is
        /// timed from its own start.
        /// </summary>
        static void Begin(out long __state) { __state = Stopwatch.GetTimestamp(); }

        /// <summary>
        /// Harmony fills __originalMethod with the patched method, which keys the total.
        /// </summary>
        static void End(long __state, MethodBase __originalMethod)
        {
            long dt = Stopwatch.GetTimestamp() - __state;
            spent[__originalMethod] = (spent.TryGetValue(__originalMethod, out long t) ? t : 0) + dt;
        }

        /// <summary>
        /// Total over all methods, then the four largest. A method of ImmaculateCovenant.Rally.X is
        /// shown as "Rally.X.Update 1.2".
        /// </summary>
        static string Spent() => string.Format("mod time {0:0.0} ms [{1}]", Milliseconds(spent.Values.Sum()),
            string.Join("; ", spent.OrderByDescending(kv => kv.Value).Take(4).Select(kv =>
                $"{kv.Key.DeclaringType?.FullName?.Replace("ImmaculateCovenant.", "")}.{kv.Key.Name} {Milliseconds(kv.Value):0.0}")));

        // Double precision, or the quotient truncates to whole milliseconds.
        internal static double Milliseconds(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

        static void Log(string s) { Plugin.Log.LogMessage("immcov-perfscenario: " + s); }

        // -- the situations --------------------------------------------------

        static void OnLoaded()
        {
            // A resume during a step is that step's scene arriving, so it is measured.
            if (step >= 0 && step < Steps.Length)
            {
                Plugin.Instance.StartCoroutine(Measure(Steps[step].Name));
                return;
            }
            if (step < 0)
            {
                // Only the resume after start-up reaches here with step -1.
                Next();  // the game's own intro, without measuring it
            }
        }

        static void Next()
        {
            // Steps.Length marks the end, after which no more loads are made.
            step++;
            if (step >= Steps.Length)
            {
                Log("done");
                return;
            }
            Steps[step].Setup();
            // Time spent before this load, such as the end of the previous measurement, is kept
            // out of the next load figures.
            spent.Clear();
            NetworkLevelLoader.Instance.LoadLevel(Steps[step].Scene, Steps[step].Point, 1.5f, false);
        }

        /// <summary>
        /// An event already present keeps its value; only a missing one is added with value 1.
        /// Turning off removes it.
        /// </summary>
        static void Set(string uid, bool on)
        {
            if (on && !CovenantEvents.Has(uid)) { CovenantEvents.Add(uid, 1); }
            else if (!on) { CovenantEvents.Remove(uid); }
        }

        /// <summary>
        /// Removes four events and the rallied event of every registered member, so later steps
        /// start from none of them.
        /// </summary>
        static void NotMember()
        {
            foreach (string uid in new[]
            {
                "altalix.immcov.faction", "altalix.immcov.q1.companion",
                "altalix.immcov.q1.stage", "HbTd6ustoU-VhQeidJcAEw",
            })
            {
                Set(uid, false);
            }
            foreach (var c in RallyRegistry.All) { Set(c.RalliedEvent, false); }
        }

        /// <summary>
        /// Sets four events, removes the failed flag and passes stage 2 to RaiseTo.
        /// </summary>
        static void Q1()
        {
            foreach (string uid in new[]
            {
                "bjVloYMQxk6KXx0gph2A1Q", "altalix.immcov.faction",
                "P2rqNERqN0O1RhkD1ff7_w", "altalix.immcov.q1.companion",
            })
            {
                Set(uid, true);
            }
            Set("altalix.immcov.q1.failed", false);
            CovenantEvents.RaiseTo("altalix.immcov.q1.stage", 2);
        }

        /// <summary>
        /// Builds on the events left by Q1: drops the companion event, passes stage 4 to RaiseTo,
        /// sets one event, rallies three members and teaches the rune to the player.
        /// </summary>
        static void PlateauCamp()
        {
            Set("altalix.immcov.q1.companion", false);
            CovenantEvents.RaiseTo("altalix.immcov.q1.stage", 4);
            Set("HbTd6ustoU-VhQeidJcAEw", true);
            foreach (string member in new[] { "runed", "butcher", "wild.plateau" })
            {
                Set(RallyRegistry.Get(member).RalliedEvent, true);
            }
            // Player is the first local character at the time of the call.
            QuietingRune.Teach(Player);
        }

        static IEnumerator Measure(string name)
        {
            // The first frames are the scene arriving; the rest is where it is lived in,
            // on its own lines so the spikes that load causes are not averaged away with
            // the quiet that follows.
            var load = new List<float>();
            // Counts gen0 collections by the difference in CollectionCount across the phase.
            int gc0 = GC.CollectionCount(0);
            float t = 0;
            // Runs frame by frame until 8 s of unscaled time has passed, including the frame that
            // crosses it; at 60 fps that is about 480 entries of about 16.7 ms.
            while (t < 8f) { yield return null; load.Add(UnityEngine.Time.unscaledDeltaTime * 1000f); t += UnityEngine.Time.unscaledDeltaTime; }
            int gcLoad = GC.CollectionCount(0) - gc0;
            // The load phase's mod time is kept as text and `spent` is cleared, so the steady line
            // counts only its own 30 s.
            string loadSpent = Spent();
            spent.Clear();
            var steady = new List<float>();
            gc0 = GC.CollectionCount(0);
            t = 0;
            while (t < 30f) { yield return null; steady.Add(UnityEngine.Time.unscaledDeltaTime * 1000f); t += UnityEngine.Time.unscaledDeltaTime; }
            int gcSteady = GC.CollectionCount(0) - gc0;
            Log($"{name} | load 8 s: {Stats(load)}, gen0 GC {gcLoad}, {loadSpent}");
            Log($"{name} | steady 30 s: {Stats(steady)}, gen0 GC {gcSteady}, {Spent()}");
            // Chains to the next situation, or logs "done" after the last one.
            Next();
        }

        static string Stats(List<float> ms)
        {
            var sorted = ms.OrderBy(x => x).ToList();
            // With 480 frames the index is 456; Min keeps the index inside the list even when
            // Count times 0.95 reaches Count.
            float p95 = sorted[Math.Min(sorted.Count - 1, (int)(sorted.Count * 0.95f))];
            return $"{ms.Count} frames, mean {ms.Average():0.0} ms, p95 {p95:0.0} ms, max {sorted.Last():0.0} ms, >30 ms: {ms.Count(x => x > 30)}";
        }
    }
}
