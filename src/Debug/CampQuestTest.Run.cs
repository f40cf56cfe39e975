using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ImmaculateCovenant.Camp;
using ImmaculateCovenant.Companion;
using ImmaculateCovenant.Rally;
using NodeCanvas.DialogueTrees;
using SideLoader;
using UnityEngine;

namespace ImmaculateCovenant.Debug;

/// <summary>
/// `--immcov-campquesttest`. Examines, in the real game: the errands (fetch, walk, nets), the temple
/// door, the doors he refuses and the one he wants, the report and the giving-up, the merchant stalls,
/// and the walk: the Immaculate who was in his camp follows the player and kneels when struck.
/// Co-op: their place stays empty.
/// </summary>
internal static partial class CampQuestTest
{
    /// <summary>
    /// Set by the first load only, so Setup runs once per game session even though every level load
    /// raises the event.
    /// </summary>
    private static bool started;

    public static void Init()
    {
        // Without the launch flag nothing is hooked, and the game runs as usual.
        if (!Environment.GetCommandLineArgs().Contains("--immcov-campquesttest")) return;
        SelfTest.Prefix = "immcov-campquesttest: ";
        SL.OnGameplayResumedAfterLoading += OnLoaded;
    }

    /// <summary>
    /// Starts at -1 so the first Next moves to step 0; Run uses it to choose the body for the scene
    /// just loaded.
    /// </summary>
    private static int step = -1;

    private static void Next()
    {
        // Count before the check, so each call travels to the next step; past the end it only logs
        // and travels nowhere.
        step++;
        if (step >= Steps.Length) { Log("done"); return; }
        Plugin.Instance.StartCoroutine(Go(Steps[step].scene, Steps[step].spawn));
    }

    private static IEnumerator Go(string scene, int spawn)
    {
        // A pause before each travel, in real time, so the last step's logs and dialogue finish
        // first.
        yield return new WaitForSecondsRealtime(4f);
        Log($"travel to {scene} spawn {spawn}");
        // Arriving raises the loaded event again, which leads to Run for this step.
        NetworkLevelLoader.Instance.LoadLevel(scene, spawn, 1.5f, false);
    }

    private static IEnumerator Run()
    {
        // Lets the freshly loaded scene settle (characters spawned, camps placed) before anything
        // is examined.
        yield return new WaitForSecondsRealtime(4f);
        IEnumerator body = null;
        try
        {
            // The player must survive every step, or a death would end the scripted walk halfway.
            Player.Invincible = true;
            Log($"step {step} in {SceneManagerHelper.ActiveSceneName}");
            body = step switch
            {
                0 => Temple(),
                1 => ChersoneseCamp(),
                2 => ChersoneseOutside(),
                3 => Arrival(),
                4 => MarshCamp(),
                5 => MarshOutside(),
                6 => NetsReport(),
                _ => Coop()
            };
        }
        catch (Exception e) { Fail(e); }
        // Step the scenario by hand so a throw from any MoveNext is caught; C# allows no yield
        // inside a try that has a catch. On a throw, Fail runs and the coroutine ends without
        // calling Next, so the run stops at that step.
        while (body != null)
        {
            bool next;
            try { next = body.MoveNext(); } catch (Exception e) { Fail(e); yield break; }
            if (!next) break;
            yield return body.Current;
        }
    }

    // ------------- Monsoon: Elatt's temple door ---------------------------------

    private static IEnumerator Temple()
    {
        var warp = Resources.FindObjectsOfTypeAll<InteractionWarp>()
            .FirstOrDefault(w => w.WarpName == "Warp_Monsoon_Temple" && w.gameObject.scene.name == "Monsoon");
        Expect(warp != null, "Elatt's temple door is found");
        var refusedBefore = MonsoonTemple.Refused;
        var entry = Player.transform.position;
        // Calls the same private handler as the interaction prompt, so the refusal path runs
        // without input.
        Traverse.Create(warp).Method("OnActivate").GetValue();   // the method the game's prompt activates
        yield return new WaitForSecondsRealtime(2f);
        // Refused means the counter grew by one and the player stayed within 1 m of where he
        // stood, not dropped below the level.
        Expect(MonsoonTemple.Refused == refusedBefore + 1 && Vector3.Distance(Player.transform.position, entry) < 1f
               && Player.transform.position.y > -100f, "a member is refused at the temple door");
        Next();
    }

    /// <summary>
    /// Written in step 1 and read in step 3; static fields keep them across the scene load in
    /// between.
    /// </summary>
    private static int soldId, soldLeft;

    // ------------- co-op ------------------------------------------------------------

    private static IEnumerator Coop()
    {
        yield return new WaitForSecondsRealtime(3f);
        Expect(Plugin.ForceCoop && RallyCamp.Find(C("jager.marsh")) == null && RallyCamp.Find(C("jager.deadroots")) == null,
            "co-op: no Covenant character in the camp");
        // Plugin.ForceCoop is set by NetsReport before travelling here, and is reset so later
        // loads run solo.
        Expect(QuietingRune.Cast(Player, null) == "The rune stays silent: the Covenant walks alone (solo mod).",
            "co-op: the rune stays silent");
        Plugin.ForceCoop = false;
        Next();
    }
}
