// Issue 5: the Another Leash quest (Q2) and its two skills, played from the plugin's start as a player meets them.
// The game's part (the camp Immaculate and his graph, Dead Roots' door, the Purifier's outcome, the game's events)
// is set up here.
using System;
using System.Collections.Generic;
using System.Linq;
using NodeCanvas.DialogueTrees;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static ImmaculateCovenant.Tests.Host;

namespace ImmaculateCovenant.Tests
{
    public class Issue5AnotherLeashTests : IDisposable
    {
        /// <summary>
        /// Scene names compared against the loaded scene in SceneContent and passed to Travel and
        /// AfterTwoHearts.
        /// </summary>
        const string Camp = "EmercarDungeonsSmall", Marsh = "HallowedMarshNewTerrain", DeadRoots = "Hallowed_Dungeon7";
        /// <summary>
        /// Quest event UIDs. Q2 is a prefix that the tests join with suffixes such as "stage",
        /// "tracked", "kevin" or "fact.blood", so Q2 + "stage" is the full UID the quest reads and
        /// writes.
        /// </summary>
        const string Q1Done = "HbTd6ustoU-VhQeidJcAEw", Q2Done = "Wl08NWMJokemPVfTEyT3UA", Clues = "q--_LPc6JEeCyRUjVQSgAA",
            HuntClues = "ATdhTrxJJkO4rkPYdG4vYA", Gave = "n_qdf8jRWkKYY83X4u3ltQ", GaveToCyril = "gIsll-PGyky5srZFHboCuA",
            KilledPack = "tt1zE5uBKkKqGuX3dq3Y-A", Q2 = "altalix.immcov.q2.", LightMender = "altalix.immcov.lexicon.lightmender";
        /// <summary>
        /// Item IDs looked up in the player's quest or skill knowledge (Purifier, Journal,
        /// InfuseDecay, Balance) or counted in the inventory (CorruptedLexicon).
        /// </summary>
        const int Purifier = 7011003, Journal = -71102, InfuseDecay = -71110, Balance = -71112, CorruptedLexicon = -71105;
        /// <summary>
        /// Choice texts that Pick selects and that Offered is checked against; they must match the
        /// dialogue text exactly.
        /// </summary>
        const string Troubled = "You look troubled.", JarCarriers = "About the jar-carriers...", Bye = "Farewell.";

        /// <summary>
        /// Every statement text spoken while this test runs, in the order it was said. xUnit builds
        /// a new instance for each test, so the list starts empty. Job2 clears it between loop
        /// passes because both passes share one instance.
        /// </summary>
        readonly List<string> said = new List<string>();

        public Issue5AnotherLeashTests()
        {
            // Hooked before any game starts, so the camp and Dead Roots content is built on every
            // load of those scenes, including the first.
            SceneManager.sceneLoaded += SceneContent;
            DialogueTree.OnSay += Heard;
        }

        public void Dispose()
        {
            // Ends any conversation still open before the handlers are removed, so the next test
            // does not start inside a leftover dialogue.
            DialogueTree.currentDialogue?.Stop(false);
            SceneManager.sceneLoaded -= SceneContent;
            DialogueTree.OnSay -= Heard;
        }

        /// <summary>
        /// Keeps only the text; actor and meta are dropped.
        /// </summary>
        void Heard(StatementNodeExt line) => said.Add(line.statement.text);

        // ----- the game's part -------------------------------------------------------------------

        static QuestEventManager Events => QuestEventManager.Instance;
        static bool Has(string uid) => Events.HasQuestEvent(uid);
        /// <summary>
        /// Clamps a negative stack count to 0, so assertions compare against 0, 1 or 2 only.
        /// </summary>
        static int Stage => Math.Max(0, Events.GetEventCurrentStack(Q2 + "stage"));

        /// The game's own events that Q2 reads and writes.
        static void RegisterGameEvents()
        {
            // These events are registered before AfterTwoHearts adds any of them. They are single
            // events.
            foreach (var uid in new[] { Q1Done, Q2Done, HuntClues, Gave, GaveToCyril, KilledPack })
                QuestEventDictionary.RegisterEvent("Game", new QuestEventSignature(uid));
            // Clues is stackable, so repeated AddEvent calls add up: 2 and then 1 gives a stack of
            // 3, the count Job3 and Job4 rely on.
            QuestEventDictionary.RegisterEvent("Game", new QuestEventSignature(Clues) { IsStackable = true });
        }

