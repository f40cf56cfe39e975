/*
 * A command-line test that walks every rally candidate through being quieted and rallied in the
 * wild, then visits each one's home camp. The first gameplay load runs Setup, which resets the
 * rally quest events and grants the preset events and the rune; then Next sends the player to a
 * scene. Each later load starts Run, which picks WildOne or Camp from the shared step counter. The
 * chosen routine ends by calling Next, which loads the following scene, so control moves in a loop
 * of load, check and travel until both phases are done.
 */
using HarmonyLib;
using ImmaculateCovenant.Camp;
using ImmaculateCovenant.Companion;
using ImmaculateCovenant.Rally;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using SideLoader;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace ImmaculateCovenant.Debug
{
    // "--immcov-roamtest": talk to every rally Immaculate — the ones who roam, by dragging them before the player, and
    // the rest by walking to their place in the camp.
    internal static class RoamTest
    {
        /// <summary>
        /// The order drives both phases. Step k travels to Wild[k].Scene, and step Wild.Length + k
        /// goes to the home camp of entry k. With four entries, step 5 revisits "wild.abrassar"'s
        /// camp, since 5 - 4 = 1.
        /// </summary>
        private static readonly (string Id, string Scene)[] Wild =
        {
            ("wild.chersonese", "ChersoneseNewTerrain"),
            ("wild.abrassar", "Abrassar"),
            ("wild.marsh", "HallowedMarshNewTerrain"),
            ("wild.plateau", "AntiqueField_Dungeon2"),
        };

        /// <summary>
        /// It starts at -1 so that the pre-increment in the first Next gives 0.
        /// </summary>
        private static int step = -1;   // [0, wilds) the wild ones; [wilds, 2*wilds) the camps; after that, done

        public static void Init()
        {
            // Without the flag nothing is subscribed, so none of the test runs.
            if (Environment.GetCommandLineArgs().Contains("--immcov-roamtest") == false)
                return;

            SelfTest.Prefix = "immcov-roamtest: ";
            SL.OnGameplayResumedAfterLoading += OnLoaded;
        }

        private static void Log(string s) => SelfTest.Log(s);
        private static void Expect(bool ok, string what) => SelfTest.Expect(ok, what);
        private static Character Player => CharacterManager.Instance.GetFirstLocalCharacter();

        private static bool started;

        private static void OnLoaded()
        {
            // The first resume is the save the game was launched into: it only prepares and
            // travels, with no checks, because step is still -1.
            if (!started) { started = true; Setup(); Next(); return; }

            // The step read by Run is the one whose travel caused this load, since only Next
            // changes it.
            Plugin.Instance.StartCoroutine(Run(SceneManagerHelper.ActiveSceneName));
        }

        private static void Setup()
        {
            var manager = QuestEventManager.Instance;

            foreach (var def in RallyRegistry.All)
            {
                // Clearing every event a definition can set makes each candidate start out neither
                // rallied, hostile nor dead; null ids are skipped.
                foreach (var id in new[] { def.RalliedEvent, def.HostileEvent, def.RefusedEvent, def.KeyEvent, def.KilledEvent, def.DeathEvent })
                    if (id != null) manager.RemoveEvent(id, true);
            }
            manager.RemoveEvent("altalix.immcov.rallied", true);
            foreach (var legacy in new[] { "nllwi4FnR0qN7968EsJ07A", "SV3XUncnQU60ozhj9xTRpg", "1tkTEWMPbEGKmWItwxy4kQ", "TSqqSaAA-kekbG6ml8yQ6Q" })
                manager.RemoveEvent(legacy, true);

            foreach (var id in new[] { "ZYzrMi1skUiJ4BgXXQ3sfw",
                                       "P2rqNERqN0O1RhkD1ff7_w",
                                       "bjVloYMQxk6KXx0gph2A1Q",
                                       "altalix.immcov.faction",
                                       "HbTd6ustoU-VhQeidJcAEw" })
            {
                if (CovenantEvents.Has(id) == false) CovenantEvents.Add(id, 1);
            }

            QuietingRune.Teach(Player);
        }

        private static void Next()
        {
            // Trace with four wilds: -1 becomes 0 and loads Wild[0] at spawn 0; steps 4 to 7 load
            // camp scenes at spawn 1; step 8 only logs done.
            if (++step < Wild.Length)
                Plugin.Instance.StartCoroutine(Go(Wild[step].Scene, 0));
            else if (step < 2 * Wild.Length)
                Plugin.Instance.StartCoroutine(Go(Camps.SceneOf(RallyRegistry.Get(Wild[step - Wild.Length].Id).HomeCamp), 1));
            else
                Log("done");
        }

        private static IEnumerator Go(string scene, int spawn)
        {
            // Real-time seconds, so a paused or scaled timeScale does not stretch the wait.
            yield return new WaitForSecondsRealtime(4f);
            Log($"travel to {scene} spawn {spawn}");
            // Finishing this load raises OnGameplayResumedAfterLoading again, which reaches
            // OnLoaded and then Run.
            NetworkLevelLoader.Instance.LoadLevel(scene, spawn, 1.5f, false);
        }

        private static IEnumerator Run(string scene)
        {
            // Most loads go through StartCoroutine, so an exception in here is the load that does not happen.
            yield return new WaitForSecondsRealtime(5f);   // wait for the population to have spawned

            // A yield cannot sit inside a try with a catch, so the body is built here and then
            // stepped by hand below, with each MoveNext in its own try.
            IEnumerator body = null;
            try
            {
                Player.Invincible = true;   // the test moves the player to where it wants him, and they talk
                Log($"step {step} in {scene}");
                body = step < Wild.Length ? WildOne(RallyRegistry.Get(Wild[step].Id))
                                          : Camp(RallyRegistry.Get(Wild[step - Wild.Length].Id));
            }
            catch (Exception e) { Fail(e); }

            // If building the body threw, body stays null and the loop is skipped.
            while (body != null)
            {
                bool more;
                // A throw at any step ends the run here, before the routine's own Next, so no
                // further scene is loaded.
                try { more = body.MoveNext(); } catch (Exception e) { Fail(e); yield break; }
                if (!more) break;
                yield return body.Current;
            }
        }

        private static void Fail(Exception e)
        {
            // 99 lies past both phases (2 × Wild.Length), so a later Next would only log done.
            step = 99;
            Plugin.Log.LogError($"immcov-roamtest: FAILED {e.Message}{Environment.NewLine}{e.StackTrace}");
        }

        // In front of the player, on the navmesh.
        private static void Near(Character npc)
        {
            // Zeroing y before normalizing keeps the spot level even when the player looks up or
            // down; the spot is 6 units ahead.
            var forward = Player.transform.forward; forward.y = 0;
            var spot = FiCompanion.FootLevel(npc, Player.transform.position + forward.normalized * 6f);
            // This snaps to the nearest navmesh point within 4 units; if there is none, the
            // foot-level spot is kept.
            if (NavMesh.SamplePosition(spot, out var onTheGround, 4f, NavMesh.AllAreas)) spot = onTheGround.position;

            // Facing -forward turns the character toward the player.
            npc.Teleport(spot, Quaternion.LookRotation(-forward.normalized));
            Log($"{npc.name} brought to {spot} (player at {Player.transform.position})");
        }

        /// <summary>
        /// Find returns null when the rig child is missing, and the resulting exception is caught
        /// through Run's Fail.
        /// </summary>
        private static DialogueTree TreeOf(Character npc) =>
            npc.transform.Find("ImmCov_TalkRig").GetComponentInChildren<DialogueTreeController>(true).graph as DialogueTree;

        private static IEnumerator WildOne(RallyCandidate c)
        {
            var npc = RallyWorld.Find(c);
            Expect(npc != null, $"{c.Id}: his character is in {c.Scene} ({(npc != null ? npc.name : "none")})");

            // The squad is only required for roaming candidates.
            var squad = npc.GetComponent<AISquadMember>()?.AISquad;
            if (c.Roaming)
            {
                Expect(squad != null, $"{c.Id}: his camping squad '{squad?.name}'");
                // Activating the camping squad near the player makes the roaming member appear,
                // and Near then places him.
                AISquadManager.Instance.TryActivateCampingSquad(squad, Player);
                yield return new WaitForSecondsRealtime(3f);   // the squad becomes active on the walk, and the member is placed on it
                Near(npc);
            }

            // A height at or below -500 counts as not being in the world.
            Expect(npc.gameObject.activeInHierarchy && npc.IsDead == false && npc.transform.position.y > -500f,
                   $"{c.Id}: he is about, at {npc.transform.position}");
            Rally5Test.StandBefore(npc, 4f);
            yield return new WaitForSecondsRealtime(2.5f);

            Expect(npc.GetComponent<RallyKeeper>() == null, $"{c.Id}: wild, not peaceful");
            // At full health the quieting must be refused with this exact message. Dropping to 30
            // % of ActiveMaxHealth, for example 90 of 300, must then let it succeed.
            Expect(Rally5Test.Quiet(npc) == "The leash pulls too hard. Weaken it first.", $"{c.Id}: Quiet while healthy: weaken it first");

            npc.Stats.SetHealth(npc.Stats.ActiveMaxHealth * 0.3f);
            Expect(Rally5Test.Quiet(npc) == null, $"{c.Id}: Quiet at 30 %: quieted");

            yield return new WaitForSecondsRealtime(1f);
            var keeper = npc.GetComponent<RallyKeeper>();
            // One second later the keeper must exist and hold him quieted, frozen and invincible,
            // with the status applied.
            Expect(keeper != null && keeper.Quieted && keeper.Frozen && npc.Invincible && npc.StatusEffectMngr.HasStatusEffect("Quieted"),
                   $"{c.Id}: standing still, unkillable, Quieted");

            // First throws if no argument carries the winner's id; the throw reaches Fail.
            var winner = RallyDialogue.Winner(c);
            var lines = Rally5Test.Talk(TreeOf(npc), "Some of your kind are gathering. Immaculates who want to be free of the leash — together.",
                                       RallyDialogue.Arguments.First(a => a.Id == winner).Text);
            Expect(lines.First() == "...It is quiet. Why is it quiet?" && c.Rallied, $"{c.Id}: {winner} wins him over");

            yield return new WaitForSecondsRealtime(2.5f);   // rallied.<id> runs one frame after the flags
            if (c.Roaming)
            {
                // After rallying, the roaming squad must be inactive and out of the special squads
                // in play, with the member still alive.
                Expect(squad.gameObject.activeSelf == false
                       && AISquadManager.Instance.m_specialSquadInPlay.Contains(squad) == false
                       && npc.IsDead == false, $"{c.Id}: his squad goes back to the reserve");

                // Activating the squad again gives a fresh member, who must come back wild and
                // unquieted.
                AISquadManager.Instance.TryActivateCampingSquad(squad, Player);
                yield return new WaitForSecondsRealtime(4f);
                Near(npc);
                yield return new WaitForSecondsRealtime(1f);
                Expect(npc.gameObject.activeInHierarchy
                       && npc.GetComponent<RallyKeeper>() == null
                       && npc.StatusEffectMngr.HasStatusEffect("Quieted") == false,
                       $"{c.Id}: respawned by the game, wild again");

                Rally5Test.StandBefore(npc, 4f);
                npc.Stats.SetHealth(npc.Stats.ActiveMaxHealth * 0.3f);
                Expect(Rally5Test.Quiet(npc) == null, $"{c.Id}: the respawned one can be quieted");

                var talk = Rally5Test.Talk(TreeOf(npc));   // he calls the player "human"
                // The respawned one must refuse with the leave line and never offer the recruiting
                // line.
                Expect(talk.Contains("Leave me, human...") && talk.Contains("Together. Humans say that word, and then they bring nets.") == false, $"{c.Id}: but not recruited again");

                yield return new WaitForSecondsRealtime(2.5f);
                Expect(npc.gameObject.activeInHierarchy && npc.GetComponent<RallyKeeper>()?.Quieted == true, $"{c.Id}: he stays, quieted");

                // Ending the quiet must remove the keeper and restore targeting of the player,
                // killability and the missing status.
                npc.GetComponent<RallyKeeper>().EndQuiet("test: the rune wore off");
                yield return new WaitForSecondsRealtime(1f);
                Expect(npc.GetComponent<RallyKeeper>() == null
                       && npc.TargetingSystem.TargetableFactions.Contains(Character.Factions.Player)
                       && npc.Invincible == false
                       && npc.StatusEffectMngr.HasStatusEffect("Quieted") == false,
                       $"{c.Id}: when it wears off, wild again (targets the player, killable, no status)");

                // Health goes to 0 before Die, and the test then checks that the respawn can be
                // killed.
                npc.Stats.SetHealth(0);
                npc.Die(Vector3.zero, false);
                yield return new WaitForSecondsRealtime(1f);
                Expect(npc.IsDead, $"{c.Id}: the respawned one can be killed");
            }
            else
            {
                // A candidate who does not roam must leave the wild scene once rallied.
                Expect(npc.gameObject.activeInHierarchy == false, $"{c.Id}: he leaves for the camp");
            }

            // This is reached only if every step above ran without throwing.
            Next();
        }

        private static IEnumerator Camp(RallyCandidate c)
        {
            yield return new WaitForSecondsRealtime(2f);   // the member is activated on its first frame

            var npc = RallyCamp.Find(c);
            Expect(npc != null, $"{c.Id} waits in the {c.HomeCamp} camp");
            // When no mesh name starts with the prefix, the interpolated name is empty.
            Log($"camp: {c.Id} at {npc.transform.position}, body '{npc.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r => r.sharedMesh != null && r.sharedMesh.name.StartsWith("mdl_cha_Immaculate"))?.sharedMesh.name}'");
            // Only Sword builds are checked for their mesh and for the absence of runes.
            if (c.Build == "Sword")
                Expect(npc.GetComponentsInChildren<SkinnedMeshRenderer>(true).Any(r => r.sharedMesh != null && r.sharedMesh.name == "mdl_cha_ImmaculateSword") && RunedLook.Has(npc) == false, $"{c.Id}: a Sword-build body, without the Runed Immaculate's runes");

            var lines = Rally5Test.Talk(TreeOf(npc));
            // Exactly one camp line is expected.
            Expect(lines.Count == 1, $"{c.Id}: his camp line '{lines.FirstOrDefault()}'");
            Rally5Test.ExpectJournal($"{Camps.RegionName(c.HomeCamp)} camp: 1 Immaculate");

            // This moves on to the next camp, or logs done after the last one.
            Next();
        }
    }
}
