/*
 * Runs a quest self-test only when the game is started with a given command-line argument. Init
 * hooks OnLoaded to the gameplay-resumed event, and Go waits, then loads another scene. Offer
 * resets the quest flags and journal, checks the built skills and imbue, and drives the Enmerkar
 * camp menu until the quest is offered. It then stores the player's silver in silver and starts Go
 * to travel to Marsh.
 */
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

internal static partial class Q2Test
{
    public static void Init()
    {
        // Without the argument nothing is subscribed, so the test never runs in normal play.
        if (!Environment.GetCommandLineArgs().Contains("--immcov-q2test")) return;
        SelfTest.Prefix = "immcov-q2test: ";
        SL.OnGameplayResumedAfterLoading += OnLoaded;
    }

    private static IEnumerator Go(string scene, int spawn)
    {
        // Real-time seconds still count while the game's time scale is zero.
        yield return new WaitForSecondsRealtime(5);
        Log($"travel to {scene} spawn {spawn}");
        NetworkLevelLoader.Instance.LoadLevel(scene, spawn, 1.5f, false);
    }

    // ---- step 1: camp, Another Leash can be offered ----
    private static IEnumerator Offer()
    {
        var events = QuestEventManager.Instance;
        // clear Q2's flags and the locked ones
        string[] flags =
        {
            "altalix.immcov.q2.stage", "altalix.immcov.q2.tracked", "altalix.immcov.q2.kevin",
            "altalix.immcov.q2.fact.blood", "altalix.immcov.q2.fact.levant", "altalix.immcov.q2.failed",
            "Wl08NWMJokemPVfTEyT3UA", "altalix.immcov.lexicon.corrupted", "q--_LPc6JEeCyRUjVQSgAA",
            "ATdhTrxJJkO4rkPYdG4vYA", "n_qdf8jRWkKYY83X4u3ltQ", "tt1zE5uBKkKqGuX3dq3Y-A",
            "yZZp_nY_sEyfR6BDPFuiDA", "nllwi4FnR0qN7968EsJ07A", "SV3XUncnQU60ozhj9xTRpg",
            "1tkTEWMPbEGKmWItwxy4kQ", "TSqqSaAA-kekbG6ml8yQ6Q"
        };
        // Clearing both the listed flags and Membership.Locked puts the quest back to an unstarted
        // state before it is offered.
        foreach (var flag in flags.Concat(Membership.Locked)) events.RemoveEvent(flag, true);
        // Each flag is added only if missing, so an existing count is left unchanged.
        foreach (var flag in new[] { "ZYzrMi1skUiJ4BgXXQ3sfw", "P2rqNERqN0O1RhkD1ff7_w", "bjVloYMQxk6KXx0gph2A1Q",
                     "altalix.immcov.faction", "altalix.immcov.lexicon.lightmender" })
            if (!CovenantEvents.Has(flag)) CovenantEvents.Add(flag, 1);
        // Q0 and Q1 already handed in
        CovenantEvents.RaiseTo("altalix.immcov.q0.stage", 3);
        CovenantEvents.RaiseTo("altalix.immcov.q1.stage", 4);

        // the quest journal entry has to go before the quest is offered again
        var quests = Player.Inventory.QuestKnowledge;
        // The IsItemLearned guard keeps RemoveItem from running on a save that never had the
        // entry.
        if (quests.IsItemLearned(7011003)) quests.RemoveItem(quests.GetItemFromItemID(7011003));

        // the two skills must be built, and not yet learned
        foreach (var skillId in new[] { -71110, -71112 })
        {
            // This fails if the id has no prefab or the prefab is not a Skill.
            Expect(ResourcesPrefabManager.Instance.GetItemPrefab(skillId) is Skill,
                $"skill {skillId} built");
            var knowledge = Player.Inventory.SkillKnowledge;
            // Unlearning lets the test start without either skill.
            if (knowledge.IsItemLearned(skillId))
                knowledge.RemoveItem(knowledge.GetItemFromItemID(skillId));
        }
        // what the imbue looks like: the status effect icon and the aura the weapon carries
        var decay = ResourcesPrefabManager.Instance.GetEffectPreset(-71111)
            as ImbueEffectPreset;
        // bonus is null when the preset is missing or is not an ImbueEffectPreset, since the as
        // cast gives null.
        var bonus = decay != null
            ? decay.GetComponentsInChildren<WeaponDamage>(true).FirstOrDefault()
            : null;
        Log($"Decay imbue look: status icon '{decay?.ImbueStatusIcon?.name}', " +
            $"FX '{decay?.ImbueFX?.name}'");
        Expect(decay?.ImbueStatusIcon?.name == "tex_men_imbueWeaponDecay",
            "the imbue looks like Greater Decay Imbue");
        bool bonusOk = bonus != null && bonus.OverrideDType == DamageType.Types.Decay
            && bonus.WeaponDamageMult == 1.25f;
        // When no WeaponDamage is found the message says so; otherwise it shows the type,
        // multiplier and first flat damage.
        Expect(bonusOk, $"Decay imbue built: {(bonus == null ? "no WeaponDamage" :
            $"{bonus.OverrideDType} x{bonus.WeaponDamageMult}, " +
            $"+{bonus.Damages?.FirstOrDefault()?.Damage} {bonus.Damages?.FirstOrDefault()?.Type}")}");

        // Removing before adding resets the flag to exactly 1 instead of adding to an existing
        // count.
        CovenantEvents.Remove("HbTd6ustoU-VhQeidJcAEw");
        CovenantEvents.Add("HbTd6ustoU-VhQeidJcAEw", 1);

        var camp = SelfTest.CampMenu("Enmerkar");
        Expect(!AnotherLeashQuest.CanOffer, "not offered right after Q1 (72 h)");
        SelfTest.ExpectVisible(camp);
        AnotherLeashQuest.IgnoreDelay = true;
        SelfTest.ExpectVisible(camp, "Q2 can be offered");
        // Index 0 picks the first choice of the option.
        SelfTest.Walk(camp, "Q2 can be offered", 0);
        Expect(AnotherLeashQuest.Active && AnotherLeashQuest.Tracked && AnotherLeashQuest.Journal.IsKnown,
            "Q2 offered, tracking, in the journal");
        SelfTest.ExpectVisible(camp, "Q2 reminder");
        silver = Player.Inventory.ContainedSilver;
        // Go runs as a coroutine, so Offer ends at once and the scene change comes five seconds
        // later.
        Plugin.Instance.StartCoroutine(Go(Marsh, 0));
        yield break;
    }
}