        /// The scenes' own content: the camp Immaculate with his graph, Dead Roots' door to the marsh.
        static void SceneContent(Scene scene, LoadSceneMode mode)
        {
            // Runs on every scene load, so each arrival in the camp builds the Immaculate
            // character and his graph.
            if (scene.name == Camp) CampImmaculate();
            if (scene.name == DeadRoots)
            {
                // LeaveDeadRoots finds this switch area with Single, so Dead Roots must contain
                // exactly one. Its area and spawn point decide where the player lands.
                var door = new GameObject("DeadRoots_ExitToMarsh").AddComponent<InteractionSwitchArea>();
                door.transform.position = new Vector3(0f, 0f, -3f);
                door.Area = AreaManager.AreaEnum.HallowedMarsh;
                door.SpawnPoint = 1;
            }
        }

        /// <summary>
        /// Builds a small graph: a greeting, then a menu with "Who are you?" and Farewell. The
        /// first choice says one line and loops back to the menu; Farewell ends on a finish node.
        /// </summary>
        static void CampImmaculate()
        {
            var npc = CharacterManager.CreateCharacter("Immaculate", new Vector3(0f, 0f, 2f));
            var graph = ScriptableObject.CreateInstance<DialogueTreeExt>();
            graph.name = "Dialogue_Emercar_Immaculate_Real";
            // Every statement gets the same actor name, so all lines are spoken as Immaculate.
            StatementNodeExt Line(string text, string meta = null)
            {
                var n = graph.AddNode<StatementNodeExt>();
                n.statement = new Statement(text) { meta = meta };
                n.SetActorName("name_unpc_immaculate_01");
                return n;
            }
            var hello = Line("Hss... a human.");
            var menu = graph.AddNode<MultipleChoiceNodeExt>();
            menu.availableChoices.Add(new MultipleChoiceNodeExt.Choice(new Statement("Who are you?") { meta = "Neutral_SQ_Immaculate_07" }));
            menu.availableChoices.Add(new MultipleChoiceNodeExt.Choice(new Statement(Bye)));
            var journey = Line("I am on a journey.", "Neutral_SQ_Immaculate_27");
            // The menu's connections are made in the same order as its choices: the first leads to
            // the journey line, the second (Farewell) to the finish node.
            graph.ConnectNodes(hello, menu);
            graph.ConnectNodes(menu, journey);
            graph.ConnectNodes(menu, graph.AddNode<FinishNode>());
            graph.ConnectNodes(journey, menu);
            // Dialogue and interaction sit on separate children of the character. Talk finds the
            // interaction by its parent's name, so the character object must be named
            // "Immaculate".
            var talk = new GameObject("Dialogue");
            talk.transform.SetParent(npc.transform, false);
            talk.AddComponent<DialogueTreeController>().graph = graph;
            talk.AddComponent<DialogueStarter>();
            var interaction = new GameObject("Interaction");
            interaction.transform.SetParent(npc.transform, false);
            interaction.AddComponent<NPCInteraction>();
        }

        /// A new game in which the player joined the Covenant and ended Two Hearts just now.
        static void AfterTwoHearts(string scene = Camp)
        {
            // Order matters: a fresh game first, then the events are registered, and only then are
            // the faction and Q1Done events added.
            Host.NewGame(scene);
            RegisterGameEvents();
            Events.AddEvent("altalix.immcov.faction");
            Events.AddEvent(Q1Done);
        }

        /// Travel that takes the given game hours, carried out on the next frame.
        static void Travel(string scene, float hours = 0f)
        {
            // The hours argument advances game time with the switch. The load finishes on the next
            // frame, and the assert confirms the player arrived.
            NetworkLevelLoader.Instance.RequestSwitchArea(hours, scene, 0, 1.5f, false);
            Engine.Frame();
            Assert.Equal(scene, SceneManagerHelper.ActiveSceneName);
        }

        /// <summary>
        /// Single throws unless exactly one interaction belongs to a parent named "Immaculate".
        /// </summary>
        static void Talk() => UnityEngine.Object.FindObjectsOfType<NPCInteraction>().Single(i => i.transform.parent.name == "Immaculate").Activate(Player);

