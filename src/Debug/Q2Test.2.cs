using System;
using System.Collections;
using System.Linq;
using BepInEx;
using HarmonyLib;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using SideLoader;
using UnityEngine;

using ImmaculateCovenant.Companion;
using ImmaculateCovenant.Quests;

namespace ImmaculateCovenant.Debug;

internal static class Q2Test
{
    private const string Marsh = "HallowedMarshNewTerrain";
    private static bool started;
    private static int step;
    private static float silver;
    public static void Init()
    {
        // The test only hooks in when the game is started with this switch, so normal play never
        // runs it.
        if (!Environment.GetCommandLineArgs().Contains("--immcov-q2test")) return;
        SelfTest.Prefix = "immcov-q2test: ";
        SL.OnGameplayResumedAfterLoading += OnLoaded;
    }
    private static void Log(string s) => SelfTest.Log(s);
    private static void Expect(bool ok, string what) => SelfTest.Expect(ok, what);
    private static Character Player => CharacterManager.Instance.GetFirstLocalCharacter();

    /// <summary>
    /// The first load after start only travels to the camp. Every later load runs the next step, so
    /// each step is tied to exactly one scene arrival. Each step ends by starting the travel that
    /// triggers the following one.
    /// </summary>
    private static void OnLoaded()
    {
        if (!started)
        {
            started = true;
            // Spawn 7 is the camp spawn used both here and again after step 4.
            Plugin.Instance.StartCoroutine(Go(Camps.SceneOf("Enmerkar"), 7));
            return;
        }
        Plugin.Instance.StartCoroutine(Run(SceneManagerHelper.ActiveSceneName));
    }

    private static IEnumerator Go(string scene, int spawn)
    {
        // The realtime wait lets the loaded scene settle before travelling, and it still runs
        // while the game is paused.
        yield return new WaitForSecondsRealtime(5);
        Log($"travel to {scene} spawn {spawn}");
        NetworkLevelLoader.Instance.LoadLevel(scene, spawn, 1.5f, false);
    }

    // A failing step ends the test with a message; the coroutine
    // shape stays flat so the waits between steps can live where they always lived
    private static IEnumerator Run(string scene)
    {
        // The step counter grows on every load. After Fail sets it to 99, the switch below yields
        // null and no further step runs.
        yield return new WaitForSecondsRealtime(5);
        IEnumerator body = null;
        try
        {
            Player.Invincible = true;
            Player.Stats.SetHealth(Player.Stats.ActiveMaxHealth);
            step++;
            Log($"step {step} in {scene}");
            body = step switch
            {
                1 => Offer(),
                2 => MarshArrival(),
                3 => DeadRoots(),
                4 => KevinOutside(),
                5 => Report(),
                _ => null
            };
        }
        catch (Exception e) { Fail(e); }
        // C# forbids a yield inside a try with a catch, so the step is advanced by hand. Each
        // MoveNext is wrapped on its own, and every exception still ends the test through Fail.
        while (body != null)
        {
            bool next;
            try { next = body.MoveNext(); }
            catch (Exception e) { Fail(e); yield break; }
            if (!next) break;
            yield return body.Current;
        }
    }

    private static void Fail(Exception e)
    {
        // 99 is past the last step, so any later load does nothing.
        step = 99;
        Plugin.Log.LogError($"immcov-q2test: FAILED {e.Message}{Environment.NewLine}{e.StackTrace}");
    }

