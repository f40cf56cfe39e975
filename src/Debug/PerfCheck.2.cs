using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ImmaculateCovenant.Debug
{
    /// <summary>
    /// Five seconds after a level is loaded, how long each scan of the live scene takes
    /// and how much it keeps allocated per call.
    /// Activated only by the "--immcov-perfcheck" argument. The scene is given as
    /// "--immcov-perfcheck <scene>": the game travels to it once, then measures.
    /// </summary>
    internal static class PerfCheck
    {
        private static string target;
        private static bool travelled;

        public static void Init()
        {
            var args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, "--immcov-perfcheck");
            // Without a scene after the flag nothing is subscribed, so no check runs.
            if (i < 0 || i + 1 >= args.Length) return;
            target = args[i + 1];
            SideLoader.SL.OnGameplayResumedAfterLoading += OnLoaded;
        }

        private static void Log(string s) { Plugin.Log.LogMessage("immcov-perfcheck: " + s); }

        private static void OnLoaded()
        {
            // The first resumed load triggers a single travel to the target. Every later load,
            // starting with the target's arrival, runs a measurement.
            if (!travelled)
            {
                travelled = true;
                NetworkLevelLoader.Instance.LoadLevel(target, 0, 1.5f, false);
                return;
            }
            Plugin.Instance.StartCoroutine(Measure());
        }

        private static IEnumerator Measure()
        {
            // Waiting lets objects spawned just after loading settle before scanning.
            yield return new WaitForSecondsRealtime(5f);

            Time("Resources.FindObjectsOfTypeAll<Transform>", () => Resources.FindObjectsOfTypeAll<Transform>().Length);
            Time("Resources.FindObjectsOfTypeAll<Character>", () => Resources.FindObjectsOfTypeAll<Character>().Length);
            Time("Object.FindObjectsOfType<Character>", () => Object.FindObjectsOfType<Character>().Length);
            Time("CharacterManager.Characters", () => CharacterManager.Instance.Characters.Values.Count(c => c != null));
            Time("Resources.FindObjectsOfTypeAll<Material>", () => Resources.FindObjectsOfTypeAll<Material>().Length);
            Log("done");
        }

        private static void Time(string what, Func<int> run)
        {
            // The first call runs untimed, so one-time costs stay out of the average.
            run(); // warm up
            long mem0 = GC.GetTotalMemory(false);
            var sw = Stopwatch.StartNew();
            int n = 0;
            // n keeps the count from the last of the 20 calls.
            for (int i = 0; i < 20; i++) n = run();
            sw.Stop();
            // GetTotalMemory(false) forces no collection. A collection inside the loop can make
            // the difference negative, so it is clamped to 0. A 400 KB rise over 20 calls reads as
            // 20 KB per call.
            long garbage = Math.Max(0, GC.GetTotalMemory(false) - mem0) / 20;
            Log(string.Format("{0}: {1:0.000} ms, {2} objects, ~{3} KB allocated per call",
                what, sw.Elapsed.TotalMilliseconds / 20, n, garbage / 1024));
        }
    }
}