        /// Accepts the offer 72 h after Two Hearts, then leaves the camp talk.
        static void Accept(bool track)
        {
            // Starts a brand-new game every call, so loops that call Accept begin each pass from
            // the same clean state.
            AfterTwoHearts();
            // Re-entering the camp 72 hours later is what makes the "You look troubled." choice
            // appear.
            Travel(Camp, 72f);
            Talk();
            Pick(Troubled);
            Pick(track ? "I could track them." : "Stay safe. I'll keep my eyes open.");
            Pick(Bye);
        }

        static QuestProgress Progress(int questID) =>
            (Player.Inventory.QuestKnowledge.GetItemFromItemID(questID) as Quest)?.GetComponent<QuestProgress>();

        /// What the game's Purifier quest ends with: the Gave event on success.
        static void PurifierEnds(bool succeeded)
        {
            // The Gave event is added before the completion flag is set, and only on success. A
            // failure sets the flag with no event.
            if (succeeded) Events.AddEvent(Gave);
            Progress(Purifier).SetIsCompleted(succeeded);
        }

        static void LeaveDeadRoots()
        {
            Assert.Equal(DeadRoots, SceneManagerHelper.ActiveSceneName);
            // Uses the scene's one switch area, the door built in SceneContent, then waits one
            // frame for the load.
            UnityEngine.Object.FindObjectsOfType<InteractionSwitchArea>().Single().Activate(Player);
            Engine.Frame();
            Assert.Equal(Marsh, SceneManagerHelper.ActiveSceneName);
        }

        /// <summary>
        /// The implicit bool test on c skips destroyed Unity objects. The property returns null
        /// when no "Nervous Man" is present.
        /// </summary>
        static Character Kevin => CharacterManager.Instance.Characters.Values.FirstOrDefault(c => c && c.Name == "Nervous Man");

        static Skill Learn(int skillID)
        {
            // Grants the skill and reads it back from skill knowledge. The cast throws if the item
            // found is not a Skill.
            Player.Inventory.ReceiveSkillReward(skillID);
            return (Skill)Player.Inventory.SkillKnowledge.GetItemFromItemID(skillID);
        }

        /// <summary>
        /// Moves corruption by the difference to reach an absolute value. For example, at 30 a
        /// target of 100 adds 70.
        /// </summary>
        static void SetCorruption(float value) => Player.PlayerStats.AffectCorruptionLevel(value - Player.PlayerStats.Corruption, false);

        // ----- the jobs ------------------------------------------------------------------------

        [Fact]
        public void Job1_OfferedAt72HoursAfterTwoHearts_TrackingOrNot()
        {
            // Each pass starts a new game. Before any travel the offer is absent; after 48 and
            // then 24 travel hours (72 in total) it is offered.
            foreach (bool track in new[] { true, false })
            {
                AfterTwoHearts();
                Talk();
                Assert.DoesNotContain(Troubled, Offered());
                Pick(Bye);
                Travel(Marsh, 48f);
                Travel(Camp, 24f);
                Talk();
                Pick(Troubled);
                Pick(track ? "I could track them." : "Stay safe. I'll keep my eyes open.");
                Assert.Equal(1, Stage);
                Assert.Equal(track, Has(Q2 + "tracked"));
                var log = Progress(Journal).LogEntries;
                // The journal gains a "tracked" entry only when tracking was chosen, and then the
                // "offered" entry is marked complete.
                Assert.Equal(track ? new[] { Q2 + "offered", Q2 + "tracked" } : new[] { Q2 + "offered" }, log.Select(e => e.UID));
                Assert.Equal(track, log[0].IsCompleted);
                Assert.Equal(QuestProgress.ProgressState.InProgress, Progress(Journal).m_progressState);
                // After acceptance the offer is gone and the status question replaces it.
                Assert.DoesNotContain(Troubled, Offered());
                Assert.Contains("Remind me where we stand.", Offered());
            }
        }