    // ---- step 1: camp, Another Leash can be offered ----
    private static IEnumerator Offer()
    {
        var events = QuestEventManager.Instance;
        // clear Q2's flags and the locked ones
        string[] wanted =
        {
            "altalix.immcov.q2.stage", "altalix.immcov.q2.tracked", "altalix.immcov.q2.kevin",
            "altalix.immcov.q2.fact.blood", "altalix.immcov.q2.fact.levant", "altalix.immcov.q2.failed",
            "Wl08NWMJokemPVfTEyT3UA", "altalix.immcov.lexicon.corrupted", "q--_LPc6JEeCyRUjVQSgAA",
            "ATdhTrxJJkO4rkPYdG4vYA", "n_qdf8jRWkKYY83X4u3ltQ", "tt1zE5uBKkKqGuX3dq3Y-A",
            "yZZp_nY_sEyfR6BDPFuiDA", "nllwi4FnR0qN7968EsJ07A", "SV3XUncnQU60ozhj9xTRpg",
            "1tkTEWMPbEGKmWItwxy4kQ", "TSqqSaAA-kekbG6ml8yQ6Q"
        };
        // Both Q2's own flags and every locked membership flag are removed, so the run starts from
        // a fresh state on any save.
        foreach (var g in wanted.Concat(Membership.Locked)) events.RemoveEvent(g, true);
        // These prerequisites are only added when missing, so an existing value is never
        // overwritten.
        foreach (var f in new[] { "ZYzrMi1skUiJ4BgXXQ3sfw", "P2rqNERqN0O1RhkD1ff7_w", "bjVloYMQxk6KXx0gph2A1Q",
                     "altalix.immcov.faction", "altalix.immcov.lexicon.lightmender" })
            if (!CovenantEvents.Has(f)) CovenantEvents.Add(f, 1);
        // Q0 and Q1 already handed in
        CovenantEvents.RaiseTo("altalix.immcov.q0.stage", 3);
        CovenantEvents.RaiseTo("altalix.immcov.q1.stage", 4);

        // the quest journal entry has to go before the quest is offered again
        var dirty = Player.Inventory.QuestKnowledge;
        // The quest item must be gone, or the offer would find the journal entry already known.
        if (dirty.IsItemLearned(7011003)) dirty.RemoveItem(dirty.GetItemFromItemID(7011003));

        // the two skills must be built, and not yet learned
        foreach (var skillId in new[] { -71110, -71112 })
        {
            Expect(ResourcesPrefabManager.Instance.GetItemPrefab(skillId) is Skill,
                $"skill {skillId} built");
            var knowledge = Player.Inventory.SkillKnowledge;
            // Both skills are unlearned so that step 5 can check that the rewards grant them.
            if (knowledge.IsItemLearned(skillId))
                knowledge.RemoveItem(knowledge.GetItemFromItemID(skillId));
        }
        // what the imbue looks like: the status effect icon and the aura the weapon carries
        var decay = ResourcesPrefabManager.Instance.GetEffectPreset(-71111)
            as ImbueEffectPreset;
        var bonus = decay != null
            ? decay.GetComponentsInChildren<WeaponDamage>(true).FirstOrDefault()
            : null;
        Log($"Decay imbue look: status icon '{decay?.ImbueStatusIcon?.name}', " +
            $"FX '{decay?.ImbueFX?.name}'");
        Expect(decay?.ImbueStatusIcon?.name == "tex_men_imbueWeaponDecay",
            "the imbue looks like Greater Decay Imbue");
        // The exact float comparison holds only if the preset stores 1.25 literally.
        bool bonusOk = bonus != null && bonus.OverrideDType == DamageType.Types.Decay
            && bonus.WeaponDamageMult == 1.25f;
        Expect(bonusOk, $"Decay imbue built: {(bonus == null ? "no WeaponDamage" :
            $"{bonus.OverrideDType} x{bonus.WeaponDamageMult}, " +
            $"+{bonus.Damages?.FirstOrDefault()?.Damage} {bonus.Damages?.FirstOrDefault()?.Type}")}");

        // Removing before adding resets the flag to a count of exactly 1, whatever it held before.
        CovenantEvents.Remove("HbTd6ustoU-VhQeidJcAEw");
        CovenantEvents.Add("HbTd6ustoU-VhQeidJcAEw", 1);

