/*
 * Runs a scripted in-game walkthrough of the quest, but only when a command-line flag is present,
 * and records each outcome through SelfTest's Expect and Log. Every finished level load raises
 * OnLoaded. The first load only travels to a starting scene, and each later load runs the next
 * numbered step through Run. Steps 2 to 5 end by starting Go toward the next scene, so the step
 * counter, the departure time and the silver snapshot live in static fields that carry across
 * loads. Any exception sets the counter to 99, so no later load runs a step body.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using ImmaculateCovenant.Companion;
using ImmaculateCovenant.Quests;
using HarmonyLib;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using SideLoader;
using UnityEngine;

namespace ImmaculateCovenant.Debug
{
    /// <summary>The whole of Q1, end to end, driven in the game itself: the departure from the camp,
    /// arriving outside with the companion, his words at each place and the passives they teach,
    /// Burac at the Cierzo gate, Zephyrien's challenge spawning him hostile and his defeat leaving him
    /// seated and the vanilla event unset, the Ley Line, and the report at Enmerkar.
    /// Started with `--immcov-q1test`.</summary>
    internal static class Q1Test
    {
        /// <summary>
        /// Set on the first load so that only that load travels instead of running a step.
        /// </summary>
        private static bool started;
        /// <summary>
        /// Incremented at the start of each Run, so steps 1 to 6 pick a body. Any other value, such
        /// as the 99 set by Fail, picks none.
        /// </summary>
        private static int step;
        /// <summary>
        /// Game time taken just before the camp menu is walked. Outside prints the difference times
        /// 60 as minutes, so the difference is read as hours.
        /// </summary>
        private static double departedAt;
        /// <summary>
        /// Silver counted in Conflux before the last trip. Return expects at least 50 more than
        /// this.
        /// </summary>
        private static float silver;

        public static void Init()
        {
            // Without the flag no handler is hooked, so none of the steps ever run.
            if (!Environment.GetCommandLineArgs().Contains("--immcov-q1test")) return;
            SelfTest.Prefix = "immcov-q1test: ";
            // From here on each completed load drives the test one step further.
            SL.OnGameplayResumedAfterLoading += OnLoaded;
        }

        private static void Log(string s) => SelfTest.Log(s);

        private static void Expect(bool ok, string what) => SelfTest.Expect(ok, what);

        private static Character Player => CharacterManager.Instance.GetFirstLocalCharacter();

        private static void OnLoaded()
        {
            if (!started)
            {
                started = true;
                // The first load does not count as a step: it only sends the player to spawn 9 of
                // that scene.
                Plugin.Instance.StartCoroutine(Go("ChersoneseDungeonsSmall", 9));
            }
            else
                Plugin.Instance.StartCoroutine(Run(SceneManagerHelper.ActiveSceneName));
        }

        private static IEnumerator Go(string scene, int spawn)
        {
            // Real-time waits ignore Time.timeScale, so the delay still elapses if the game is
            // paused.
            yield return new WaitForSecondsRealtime(5f);
            Log($"travel to {scene} spawn {spawn}");
            NetworkLevelLoader.Instance.LoadLevel(scene, spawn, 1.5f, false);
        }

        /// <summary>
        /// Steps the body by hand because C# forbids yield return inside a try block that has a
        /// catch clause. Calling MoveNext inside the try catches exceptions thrown by the body's
        /// code between its yields.
        /// </summary>
        private static IEnumerator Run(string scene)
        {
            yield return new WaitForSecondsRealtime(5f);
            IEnumerator body = null;
            try
            {
                // The counter rises before the body is chosen. If creating the body throws, Fail
                // has already moved the counter to 99.
                step++;
                Log($"step {step} in {scene}");
                body = step switch
                {
                    1 => Departure(),
                    2 => Outside(),
                    3 => HermitHouse(),
                    4 => HolyMissionPath(),
                    5 => Conflux(),
                    6 => Return(),
                    _ => null,
                };
            }
            catch (Exception e)
            {
                Fail(e);
            }
            // A null body, from an unknown step or a failed creation, ends this coroutine at once.
            while (body != null)
            {
                bool more;
                try
                {
                    more = body.MoveNext();
                }
                catch (Exception e)
                {
                    Fail(e);
                    // Stops after a failure. With step at 99, later loads select no body either.
                    yield break;
                }
                if (!more) break;
                yield return body.Current;
            }
        }

        private static void Fail(Exception e)
        {
            // 99 falls to the null case of the switch in Run, so the test stays stopped on every
            // later load.
            step = 99;
            Plugin.Log.LogError("immcov-q1test: FAILED " + e.Message + Environment.NewLine + e.StackTrace);
        }

        private static void MovePlayer(Vector3 to)
        {
            var player = Player;
            // Each character is placed at the height FiCompanion.FootLevel computes for it. The
            // companion goes 2 units along world X from the player's target.
            player.Teleport(FiCompanion.FootLevel(player, to), player.transform.rotation);
            if (FiCompanion.Current != null)
                FiCompanion.Current.Teleport(FiCompanion.FootLevel(FiCompanion.Current, to + Vector3.right * 2f), player.transform.rotation);
        }

        private static MultipleChoiceNodeExt CompanionMenu()
        {
            // The rig is found by child name. Expect only records a miss, so a null rig then
            // throws on the next line, and Run catches that as a failure.
            var rig = FiCompanion.Current.transform.Find("ImmCov_TalkRig");
            Expect(rig != null, "the companion carries a talk rig");
            // The companion's menu is the multiple-choice node that offers "About this place...".
            // First throws if no node offers it.
            return rig.GetComponentInChildren<DialogueTreeController>(true).graph.allNodes.OfType<MultipleChoiceNodeExt>()
                .First(n => n.availableChoices.Any(c => c.statement.text == "About this place..."));
        }

        /// <summary>
        /// Runs the conversation as two SelfTest.Walk calls. The first starts at the tree's prime
        /// node and passes the menu node. The second starts at the target of the chosen choice's
        /// out-connection and passes the indices in `then`.
        /// </summary>
        private static void TalkMenu(int choice, params int[] then)
        {
            var menu = CompanionMenu();
            var tree = (DialogueTree)menu.graph;
            // The choice index must lie within availableChoices. An index out of range throws, and
            // Run catches it.
            Expect(SelfTest.Check(menu.availableChoices[choice]), $"choice '{menu.availableChoices[choice].statement.text}' available");
            SelfTest.Walk(tree, tree.primeNode, menu);
            SelfTest.Walk(tree, menu.outConnections[choice].targetNode, menu, then);
        }

        private static IEnumerator Departure()
        {
            // Start from a clean slate: clear every event the quest reads or writes.
            var manager = QuestEventManager.Instance;
            // Besides the listed ids, the reset also clears every place event and each id in
            // Membership.Locked.
            foreach (var id in new[] { "altalix.immcov.q1.stage", "altalix.immcov.q1.companion", "altalix.immcov.q1.failed",
                "HbTd6ustoU-VhQeidJcAEw", "altalix.immcov.q1.vital.health", "altalix.immcov.q1.vital.stamina",
                "altalix.immcov.q1.vital.mana", "altalix.immcov.q1.zephyrien", "altalix.immcov.lexicon.corrupted",
                "MTRMDD0o0UGhfrQ4-pRNYw", "nllwi4FnR0qN7968EsJ07A", "SV3XUncnQU60ozhj9xTRpg", "1tkTEWMPbEGKmWItwxy4kQ",
                "TSqqSaAA-kekbG6ml8yQ6Q" }
                .Concat(TwoHeartsPlaces.All.Select(p => p.Event)).Concat(Membership.Locked))
                manager.RemoveEvent(id, true);
            // The events the quest needs before it can start.
            foreach (var id in new[] { "ZYzrMi1skUiJ4BgXXQ3sfw", "P2rqNERqN0O1RhkD1ff7_w", "bjVloYMQxk6KXx0gph2A1Q", "altalix.immcov.faction", "altalix.immcov.lexicon.lightmender" })
                if (!CovenantEvents.Has(id)) CovenantEvents.Add(id, 1);
            CovenantEvents.RaiseTo("altalix.immcov.q0.stage", 3);
            // The quest starts only after the prerequisite events and the q0 stage are in place.
            TwoHeartsQuest.Start();

            // The three ids must resolve to Skill prefabs. The next check only requires the
            // Lexicon item to exist.
            foreach (int id in new[] { -71106, -71107, -71108 })
                Expect(ResourcesPrefabManager.Instance.GetItemPrefab(id) is Skill, $"passive {id} built");
            Expect(ResourcesPrefabManager.Instance.GetItemPrefab(-71105) != null, "Corrupted Lexicon built");

            MovePlayer(new Vector3(2403f, 0f, 9f)); // Cierzo's camp
            // Waits a second after the teleport before the camp menu is read.
            yield return new WaitForSecondsRealtime(1f);
            var menu = SelfTest.CampMenu("Chersonese");
            SelfTest.ExpectVisible(menu, "Q1 can depart");
            // Taken right before the walk so that Outside measures only the departure itself.
            departedAt = EnvironmentConditions.GameTime;
            SelfTest.Walk(menu, "Q1 can depart", 0);
            Expect(TwoHeartsQuest.Travelling, "Q1 stage 2, together");
        }

        private static IEnumerator Outside()
        {
            var quick = EnvironmentConditions.GameTime - departedAt;
            // For example, a gap of 0.25 prints 15 min and passes, while 0.5 or more fails.
            Expect(quick < 0.5, $"no time spent leaving the camp ({quick * 60:0} min)");

            var arrived = new Vector3(1052.9f, 30.3f, 1295.6f); // the cave's exit
            // The player must be within 15 m of the expected exit point.
            Expect(Vector3.Distance(Player.transform.position, arrived) < 15f,
                $"arrived at the cave's exit ({Vector3.Distance(Player.transform.position, arrived):0} m)");
            Expect(FiCompanion.Current != null, "the Immaculate walks beside the player");

            CompanionMenu();                                                     // lazy build
            TalkMenu(1);                                                         // about this place...
            TalkMenu(2);

            // Read before the wreck talk. For example, 100 must reach at least 104.9 afterwards.
            var maxHealth = Player.Stats.MaxHealth;
            // The player is placed 10 and 20 units off the wreck's centre, then given 3 s for the
            // place to register as pending.
            MovePlayer(TwoHeartsPlaces.Wreck.Center + new Vector3(10f, 0f, 20f));
            yield return new WaitForSecondsRealtime(3f);
            Expect(ReferenceEquals(TwoHeartsPlaces.Pending(), TwoHeartsPlaces.Wreck), "the wreck is pending");
            // Picks menu choice 0, then answers the next choice with index 0.
            TalkMenu(0, new[] { 0 });

            yield return new WaitForSecondsRealtime(1f);
            Expect(TwoHeartsPlaces.Wreck.Done && TwoHeartsBonuses.Acquired(TwoHeartsBonuses.Vital.Health),
                "health talked about at the wreck");
            Expect(Player.Inventory.SkillKnowledge.IsItemLearned(-71106), "health passive learned");
            Expect(Player.Stats.MaxHealth >= maxHealth + 4.9f, $"max health {maxHealth:0} -> {Player.Stats.MaxHealth:0}");

            // Every gate out of the region is refused.
            foreach (var gate in new[] { "1_AreaSwitchHallowedMarsh", "2_AreaSwitchEmerkar", "0_AreaSwitchCierzo" })
            {
                // Traverse calls OnActivate by reflection on the switch with that exact name.
                // First throws if no switch has it.
                Traverse.Create(UnityEngine.Object.FindObjectsOfType<InteractionSwitchArea>().First(s => s.name == gate))
                    .Method("OnActivate").GetValue();
                yield return new WaitForSecondsRealtime(2f);
                // An unchanged scene name is the sign that the gate refused passage.
                Expect(SceneManagerHelper.ActiveSceneName == "ChersoneseNewTerrain", $"{gate} refused");
                // Closes the dialogue panel before the next gate is tried.
                Player.CharacterUI.DialoguePanel.Hide();
            }
            Expect(CharacterManager.Instance.GetCharacter("altalix.immcov.burac") != null, "Burac stands at the Cierzo gate");

            // Started as a separate coroutine, so this step finishes and the next load runs
            // HermitHouse.
            Plugin.Instance.StartCoroutine(Go("ChersoneseDungeonsSmall", 8));
        }

        private static IEnumerator HermitHouse()
        {
            yield return new WaitForSecondsRealtime(1f);
            Expect(FiCompanion.Current != null, "he followed into the Hermit's House");
            MovePlayer(new Vector3(2101f, 0f, 7f));
            yield return new WaitForSecondsRealtime(2f);
            // Waits 2 s after the teleport so the place can register as pending.
            Expect(ReferenceEquals(TwoHeartsPlaces.Pending(), TwoHeartsPlaces.Hermit), "the Hermit's House is pending");
            TalkMenu(0);
            Expect(TwoHeartsBonuses.Acquired(TwoHeartsBonuses.Vital.Stamina) && Player.Inventory.SkillKnowledge.IsItemLearned(-71107),
                "stamina talked about with Adalbert and Agatha, passive learned");
            Expect(TwoHeartsPlaces.ReadyForLeyLine, "ready for the Ley Line");
            // The last step to check the place pending. After the Hermit's House, the Ley Line
            // must be ready.
            Plugin.Instance.StartCoroutine(Go("Chersonese_Dungeon4_HolyMission", 0));
        }

        private static IEnumerator HolyMissionPath()
        {
            // Zephyrien, static, in the entrance hall.
            GameObject staticBody = null;
            // Polls up to 20 times, 0.5 s apart, which is at most about 10 s. FindObjectsOfTypeAll
            // also returns inactive objects, so the search is limited to the active scene.
            for (int i = 0; i < 20 && (staticBody == null || !staticBody.activeInHierarchy); i++)
            {
                staticBody = Resources.FindObjectsOfTypeAll<Transform>()
                    .FirstOrDefault(t => t.name == "UNPC_ZephyrienA" && t.gameObject.scene.name == SceneManagerHelper.ActiveSceneName)?.gameObject;
                yield return new WaitForSecondsRealtime(0.5f);
            }
            Expect(staticBody != null && staticBody.activeInHierarchy, "Zephyrien waits, static, in the entrance hall");
            // Looks up the fighting body by its UID. It must be absent or inactive before the
            // challenge.
            var zeph = CharacterManager.Instance.GetCharacter("XVuyIaCAVkatv89kId9Uqw");
            Expect(zeph == null || !zeph.gameObject.activeInHierarchy, "his fighting body is not out before the challenge");
            // Checks again after 4 s to catch the body appearing later.
            yield return new WaitForSecondsRealtime(4f);
            zeph = CharacterManager.Instance.GetCharacter("XVuyIaCAVkatv89kId9Uqw");
            Expect(zeph == null || !zeph.gameObject.activeInHierarchy, "...nor after the scene tree has ticked");
            Expect(CharacterManager.Instance.Characters.Values.All(c => c == null || c.UID != (UID)"altalix.immcov.zephyrien"),
                "no recreated Zephyrien");

            // Walk up to him and his challenge starts.
            var at = staticBody.transform.position;
            // Places the player 6 units along world Z from the static body, then waits 3 s for the
            // dialogue to open.
            MovePlayer(at + Vector3.forward * 6f);
            yield return new WaitForSecondsRealtime(3f);
            Expect(Player.CharacterUI.IsDialogueInProgress, "his challenge starts in the hall");

            // He spawns at the static body, hostile.
            var before = Player.Stats.CurrentHealth;
            // Calls the fight trigger directly instead of answering the dialogue.
            TwoHeartsWorld.ZephyrienFights();
            zeph = CharacterManager.Instance.GetCharacter("XVuyIaCAVkatv89kId9Uqw");
            Expect(zeph != null && zeph.gameObject.activeInHierarchy && zeph.Faction == Character.Factions.Bandits,
                "Zephyrien turns hostile");
            // The fighting body must stand within 2 m of where the static one was.
            Expect(!staticBody.activeInHierarchy && Vector3.Distance(zeph.transform.position, at) < 2f,
                $"his fighting body took the static one's place ({Vector3.Distance(zeph.transform.position, at):0.0} m)");
            yield return new WaitForSecondsRealtime(4f);
            Expect(zeph.gameObject.activeInHierarchy && !staticBody.activeInHierarchy,
                "the scene tree keeps the fighting body out");
            Log($"Zephyrien fights: player health {before:0} -> {Player.Stats.CurrentHealth:0}, " +
                $"his target '{zeph.TargetingSystem.LockedCharacter?.Name ?? "none"}'");

            // Beaten, not killed: unkillable from then on, harmless, and the event raised.
            Player.Invincible = true;
            // Keeps the player alive for the rest of this step and through Conflux. Conflux lifts
            // the invincibility.
            Player.Stats.SetHealth(Player.Stats.ActiveMaxHealth);
            Player.CharacterUI.DialoguePanel.Hide();
            yield return new WaitForSecondsRealtime(3f);
            // Forces a defeat by zeroing his health and calling Die. After 2 s he is expected
            // alive, invincible and in faction NONE.
            zeph.Stats.SetHealth(0f);
            zeph.Die(Vector3.zero, false);
            yield return new WaitForSecondsRealtime(2f);
            Expect(!zeph.IsDead && zeph.Invincible && zeph.Faction == Character.Factions.NONE
                && CovenantEvents.Has("altalix.immcov.q1.zephyrien"), "beaten, not killed: unkillable, harmless");

            // He sits where he fell.
            var fell = zeph.transform.position;
            // Gives him 5 s to settle, then reads animator layer 0 for either sitting state.
            yield return new WaitForSecondsRealtime(5f);
            var state = zeph.Animator.GetCurrentAnimatorStateInfo(0);
            var seated = state.IsName("Base Layer.SpellCasts.Sit.SitDown") || state.IsName("Base Layer.SpellCasts.Sit.SitIdle");
            Expect(seated && Vector3.Distance(fell, zeph.transform.position) < 1f,
                $"he sits where he fell (sitting {seated}, moved {Vector3.Distance(fell, zeph.transform.position):0.0} m in 5 s)");
            // The defeat must not have set this event.
            Expect(!CovenantEvents.Has("eoBB-7QFmk2B8WYP33ZlPA"), "the vanilla 'Zephyrien helps' event was not set");

            Player.CharacterUI.DialoguePanel.Hide();
            Plugin.Instance.StartCoroutine(Go("Chersonese_Dungeon4_CommonPath", 3));
        }

        private static IEnumerator Conflux()
        {
            yield return new WaitForSecondsRealtime(1f);
            MovePlayer(new Vector3(-417f, -8.5f, -91.6f)); // the Ley Line entrance
            yield return new WaitForSecondsRealtime(3f);
            Expect(ReferenceEquals(TwoHeartsPlaces.Pending(), TwoHeartsPlaces.LeyLine),
                $"the Ley Line is pending (player at {Player.transform.position}, place {TwoHeartsPlaces.At(SceneManagerHelper.ActiveSceneName, Player.transform.position)?.Id ?? "none"})");
            TalkMenu(0);
            Expect(TwoHeartsBonuses.Acquired(TwoHeartsBonuses.Vital.Mana), "mana talked about at the Ley Line");
            // Only logged. Unlike the other two passives, it is not checked with Expect.
            Log($"mana passive learned: {Player.Inventory.SkillKnowledge.IsItemLearned(-71108)} (mana points {Player.Stats.ManaPoint})");

            // Polls up to 40 times, 0.5 s apart, which is at most 20 s, for stage 3.
            for (int i = 0; i < 40 && TwoHeartsQuest.Stage < 3; i++) yield return new WaitForSecondsRealtime(.5f);
            Expect(TwoHeartsQuest.Stage == 3 && FiCompanion.Current == null, "he took the boat");

            // Undoes the invincibility set during the fight before the final trip.
            Player.Invincible = false;
            silver = Player.Inventory.ContainedSilver;
            Plugin.Instance.StartCoroutine(Go("EmercarDungeonsSmall", 7));
        }

        private static IEnumerator Return()
        {
            yield return new WaitForSecondsRealtime(1f);
            var menu = SelfTest.CampMenu("Enmerkar");
            SelfTest.ExpectVisible(menu, "Q1 can finish");
            // Walked without a choice index, unlike the departure.
            SelfTest.Walk(menu, "Q1 can finish");

            yield return new WaitForSecondsRealtime(2f);
            Expect(CovenantEvents.Has("HbTd6ustoU-VhQeidJcAEw") && TwoHeartsQuest.Stage == 4
                && TwoHeartsQuest.Journal.IsCompleted, "Q1 completed");
            // For example, 120 silver before means at least 170 now.
            Expect(Player.Inventory.ContainedSilver >= silver + 50, $"silver {silver} -> {Player.Inventory.ContainedSilver}");
            Expect(Player.Inventory.ItemCount(-71105) > 0, "the Corrupted Lexicon came back");
            Log("done");
        }
    }
}