        [Fact]
        public void Job2_PurifierHandedOverWhileTracked_OutcomeReadBack()
        {
            // Without tracking, reaching the marsh gives no Purifier quest: Progress stays null.
            Accept(track: false);
            Travel(Marsh);
            Assert.Null(Progress(Purifier));
            foreach (bool succeeded in new[] { true, false })
            {
                // With tracking, the Purifier quest and the HuntClues event appear once Dead Roots
                // is reached through the marsh.
                Accept(track: true);
                Travel(Marsh);
                Travel(DeadRoots);
                Assert.NotNull(Progress(Purifier));
                Assert.True(Has(HuntClues));
                Travel(Camp);
                Talk();
                // The report choice stays hidden until the Purifier quest ends.
                Assert.DoesNotContain(JarCarriers, Offered());
                Pick(Bye);
                PurifierEnds(succeeded);
                Travel(Camp);
                Assert.True(Progress(Journal).LogEntries.Single(e => e.UID == Q2 + "tracked").IsCompleted);
                Talk();
                Assert.DoesNotContain("Remind me where we stand.", Offered());
                Pick(JarCarriers);
                // Success and failure each bring their own closing line from Immaculate. The
                // headmaster line is spoken only on success.
                Assert.Contains(succeeded
                    ? "I saw them again, the jar-carriers, leaving the marsh. I followed them a while. They spoke of the desert, of going home."
                    : "Enough time has passed. The marsh is quiet again. Whatever they wanted, they have stopped wanting it here.", said);
                Assert.Equal(succeeded, said.Any(l => l.StartsWith("And your headmaster put a price")));
                said.Clear();
            }
        }

        [Fact]
        public void Job3_KevinOutsideDeadRoots_OneChanceAtEachFact()
        {
            // Kevin is judged when the player leaves Dead Roots with the stacked clue count: two
            // clues give no Kevin even after 3 seconds.
            Accept(track: true);
            Travel(DeadRoots);
            Events.AddEvent(Clues, 2);
            LeaveDeadRoots();
            Engine.Run(3f);
            Assert.Null(Kevin);

            Travel(DeadRoots);
            // The third clue (stack 3) brings Kevin within 2 seconds, 4 units from the player and
            // already in dialogue.
            Events.AddEvent(Clues, 1);
            LeaveDeadRoots();
            Engine.Run(2f);
            Character kevin = Kevin;
            Assert.NotNull(kevin);
            Assert.Equal(3000081, kevin.Inventory.Equipment.GetEquippedItem(EquipmentSlot.EquipmentSlotIDs.Chest).ItemID);
            Assert.Equal(4f, Vector3.Distance(kevin.transform.position, Player.transform.position), 2);
            Assert.True(Player.CharacterUI.IsDialogueInProgress);
            Assert.True(Has(Q2 + "kevin"));
            // Each question can be asked once and disappears once answered. After both, only the
            // dismissal is offered.
            Pick("What's in the jar?");
            Pick("Soup doesn't hiss.");
            Assert.DoesNotContain("What's in the jar?", Offered());
            Pick("Where are you headed?");
            Pick("Away isn't a place.");
            Assert.Equal(new[] { "Get out of here before I change my mind." }, Offered());
            Pick("Get out of here before I change my mind.");
            Assert.False(Player.CharacterUI.IsDialogueInProgress);
            // Of these answers only the blood fact is recorded; the Levant fact stays unset.
            Assert.True(Has(Q2 + "fact.blood"));
            Assert.False(Has(Q2 + "fact.levant"));

            // Moving 30 units away and waiting half a second removes Kevin and completes his
            // journal entry.
            Player.Teleport(Player.transform.position + Vector3.back * 30f, Player.transform.rotation);
            Engine.Run(0.5f);
            Assert.Null(Kevin);
            Assert.True(Progress(Journal).LogEntries.Single(e => e.UID == Q2 + "kevin").IsCompleted);
        }

        [Fact]
        public void Job4_CatchUpLeavingDeadRoots_ThenEarlyReport()
        {
            // Starts in Dead Roots without ever taking the offer, to check that the quest catches
            // up on its own.
            AfterTwoHearts(DeadRoots);
            Events.AddEvent(Clues, 2);
            LeaveDeadRoots();
            // Two clues are not enough, so the stage stays 0.
            Assert.Equal(0, Stage);
            Travel(DeadRoots);
            Events.AddEvent(Clues, 1);
            LeaveDeadRoots();
            // With three clues the quest jumps to stage 1 as if tracking had been chosen, with the
            // journal created and the catch-up logged.
            Assert.Equal(1, Stage);
            Assert.True(Has(Q2 + "tracked"));
            Assert.NotNull(Progress(Journal));
            Assert.Contains("[Q2] caught up leaving Dead Roots with 3 notes", Host.Log);

            Travel(Camp);
            Talk();
            // With no Purifier outcome, the report is still available early and the status
            // question is not offered.
            Assert.DoesNotContain("Remind me where we stand.", Offered());
            Pick(JarCarriers);
            // Choosing to search more leaves the stage at 1, so the report can be opened again.
            Pick("I'll go back to Dead Roots and look for more.");
            Assert.Equal(1, Stage);
            Pick(JarCarriers);
            Pick("This is what I found.");
            Pick("Teach me to keep the Scourge in balance.");
            Assert.Equal(2, Stage);
            Assert.False(Has(Q2 + "failed"));
            Assert.True(Player.Inventory.SkillKnowledge.IsItemLearned(Balance));
        }

