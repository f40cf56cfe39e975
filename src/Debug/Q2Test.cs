/*
 * Drives the second quest end to end as a self-test, one stage per scene load. Each call of
 * OnLoaded either does the first travel to the Enmerkar scene or starts Run. Run protects and
 * heals the player, bumps the shared step counter and picks the stage coroutine for that step.
 * Each stage checks quest state with Expect and usually ends by starting Go toward the next scene,
 * so the following load runs the next step. Fail pushes step out of range so no later load runs a
 * stage; started, step and silver are the only state shared between loads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using SideLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace ImmaculateCovenant.Debug
{
    // Q2 end to end (--immcov-q2test): the offer after Q1, the hidden camp in Dead Roots,
    // Kevin outside with "What's in the jar?", the report at Enmerkar, both skills with
    // their own icons (SideLoader pack) and their corruption.
    internal static partial class Q2Test
    {
        /// <summary>
        /// Scene name of the marsh: DeadRoots looks for the door whose area loads this scene and
        /// sends the player there.
        /// </summary>
        const string Marsh = "HallowedMarshNewTerrain";
        static bool started;
        /// <summary>
        /// Counts loads after the first one; 1 to 5 choose a stage, any other value (such as the 99
        /// set by Fail) runs nothing.
        /// </summary>
        static int step;
        /// <summary>
        /// Report expects the purse to hold at least 50 more than this value once the quest is
        /// handed in.
        /// </summary>
        static float silver;

        static void Log(string s) => SelfTest.Log(s);
        static void Expect(bool ok, string what) => SelfTest.Expect(ok, what);
        static Character Player => CharacterManager.Instance.GetFirstLocalCharacter();

        static void OnLoaded()
        {
            // The first call only travels and leaves step at 0, so step 1 runs on the load that
            // follows this trip.
            if (!started) { started = true; Plugin.Instance.StartCoroutine(Go(Camps.SceneOf("Enmerkar"), 7)); return; }
            Plugin.Instance.StartCoroutine(Run(SceneManagerHelper.ActiveSceneName));
        }

        static IEnumerator Run(string scene)
        {
            // Real-time wait, so it still runs out if the game's time scale is paused or slowed,
            // and the scene has settled before anything is touched.
            yield return new WaitForSecondsRealtime(5f);
            IEnumerator body = null;
            try
            {
                // If this throws, for example with no local character yet, Fail runs and body
                // stays null, so the loop below is skipped.
                Player.Invincible = true;
                Player.Stats.SetHealth(Player.Stats.ActiveMaxHealth);
                step++;
                Log($"step {step} in {scene}");

                // For example, the fifth counted load gives step 5 and runs Report; a sixth load
                // gives 6 and null, so the run ends at once.
                body = step switch
                {
                    1 => Offer(),
                    2 => MarshArrival(),
                    3 => DeadRoots(),
                    4 => KevinOutside(),
                    5 => Report(),
                    _ => null,
                };
            }
            catch (Exception e) { Fail(e); }
            // The stage is stepped by hand because C# does not allow yield return inside a try
            // block that has a catch, and each MoveNext must be guarded so a throw in a stage
            // reaches Fail.
            while (body != null)
            {
                bool more;
                try { more = body.MoveNext(); }
                catch (Exception e) { Fail(e); yield break; }
                if (!more) break;
                // Passing Current on lets Unity honour the stage's own WaitForSecondsRealtime
                // values.
                yield return body.Current;
            }
        }

        static void Fail(Exception e)
        {
            // 99 matches no stage in Run, so every later load only logs and stops.
            step = 99;
            Plugin.Log.LogError("immcov-q2test: FAILED " + e.Message + Environment.NewLine + e.StackTrace);
        }

        static IEnumerator MarshArrival()
        {
            Expect(Quests.AnotherLeashQuest.PurifierKnown, "Purifier handed over in the marsh");
            Expect(CovenantEvents.Has("ATdhTrxJJkO4rkPYdG4vYA"), "Purifier_HuntClues set");
            // Step 2 only checks the marsh hand-over and moves on; the dungeon load runs step 3.
            Plugin.Instance.StartCoroutine(Go("Hallowed_Dungeon7", 0));
            yield break;
        }

        static IEnumerator DeadRoots()
        {
            yield return new WaitForSecondsRealtime(2f);

            Expect(CovenantEvents.Has("yZZp_nY_sEyfR6BDPFuiDA"), "Dead Roots' scene tree marked the hidden camp (Purifier_HiddenCamp)");
            // Checked before any notes are added, so it shows the gate is closed at the starting
            // count.
            Expect(!Quests.AnotherLeashWorld.KevinCanAppear, "no Kevin with fewer than 3 clues");

            // 3 notes open Kevin.
            CovenantEvents.Add("q--_LPc6JEeCyRUjVQSgAA", 3);
            Expect(Quests.AnotherLeashWorld.KevinCanAppear, "3 clues: Kevin can appear");

            // Leaving through the door to the marsh starts the quest as if
            // the Immaculate had told it.
            QuestEventManager.Instance.RemoveEvent("altalix.immcov.q2.stage", true);
            QuestEventManager.Instance.RemoveEvent("altalix.immcov.q2.tracked", true);
            // Removing before adding leaves the event at exactly 1; Add adds to an existing count,
            // as the notes go from 2 to 5 in Report.
            CovenantEvents.Remove("HbTd6ustoU-VhQeidJcAEw");
            CovenantEvents.Add("HbTd6ustoU-VhQeidJcAEw", 1);
            // With the delay honoured the 72 h rule holds, so CanOffer stays false and only the
            // catch-up path through the door can start the quest.
            Quests.AnotherLeashQuest.IgnoreDelay = false;
            Expect(!Quests.AnotherLeashQuest.Active && !Quests.AnotherLeashQuest.CanOffer
                && Quests.AnotherLeashQuest.CanCatchUp, "Q2 not offered yet (72 h not passed), but the notes allow the catch-up");

            // The door leading to the marsh.
            InteractionSwitchArea door = Object.FindObjectsOfType<InteractionSwitchArea>()
                .FirstOrDefault(s => AreaManager.Instance.GetArea(s.Area)?.SceneName == Marsh);
            // If no door matches, door.name on the next line throws and Run sends the exception to
            // Fail.
            Expect(door != null, "a door of Dead Roots leads to the marsh");
            Log($"leaving by '{door.name}'");
            Player.Teleport(door.transform.position, Player.transform.rotation);
            yield return new WaitForSecondsRealtime(1f);
            // OnActivate is found through reflection; an exception raised inside it arrives
            // wrapped in TargetInvocationException and is dropped, so the checks below decide the
            // result.
            try { AccessTools.Method(typeof(InteractionSwitchArea), "OnActivate").Invoke(door, null); }
            catch (global::System.Reflection.TargetInvocationException) { }
            Expect(Quests.AnotherLeashQuest.Active && Quests.AnotherLeashQuest.Tracked
                && Quests.AnotherLeashQuest.Journal.IsKnown, "leaving with 3 notes started Q2 as if the Immaculate had told it (tracking, journal)");
            Expect(Quests.AnotherLeashWorld.KevinWaiting, "Kevin waits outside");
            // Travels through the door's own spawn point; that load runs step 4.
            Plugin.Instance.StartCoroutine(Go(Marsh, door.SpawnPoint));
        }

        static IEnumerator KevinOutside()
        {
            // Three seconds for Kevin's encounter to place him and open his dialogue.
            yield return new WaitForSecondsRealtime(3f);
            Character kevin = Quests.AnotherLeashWorld.KevinEncounter.Kevin;
            Expect(kevin != null, "Kevin stands outside Dead Roots");
            Log($"Kevin at {Vector3.Distance(kevin.transform.position, Player.transform.position):0.0} m");
            Expect(Player.CharacterUI.IsDialogueInProgress, "he speaks first");
            Expect(Quests.AnotherLeashQuest.KevinMet, "Kevin met");
            // Closes his opening line so the test can walk the dialogue tree itself.
            Player.CharacterUI.DialoguePanel.Hide();

            yield return new WaitForSecondsRealtime(1f);
            DialogueTreeExt tree = Quests.AnotherLeashDialogue.Kevin();
            // First throws if no choice offers this text, which ends the run through Fail.
            var jar = tree.allNodes.OfType<MultipleChoiceNodeExt>().First(n => n.availableChoices
                .Any(c => c.statement.text == "What's in the jar?"));
            SelfTest.Walk(tree, jar, null, 0, 0, 1, 0, 2);
            Expect(Quests.AnotherLeashQuest.FactBlood && Quests.AnotherLeashQuest.FactLevant, "both facts learned");
            Expect(!Quests.AnotherLeashQuest.CanFinish && Quests.AnotherLeashQuest.CanFinishEarly && !Quests.AnotherLeashQuest.Reminder,
                "Purifier runs, 3 notes: the report can be given now, or the player goes back for more");

            // Out of range: Kevin is gone.
            Player.Teleport(Companion.FiCompanion.FootLevel(Player, Player.transform.position + Player.transform.forward * -40f),
                Player.transform.rotation);
            // After the 40 m jump backwards, two seconds let the encounter notice the distance and
            // remove Kevin.
            yield return new WaitForSecondsRealtime(2f);
            Expect(Quests.AnotherLeashWorld.KevinEncounter.Kevin == null, "Kevin is gone once the player walks away");

            // Back to Enmerkar at spawn 7; that load runs step 5.
            Plugin.Instance.StartCoroutine(Go(Camps.SceneOf("Enmerkar"), 7));
        }

        static IEnumerator Report()
        {
            yield return new WaitForSecondsRealtime(1f);
            // Diagnostics only: names of every active dialogue controller and its graph, of which
            // at most 30 are logged.
            List<string> controllers = Object.FindObjectsOfType<DialogueTreeController>()
                .Select(c => c.name + ":" + c.graph?.name).ToList();
            Log($"ImmaculateDead {CovenantEvents.Has("MTRMDD0o0UGhfrQ4-pRNYw")}, locked flags set: "
                + string.Join(",", Membership.Locked.Where(CovenantEvents.Has))
                + $"; {controllers.Count} active controllers: " + string.Join(" | ", controllers.Take(30)));

            MultipleChoiceNodeExt menu = SelfTest.CampMenu("Enmerkar");

            // Returning early: the player goes back to Dead Roots and the quest goes on.
            SelfTest.ExpectVisible(menu, "Q2 can finish early");
            // Takes the first choice, going back to Dead Roots, which must leave the quest
            // running.
            SelfTest.Walk(menu, "Q2 can finish early", 0);
            Expect(Quests.AnotherLeashQuest.Active, "'I'll go back to Dead Roots': Q2 goes on");
            CovenantEvents.Remove("q--_LPc6JEeCyRUjVQSgAA");
            // Two notes: neither finish choice should show, only the reminder.
            CovenantEvents.Add("q--_LPc6JEeCyRUjVQSgAA", 2);
            SelfTest.ExpectVisible(menu, "Q2 reminder");
            CovenantEvents.Add("q--_LPc6JEeCyRUjVQSgAA", 3);
            // 2 + 3 = 5 notes, while the Purifier quest is still open.
            Expect(Quests.AnotherLeashQuest.Clues == 5 && !Quests.AnotherLeashQuest.PurifierOver, "5 notes, Purifier still running");
            SelfTest.ExpectVisible(menu, "Q2 can finish");

            // The Purifier solved, with 3 notes.
            CovenantEvents.Remove("q--_LPc6JEeCyRUjVQSgAA");
            CovenantEvents.Add("q--_LPc6JEeCyRUjVQSgAA", 3);
            // From here the Purifier is marked over: one event is set and its progress item in
            // quest knowledge is flagged completed.
            CovenantEvents.Add("n_qdf8jRWkKYY83X4u3ltQ", 1);
            QuestProgress progress = Player.Inventory.QuestKnowledge.GetItemFromItemID(7011003)?.GetComponent<QuestProgress>();
            progress?.SetIsCompleted(true);
            Expect(Quests.AnotherLeashQuest.PurifierOver && Quests.AnotherLeashQuest.PurifierSucceeded, "Purifier solved");
            SelfTest.ExpectVisible(menu, "Q2 can finish");
            CovenantEvents.Remove("q--_LPc6JEeCyRUjVQSgAA");
            CovenantEvents.Add("q--_LPc6JEeCyRUjVQSgAA", 2);
            Expect(!Quests.AnotherLeashQuest.EnoughClues && Quests.AnotherLeashQuest.WouldFail, "2 notes: no skill, Q2 would fail");
            // 2 + 1 = 3 notes, the count at which the skill and success are granted.
            CovenantEvents.Add("q--_LPc6JEeCyRUjVQSgAA", 1);
            Expect(Quests.AnotherLeashQuest.EnoughClues && !Quests.AnotherLeashQuest.WouldFail, "3 notes and Kevin met: skill, success");
            SelfTest.Walk(menu, "Q2 can finish", 0, 0, 0, 0);
            // Waits for the hand-in's rewards and journal update before checking them.
            yield return new WaitForSecondsRealtime(2f);

            Expect(CovenantEvents.Has("Wl08NWMJokemPVfTEyT3UA") && Quests.AnotherLeashQuest.Stage == 2
                && Quests.AnotherLeashQuest.Journal.IsCompleted, "Q2 completed");
            Expect(Player.Inventory.SkillKnowledge.IsItemLearned(-71110), "Infuse Decay learned");
            Expect(!CovenantEvents.Has("altalix.immcov.q2.failed"), "Q2 succeeded");
            Expect(Player.Inventory.ContainedSilver >= silver + 50f, $"silver {silver} -> {Player.Inventory.ContainedSilver}");
            Expect(Player.Inventory.ItemCount(3000202) > 0 && Player.Inventory.ItemCount(4300160) > 0,
                "Elite Desert Tunic and Weather Defense Potion received");
            Expect(Player.Inventory.ItemCount(-71105) > 0, "the Corrupted Lexicon came back");
            SelfTest.ExpectVisible(menu);

            // Grants the second skill directly instead of through dialogue.
            Player.Inventory.ReceiveSkillReward(-71112);
            yield return new WaitForSecondsRealtime(1f);
            PlayerCharacterStats stats = Player.PlayerStats;
            var balance = Player.Inventory.SkillKnowledge.GetItemFromItemID(-71112) as Skill;
            Expect(balance != null, "Immaculate Balance learned");

            // Under 10 % Immaculate Balance is refused, at 20 % it is allowed.
            stats.AffectCorruptionLevel(-1000f, false);
            // The -1000 step brings corruption down so that +50 lands at 50; the test reads 50 as
            // 5 % and, after +150, 200 as 20 %, i.e. 10 points per percent.
            stats.AffectCorruptionLevel(50f, false);
            Expect(!balance.HasAllRequirements(false), "Immaculate Balance refused under 10 % Corruption");
            stats.AffectCorruptionLevel(150f, false);
            Expect(balance.HasAllRequirements(false), "Immaculate Balance allowed at 20 % Corruption");

            float burnt = 30f;
            // Burnt health is set through its private field so the log after the cast can show
            // what happened to it.
            Traverse.Create(Player.Stats).Field("m_burntHealth").SetValue(burnt);
            balance.TryQuickSlotUse();
            yield return new WaitForSecondsRealtime(4f);
            Log($"Balance cast: corruption {stats.Corruption:0} (was 200), burnt health {Player.Stats.BurntHealth:0} (was {burnt})");
            // 200 - 100 = 100, the 10 % the skill is expected to remove.
            Expect(Mathf.Abs(stats.Corruption - 100f) < 1f, "Immaculate Balance removed 10 % Corruption");

            var infuse = Player.Inventory.SkillKnowledge.GetItemFromItemID(-71110) as Skill;
            Log($"icons: Infuse Decay '{infuse.ItemIcon?.name}' {infuse.ItemIcon?.texture?.width}x{infuse.ItemIcon?.texture?.height}, " +
                $"Immaculate Balance '{balance.ItemIcon?.name}' {balance.ItemIcon?.texture?.width}x{balance.ItemIcon?.texture?.height}");
            // Both sprites are expected to carry the name "icon", which the test takes as the sign
            // of the SideLoader pack's icons.
            Expect(infuse.ItemIcon?.name == "icon" && balance.ItemIcon?.name == "icon",
                "both skills show their own icon (SideLoader pack)");

            // Infuse Decay needs a melee weapon in hand.
            Weapon weapon = Player.CurrentWeapon;
            // Without a melee weapon the cast is only logged and no Expect is made, so the run
            // does not fail for it.
            if (weapon == null || !(weapon is MeleeWeapon))
            {
                Log("no melee weapon in hand ('" + weapon?.Name + "'): Infuse Decay not cast");
            }
            else
            {
                // The weapon is drawn first and given 1.5 s, since the skill needs it in hand.
                if (Player.Sheathed)
                    Player.SheatheInput();
                yield return new WaitForSecondsRealtime(1.5f);
                infuse.TryQuickSlotUse();
                yield return new WaitForSecondsRealtime(4f);
                // Counts as imbued only when the first imbue's effect preset is -71111.
                bool imbued = weapon.Imbued && weapon.FirstImbue?.ImbuedEffectPrefab?.PresetID == -71111;
                Log($"Infuse Decay cast with '{weapon.Name}': imbue {weapon.FirstImbue?.ImbuedEffectPrefab?.PresetID}, corruption {stats.Corruption:0}");
                Expect(imbued, "Infuse Decay imbues the weapon");
                // 100 + 80 = 180, the 8 % the cast is expected to add on top of the level left by
                // Immaculate Balance.
                Expect(Mathf.Abs(stats.Corruption - 180f) < 1f, "Infuse Decay added 8 % Corruption");
            }
            Log("done");
        }
    }
}