        var camp = SelfTest.CampMenu("Enmerkar");
        // The delay after Q1 blocks the offer at first. IgnoreDelay then lifts it so the test does
        // not have to wait.
        Expect(!AnotherLeashQuest.CanOffer, "not offered right after Q1 (72 h)");
        SelfTest.ExpectVisible(camp);
        AnotherLeashQuest.IgnoreDelay = true;
        SelfTest.ExpectVisible(camp, "Q2 can be offered");
        // Choice 0 is the one that accepts the quest.
        SelfTest.Walk(camp, "Q2 can be offered", 0);
        Expect(AnotherLeashQuest.Active && AnotherLeashQuest.Tracked && AnotherLeashQuest.Journal.IsKnown,
            "Q2 offered, tracking, in the journal");
        SelfTest.ExpectVisible(camp, "Q2 reminder");
        // The silver is remembered here because the reward check in step 5 compares against it.
        silver = Player.Inventory.ContainedSilver;
        Plugin.Instance.StartCoroutine(Go(Marsh, 0));
        yield break;
    }

    // ---- step 2: the marsh, the Purifier is handed over ----
    private static IEnumerator MarshArrival()
    {
        Expect(AnotherLeashQuest.PurifierKnown, "Purifier handed over in the marsh");
        Expect(CovenantEvents.Has("ATdhTrxJJkO4rkPYdG4vYA"), "Purifier_HuntClues set");
        Plugin.Instance.StartCoroutine(Go("Hallowed_Dungeon7", 0));
        yield break;
    }

    // ---- step 3: a scene tree, the clues, and the way out ----
    private static IEnumerator DeadRoots()
    {
        yield return new WaitForSecondsRealtime(2);
        Expect(CovenantEvents.Has("yZZp_nY_sEyfR6BDPFuiDA"),
            "Dead Roots' scene tree marked the hidden camp (Purifier_HiddenCamp)");
        // The clue count must reach 3 before Kevin can appear. Adding 3 to a cleared flag gives
        // exactly that.
        Expect(!AnotherLeashWorld.KevinCanAppear, "no Kevin with fewer than 3 clues");
        CovenantEvents.Add("q--_LPc6JEeCyRUjVQSgAA", 3);
        Expect(AnotherLeashWorld.KevinCanAppear, "3 clues: Kevin can appear");
        var door = UnityEngine.Object.FindObjectsOfType<InteractionSwitchArea>()
            .FirstOrDefault(s => AreaManager.Instance.GetArea(s.Area)?.SceneName == Marsh);
        Expect(door != null, "a door of Dead Roots leads to the marsh");
        // by door, not by teleport: the game's own OnActivate runs the Kevin trigger area
        Log($"leaving by '{door.name}'");
        // The player is placed on the door first so that its activation runs as a real exit from
        // that spot.
        Player.Teleport(door.transform.position, Player.transform.rotation);
        yield return new WaitForSecondsRealtime(1.0f);
        try
        {
            // OnActivate is private, so it is reached by reflection. An exception thrown inside it
            // is swallowed, and the KevinWaiting check below decides the outcome.
            AccessTools.Method(typeof(InteractionSwitchArea), "OnActivate").Invoke(door, null);
        }
        catch (System.Reflection.TargetInvocationException) { }
        Expect(AnotherLeashWorld.KevinWaiting, "Kevin waits outside");
        // Travelling to the door's own spawn point places the player where the Kevin encounter
        // waits.
        Plugin.Instance.StartCoroutine(Go(Marsh, door.SpawnPoint));
    }

    // ---- step 4: Kevin opens up outside; the player's questions feed the Lexicon ----
    private static IEnumerator KevinOutside()
    {
        yield return new WaitForSecondsRealtime(3);
        var kevin = AnotherLeashWorld.KevinEncounter.Kevin;
        Expect(kevin != null, "Kevin stands outside Dead Roots");
        Log($"Kevin at {Vector3.Distance(kevin.transform.position, Player.transform.position):0.0} m");
        Expect(Player.CharacterUI.IsDialogueInProgress, "he speaks first");
        Expect(AnotherLeashQuest.KevinMet, "Kevin met");
        // the scripted exchange is checked directly
        Player.CharacterUI.DialoguePanel.Hide();
        yield return new WaitForSecondsRealtime(1);
        var kev = AnotherLeashDialogue.Kevin();
        var jar = kev.allNodes.OfType<MultipleChoiceNodeExt>()
            .First(n => n.availableChoices.Any(c => c.statement.text == "What's in the jar?"));
        // The choice indices follow the scripted path that should teach both facts.
        SelfTest.Walk(kev, jar, null, 0, 0, 1, 0, 2);
        Expect(AnotherLeashQuest.FactBlood && AnotherLeashQuest.FactLevant, "both facts learned");
        Expect(!AnotherLeashQuest.CanFinish && AnotherLeashQuest.Reminder, "no report while Purifier runs");
        // Moving 40 m behind the player is meant to take them out of the encounter range, so Kevin
        // should despawn.
        Player.Teleport(FiCompanion.FootLevel(Player,
            Player.transform.position + Player.transform.forward * -40), Player.transform.rotation);
        yield return new WaitForSecondsRealtime(2);
        Expect(AnotherLeashWorld.KevinEncounter.Kevin == null,
            "Kevin is gone once the player walks away");
        Plugin.Instance.StartCoroutine(Go(Camps.SceneOf("Enmerkar"), 7));
    }

    // ---- step 5: report, and the two skills ----
    private static IEnumerator Report()
    {
        yield return new WaitForSecondsRealtime(1);
        // list every active dialogue controller
        var dbgActive = UnityEngine.Object.FindObjectsOfType<DialogueTreeController>().Select(c => c.name + ":" + c.graph?.name).ToList();
        Log($"ImmaculateDead {CovenantEvents.Has("MTRMDD0o0UGhfrQ4-pRNYw")}, locked flags set: " + string.Join(",", Membership.Locked.Where(CovenantEvents.Has)) + $"; {dbgActive.Count} active controllers: " + string.Join(" | ", dbgActive.Take(30)));
        var camp = SelfTest.CampMenu("Enmerkar");
        SelfTest.ExpectVisible(camp, "Q2 reminder");
        CovenantEvents.Add("n_qdf8jRWkKYY83X4u3ltQ", 1);
        var journal = ((CharacterKnowledge)Player.Inventory.QuestKnowledge)
            .GetItemFromItemID(7011003)?.GetComponent<QuestProgress>();
        journal?.SetIsCompleted(true);
        Expect(AnotherLeashQuest.PurifierOver && AnotherLeashQuest.PurifierSucceeded, "Purifier solved");
        SelfTest.ExpectVisible(camp, "Q2 can finish");
        // Resetting to 2 and then adding 1 gives 2 and then 3 notes. This checks the threshold on
        // both sides.
        CovenantEvents.Remove("q--_LPc6JEeCyRUjVQSgAA");
        CovenantEvents.Add("q--_LPc6JEeCyRUjVQSgAA", 2);
        Expect(!AnotherLeashQuest.EnoughClues && AnotherLeashQuest.WouldFail, "2 notes: no skill, Q2 would fail");
        CovenantEvents.Add("q--_LPc6JEeCyRUjVQSgAA", 1);
        Expect(AnotherLeashQuest.EnoughClues && !AnotherLeashQuest.WouldFail, "3 notes and Kevin met: skill, success");
        // The four zeros take the finishing path through the report dialogue.
        SelfTest.Walk(camp, "Q2 can finish", 0, 0, 0, 0);
        yield return new WaitForSecondsRealtime(2);
        Expect(CovenantEvents.Has("Wl08NWMJokemPVfTEyT3UA") && AnotherLeashQuest.Stage == 2 &&
               AnotherLeashQuest.Journal.IsCompleted, "Q2 completed");
        Expect(((CharacterKnowledge)Player.Inventory.SkillKnowledge).IsItemLearned(-71110),
            "Infuse Decay learned");
        Expect(!CovenantEvents.Has("altalix.immcov.q2.failed"), "Q2 succeeded");
        // The reward must add at least 50 silver to the amount saved in step 1.
        Expect(Player.Inventory.ContainedSilver >= silver + 50, $"silver {silver} -> {Player.Inventory.ContainedSilver}");
        Expect(Player.Inventory.ItemCount(3000202) > 0 && Player.Inventory.ItemCount(4300160) > 0,
            "Elite Desert Tunic and Weather Defense Potion received");
        Expect(Player.Inventory.ItemCount(-71105) > 0, "the Corrupted Lexicon came back");
        SelfTest.ExpectVisible(camp);

        Player.Inventory.ReceiveSkillReward(-71112);
        yield return new WaitForSecondsRealtime(1);
        var stats = Player.PlayerStats;
        var balance = ((CharacterKnowledge)Player.Inventory.SkillKnowledge)
            .GetItemFromItemID(-71112) as Skill;
        Expect(balance != null, "Immaculate Balance learned");
        // Corruption is on a 0 to 1000 scale. -1000 clamps it to 0, and +50 gives 5 %, below the
        // 10 % requirement.
        stats.AffectCorruptionLevel(-1000f, false);     // down to 0 %, then 5 %
        stats.AffectCorruptionLevel(50f, false);
        Expect(!balance.HasAllRequirements(false), "Immaculate Balance refused under 10 % Corruption");
        // 50 + 150 = 200, which is 20 %.
        stats.AffectCorruptionLevel(150f, false);
        Expect(balance.HasAllRequirements(false), "Immaculate Balance allowed at 20 % Corruption");
        float burnt = 30f;
        // The burnt health is set through its private field so the cast has burnt health to act
        // on. The log compares it afterwards.
        Traverse.Create(Player.Stats).Field("m_burntHealth").SetValue(burnt);
        balance.TryQuickSlotUse();
        yield return new WaitForSecondsRealtime(4);
        Log($"Balance cast: corruption {stats.Corruption:0} (was 200), burnt health {Player.Stats.BurntHealth:0} (was {burnt})");
        // 200 - 100 = 100, which is 10 % removed.
        Expect(Mathf.Abs(stats.Corruption - 100f) < 1f, "Immaculate Balance removed 10 % Corruption");

        // Infuse Decay is cast with a melee weapon held
        var decaySkill = ((CharacterKnowledge)Player.Inventory.SkillKnowledge)
            .GetItemFromItemID(-71110) as Skill;
        Log($"icons: Infuse Decay '{decaySkill.ItemIcon?.name}' {decaySkill.ItemIcon?.texture?.width}x" +
            $"{decaySkill.ItemIcon?.texture?.height}, " +
            $"Immaculate Balance '{balance.ItemIcon?.name}' {balance.ItemIcon?.texture?.width}x" +
            $"{balance.ItemIcon?.texture?.height}");
        Expect(decaySkill.ItemIcon?.name == "icon" && balance.ItemIcon?.name == "icon",
            "both skills show their own icon (SideLoader pack)");
        var weapon = Player.CurrentWeapon;
        if (weapon == null || !(weapon is MeleeWeapon))
        {
            Log($"no melee weapon in hand ('{weapon?.Name}'): Infuse Decay not cast");
        }
        else
        {
            // SheatheInput toggles the sheath, so it is only sent while the weapon is sheathed,
            // and this draws it. The wait lets the draw animation finish before casting.
            if (Player.Sheathed) Player.SheatheInput();
            yield return new WaitForSecondsRealtime(1.5f);
            decaySkill.TryQuickSlotUse();
            yield return new WaitForSecondsRealtime(4);
            Log($"Infuse Decay cast with '{weapon.Name}': imbue {weapon.FirstImbue?.ImbuedEffectPrefab?.PresetID}, " +
                $"corruption {stats.Corruption:0}");
            Expect(weapon.Imbued && weapon.FirstImbue?.ImbuedEffectPrefab?.PresetID == -71111,
                "Infuse Decay imbues the weapon");
            // The Balance result of 100 plus 80 (8 %) gives 180.
            Expect(Mathf.Abs(stats.Corruption - 180f) < 1f, "Infuse Decay added 8 % Corruption");
        }
        Log("done");
    }
}