        [Fact]
        public void Job5_ReportPaysTheFactsAndTeachesTheChosenSkill()
        {
            Accept(track: true);
            Travel(Marsh);
            // Every fact, the two Cyril and pack events and the Light Mender handover are set up
            // front, so every report branch is reachable.
            foreach (var uid in new[] { Q2 + "kevin", Q2 + "fact.blood", Q2 + "fact.levant", GaveToCyril, KilledPack, LightMender })
                Events.AddEvent(uid);
            Events.AddEvent(Clues, 3);
            PurifierEnds(succeeded: true);
            Travel(Camp);
            int silver = Player.Inventory.ContainedSilver;
            Talk();
            Pick(JarCarriers);
            Pick("I met one of them. Thin, nervous, holding a jar like it was gold.");
            Pick("It's your blood they want. Immaculate blood.");
            // Naming the blood pays exactly 50 silver, compared with the amount held before the
            // talk.
            Assert.Equal(silver + 50, Player.Inventory.ContainedSilver);
            Pick("He's going back to Levant.");
            // The Levant answer gives one of each of these two items.
            Assert.Equal(1, Player.Inventory.ItemCount(3000202));
            Assert.Equal(1, Player.Inventory.ItemCount(4300160));
            Assert.Contains("And Berg buried it, and keeps the man in its pocket. Another leash. The jars will keep filling.", said);
            Assert.Contains(said, l => l.StartsWith("And the two in his pack... you killed them."));
            // Only the chosen skill is taught. The other stays unlearned and the quest completes,
            // not failed.
            Pick("Teach me to give my weapon the rot.");
            Assert.True(Player.Inventory.SkillKnowledge.IsItemLearned(InfuseDecay));
            Assert.False(Player.Inventory.SkillKnowledge.IsItemLearned(Balance));
            Assert.Equal(2, Stage);
            Assert.True(Has(Q2Done));
            Assert.False(Has(Q2 + "failed"));
            Assert.Equal(QuestProgress.ProgressState.Completed, Progress(Journal).m_progressState);
            Assert.Contains(Progress(Journal).LogEntries, e => e.UID == Q2 + "done" && e.IsCompleted);
            // Once done, the report choice is no longer offered.
            Assert.DoesNotContain(JarCarriers, Offered());
        }

        /// WouldFail: too few clues, or the Purifier failed without Kevin met; under three clues no skill at all.
        [Theory]
        [InlineData(2, false, true, 0)]
        [InlineData(3, false, true, InfuseDecay)]
        [InlineData(3, true, false, InfuseDecay)]
        public void Job5_ReportEndsDoneOrFailedByItsRules(int clues, bool kevinMet, bool failed, int learned)
        {
            // The rows trace the rules. Two clues without Kevin fail with no skill. Three clues
            // without Kevin fail but still teach. Three clues with Kevin complete and teach.
            Accept(track: true);
            Travel(Marsh);
            Events.AddEvent(Clues, clues);
            if (kevinMet) Events.AddEvent(Q2 + "kevin");
            PurifierEnds(succeeded: false);
            Travel(Camp);
            Talk();
            Pick(JarCarriers);
            if (kevinMet) Pick("I met one of them. Thin, nervous, holding a jar like it was gold.");
            // When no skill is due, the skill choice is never picked and the closing line is
            // checked instead.
            if (learned != 0) Pick("Teach me to give my weapon the rot.");
            else Assert.Contains("You came back to tell me. That is already more than I asked. The rest, we will never know.", said);
            Assert.Equal(2, Stage);
            Assert.Equal(failed, Has(Q2 + "failed"));
            Assert.Equal(learned != 0, Player.Inventory.SkillKnowledge.IsItemLearned(InfuseDecay));
            Assert.Equal(failed ? QuestProgress.ProgressState.Failed : QuestProgress.ProgressState.Completed, Progress(Journal).m_progressState);
            Assert.Contains(Progress(Journal).LogEntries, e => e.UID == Q2 + (failed ? "failed" : "done"));
        }

