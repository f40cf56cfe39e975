/*
 * Waits for the first resume after start-up, loads the scene named after the flag, and on the
 * resume after that arrival runs Measure. Each probe in Time is run once untimed, then twenty
 * times under a stopwatch, and the log reports the mean time, the object count of the last run and
 * the average managed memory growth.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using SideLoader;

namespace ImmaculateCovenant.Debug
{
    /// <summary>
    /// Measurement of the cost of the object scans, in the real game rather than a test
    /// console. Runs when the game starts with "--immcov-perfcheck [sceneName]", loads
    /// that scene, lets it load for a few seconds, times each scan and logs to
    /// LogOutput.log.
    /// </summary>
    internal static class PerfCheck
    {
        static string target;
        /// <summary>
        /// Tells the resume after start-up, which only travels, from the target's arrival. Every
        /// later resume also starts another Measure.
        /// </summary>
        static bool travelled;

        public static void Init()
        {
            string[] commandLine = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(commandLine, "--immcov-perfcheck");
            // Nothing is set up when the flag is missing or is the last argument, as then there is
            // no scene name after it.
            if (i < 0 || i + 1 >= commandLine.Length) { return; }
            target = commandLine[i + 1];
            SL.OnGameplayResumedAfterLoading += OnLoaded;
        }

        static void Log(string s) { Plugin.Log.LogMessage("immcov-perfcheck: " + s); }

        static void OnLoaded()
        {
            if (!travelled)
            {
                travelled = true;
                NetworkLevelLoader.Instance.LoadLevel(target, 0, 1.5f, false);
                return;
            }
            Plugin.Instance.StartCoroutine(Measure());
        }

        static IEnumerator Measure()
        {
            // Five real seconds let the scene settle before the scans are timed.
            yield return new UnityEngine.WaitForSecondsRealtime(5f);
            Time("Resources.FindObjectsOfTypeAll<Transform>",
                () => UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Transform>().Length);
            Time("Resources.FindObjectsOfTypeAll<Character>",
                () => UnityEngine.Resources.FindObjectsOfTypeAll<Character>().Length);
            Time("Object.FindObjectsOfType<Character>",
                () => UnityEngine.Object.FindObjectsOfType<Character>().Length);
            Time("CharacterManager.Characters",
                () => CharacterManager.Instance.Characters.Values.Count(c => c != null));
            Time("Resources.FindObjectsOfTypeAll<Material>",
                () => UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.Material>().Length);
            Log("done");
        }

        static void Time(string what, Func<int> run)
        {
            // This untimed first call keeps first-use costs out of the average.
            run();  // warm up
            // GetTotalMemory(false) does not force a collection; a collection during the loop can
            // make the difference negative, which the Max clamps to 0.
            long mem0 = GC.GetTotalMemory(false);
            var sw = Stopwatch.StartNew();
            int last = 0;
            for (int i = 0; i < 20; i++)
            {
                last = run();
            }
            sw.Stop();
            // Growth per call. Example: 409600 bytes over 20 calls is 20480 bytes, logged as 20 KB
            // after the integer division by 1024.
            long allocated = System.Math.Max(0, GC.GetTotalMemory(false) - mem0) / 20;
            Log($"{what}: {sw.Elapsed.TotalMilliseconds / 20:0.000} ms, {last} objects, ~{allocated / 1024} KB allocated per call");
        }
    }
}