        [Fact]
        public void Job6_InfuseDecayImbuesTheDrawnMeleeWeaponAndCorrupts()
        {
            Host.NewGame(Camp);
            // The imbue preset behind Infuse Decay. It must carry the decay icon and exactly one
            // WeaponDamage that sets Decay at a 1.25 multiplier.
            var preset = (ImbueEffectPreset)ResourcesPrefabManager.Instance.GetEffectPreset(-71111);
            Assert.Equal("tex_men_imbueWeaponDecay", preset.ImbueStatusIcon.name);
            var damage = preset.GetComponentsInChildren<WeaponDamage>(true).Single();
            Assert.Equal((DamageType.Types.Decay, 1.25f), (damage.OverrideDType, damage.WeaponDamageMult));

            var infuse = Learn(InfuseDecay);
            SetCorruption(100f);
            Player.Inventory.ReceiveItemReward(2000010, 1, false);
            var weapon = (Weapon)Player.Inventory.Pouch.GetContainedItems().First(i => i.ItemID == 2000010);
            Player.Inventory.Equipment.EquipItem(weapon);
            // SheatheInput toggles, so it is called only when sheathed, to draw the weapon the
            // skill needs.
            if (Player.Sheathed) Player.SheatheInput();
            Assert.True(infuse.TryQuickSlotUse());
            Assert.Equal(-71111, weapon.FirstImbue.ImbuedEffectPrefab.PresetID);
            // Using the skill at 100 corruption imbues the drawn weapon with that preset and
            // raises corruption by 80, to 180.
            Assert.Equal(180f, Player.PlayerStats.Corruption);
        }

        [Fact]
        public void Job7_ImmaculateBalanceTakes100CorruptionFrom100Up()
        {
            Host.NewGame(Camp);
            // At 100 corruption one use takes it all: 100 becomes 0.
            var balance = Learn(Balance);
            SetCorruption(100f);
            Assert.True(balance.TryQuickSlotUse());
            Assert.Equal(0f, Player.PlayerStats.Corruption);
        }

        [Fact]
        public void HarmlessMistake_ImmaculateBalanceAt50Corruption_Refused()
        {
            Host.NewGame(Camp);
            var balance = Learn(Balance);
            SetCorruption(50f);
            // At 50 the use is refused, corruption is unchanged, and the requirement notification
            // is shown.
            Assert.False(balance.TryQuickSlotUse());
            Assert.Equal(50f, Player.PlayerStats.Corruption);
            Assert.Contains("Requires 10% Corruption.", Player.CharacterUI.Notifications);
        }

        [Fact]
        public void Job8_CorruptedLexiconBuiltAndHandedBackOnce()
        {
            Host.NewGame(Camp);
            // The built item's name, its two damage entries at indexes 1 and 2, and its mana
            // modifier are checked against fixed values.
            var lexicon = (Equipment)ResourcesPrefabManager.Instance.GetItemPrefab(CorruptedLexicon);
            Assert.Equal("Corrupted Lexicon", lexicon.Name);
            var stats = lexicon.GetComponent<EquipmentStats>();
            Assert.Equal((5f, 5f, -5f), (stats.m_damageAttack[1], stats.m_damageAttack[2], stats.m_manaUseModifier));
            // Given back only after the Light Mender's Lexicon was handed over, and only once.
            foreach (var (given, returned) in new[] { (new string[0], 0), (new[] { LightMender }, 1), (new[] { LightMender, "altalix.immcov.lexicon.corrupted" }, 0) })
            {
                Accept(track: true);
                Travel(Marsh);
                foreach (var uid in given) Events.AddEvent(uid);
                PurifierEnds(succeeded: false);
                Travel(Camp);
                Talk();
                Pick(JarCarriers);
                Assert.Equal(2, Stage);
                Assert.Equal(returned, Player.Inventory.ItemCount(CorruptedLexicon));
            }
        }

        [Fact]
        public void Job9_SkillIconsComeFromThePackBesideThePlugin()
        {
            Host.NewGame(Camp);
            // Both skills must load an icon named "icon" with a real texture, and no missing-icon
            // message may appear in the log.
            foreach (var id in new[] { InfuseDecay, Balance })
            {
                var icon = Learn(id).ItemIcon;
                Assert.Equal("icon", icon.name);
                Assert.True(icon.texture.width > 0);
            }
            Assert.DoesNotContain("no icon in pack", Host.Log);
        }
    }
}
