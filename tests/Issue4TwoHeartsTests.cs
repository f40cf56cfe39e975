/*
 * Plays the Two Hearts quest with the Immaculate as companion, from the oath at a camp fire to the
 * report back. The constructor registers the game events the quest uses and hooks
 * SceneManager.sceneLoaded. From then on, Content builds the game-side objects every time a
 * matching scene loads: spawn points, doors, the camp Immaculate, the wild Immaculate, and
 * Zephyrien with his tree. Most tests start with SwornAt or Travelling, then move the player, run
 * the engine, and check the companion Fi, quest events, notifications, spoken lines and Host.Log.
 * Dispose unhooks both handlers and stops any open talk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using NodeCanvas.BehaviourTrees;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using NodeCanvas.Framework.Internal;
using NodeCanvas.Tasks.Actions;
using NodeCanvas.Tasks.Conditions;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static ImmaculateCovenant.Tests.Host;
using AreaId = AreaManager.AreaEnum;

namespace ImmaculateCovenant.Tests
{
    /// Issue 4: Two Hearts and the Immaculate companion, played from a camp fire. The game's part (camp Immaculate and
    /// tree, a wild Immaculate, spawn points, doors, Zephyrien and his tree, its own events) goes in as scenes load.
    public class Issue4TwoHeartsTests : IDisposable
    {
        /// <summary>
        /// Game event UIDs the plugin reads or writes: the wild Immaculate's death and the event
        /// that opens Zephyrien's tree.
        /// </summary>
        const string ImmaculateDead = "MTRMDD0o0UGhfrQ4-pRNYw", ZephyrienHelps = "eoBB-7QFmk2B8WYP33ZlPA";
        /// <summary>
        /// Item IDs counted by the rescue and report tests.
        /// </summary>
        const int Bandages = 4400010, LifePotion = 4300010;
        /// <summary>
        /// Camp names paired with their scenes. CampImmaculate uses the camp name to build the
        /// graph name, except for Enmerkar, whose graph is named Emercar.
        /// </summary>
        static readonly (string Camp, string Scene)[] Camps =
            { ("Enmerkar", "EmercarDungeonsSmall"), ("Chersonese", "ChersoneseDungeonsSmall"), ("HallowedMarsh", "HallowedDungeonsSmall"), ("Abrassar", "AbrassarDungeonsSmall") };
        readonly List<string> said = new List<string>();

        /// <summary>
        /// Registers the events on every construction, before any scene loads, so conditions read
        /// them from the first frame.
        /// </summary>
        public Issue4TwoHeartsTests()
        {
            // The game's own events that the quest reads or writes.
            foreach (var uid in new[] { "bjVloYMQxk6KXx0gph2A1Q", "P2rqNERqN0O1RhkD1ff7_w", "bm3rB3abI0KFok2x5P0lrg", "HbTd6ustoU-VhQeidJcAEw", ImmaculateDead, ZephyrienHelps })
                QuestEventDictionary.RegisterEvent("Game", new QuestEventSignature(uid));
            // Content then runs for every scene loaded by this test, including reloads, so the
            // game objects exist again after each trip.
            SceneManager.sceneLoaded += Content;
            DialogueTree.OnSay += Heard;
        }

        public void Dispose()
        {
            SceneManager.sceneLoaded -= Content;
            DialogueTree.OnSay -= Heard;
            if (DialogueTree.currentDialogue != null) DialogueTree.currentDialogue.Stop(false);
        }

        /// <summary>
        /// Null-safe, because a statement node may have no statement.
        /// </summary>
        void Heard(StatementNodeExt line) => said.Add(line.statement?.text);

        // ------------------------------------------------------------------ the game's scenes

        void Content(Scene scene, LoadSceneMode mode)
        {
            // For a scene that is not a camp, FirstOrDefault returns the default tuple, whose Camp
            // is null.
            var camp = Camps.FirstOrDefault(c => c.Scene == scene.name).Camp;
            if (camp != null)
            {
                // The camp fire at spawn 0, the hyena burrow (slot 1) at spawn 1.
                Spawns(new Vector3(1200f, 0f, 0f), Vector3.zero);
                CampImmaculate(camp, new Vector3(1200f, 0f, 1.5f));
                // At the Chersonese camp, the door to spawn 3 at z -10 is closer to the fire than
                // the door to spawn 4 at z -40. Departing from there therefore lands on spawn 3.
                if (camp == "Chersonese") { Door(AreaId.Chersonese, 4, new Vector3(1200f, 0f, -40f)); Door(AreaId.Chersonese, 3, new Vector3(1200f, 0f, -10f)); }
            }
            switch (scene.name)
            {
                case "ChersoneseNewTerrain":
                    // Six spawns 100 apart on x, so the player's x shows which spawn was used.
                    // Spawn 3 gives x 300.
                    Spawns(Enumerable.Range(0, 6).Select(i => new Vector3(100f * i, 0f, 0f)).ToArray());
                    var wild = CharacterManager.CreateCharacter("ImmaculateWild", new Vector3(0f, 0f, 300f));
                    wild.ChangeFaction(Character.Factions.Monsters);
                    // Killing the wild Immaculate sets the ImmaculateDead event.
                    wild.gameObject.AddComponent<QuestEventOnDeath>().m_questEventRef = new QuestEventReference { EventUID = ImmaculateDead };
                    // Doors out of the open world sit at x -50 with z = 10 × spawn, so only the
                    // door into the small dungeons, at spawn 1, is offset.
                    foreach (var (area, spawn) in new[] { (AreaId.CierzoVillage, 0), (AreaId.HallowedMarsh, 0), (AreaId.ChersoneseDungeonsSmall, 1), ((AreaId)105, 0), ((AreaId)115, 0) })
                        Door(area, spawn, new Vector3(-50f, 0f, 10f * spawn));
                    break;
                case "Chersonese_Dungeon4_CommonPath":
                    Spawns(new Vector3(-417f, 0f, -91.6f));
                    Door(AreaId.Chersonese, 0, new Vector3(-380f, 0f, -91.6f));
                    break;
                case "Chersonese_Dungeon4_HolyMission":
                    // Zephyrien's scene: his non-fighting figure stands at z 30, and his fighting
                    // body sits under FightZephy at z 40 with a fixed UID.
                    Spawns(Vector3.zero);
                    new GameObject("UNPC_ZephyrienA").transform.position = new Vector3(0f, 0f, 30f);
                    var fight = new GameObject("FightZephy");
                    var zeph = CharacterManager.CreateCharacter("Zephyrien", new Vector3(5f, 0f, 40f));
                    zeph.SetUID(new UID("XVuyIaCAVkatv89kId9Uqw"));
                    zeph.transform.SetParent(fight.transform, true);
                    // The scene's tree: the fighting body comes out once the game's own event is set.
                    var tree = ScriptableObject.CreateInstance<BehaviourTree>();
                    tree.name = "HolyMission_Zephyrien";
                    // The selector picks its first connection (Activate) while ZephyrienHelps has
                    // occurred, and its second (Deactivate) otherwise. Both act on FightZephy.
                    var select = tree.AddNode<BinarySelector>();
                    select.condition = new Condition_QuestEventOccured { QuestEventRef = new QuestEventReference { EventUID = ZephyrienHelps } };
                    foreach (var mode2 in new[] { SetObjectActive.SetActiveMode.Activate, SetObjectActive.SetActiveMode.Deactivate })
                    {
                        var set = new SetObjectActive { setTo = mode2 };
                        // The task's agent override is a private field, so it is set by reflection
                        // to point the action at FightZephy instead of the tree's owner.
                        AccessTools.Field(typeof(Task), "overrideAgent").SetValue(set, new TaskAgentParameter { value = fight });
                        var node = tree.AddNode<NodeCanvas.BehaviourTrees.ActionNode>();
                        node.action = set;
                        tree.ConnectNodes(select, node);
                    }
                    // Owned by its own object, so the tree runs in the scene, where the plugin's
                    // graph changes can reach it.
                    new GameObject("ZephyrienTree").AddComponent<BehaviourTreeOwner>().graph = tree;
                    break;
            }
        }

        /// <summary>
        /// Each call creates a new set of spawn points, indexed in the order given.
        /// </summary>
        static void Spawns(params Vector3[] at) => new GameObject("SpawnPoints").AddComponent<SpawnPointManager>().SpawnPoints =
            at.Select((p, i) => { var t = new GameObject("Spawn" + i).transform; t.position = p; return t; }).ToArray();

        /// <summary>
        /// A door that sends whoever activates it to the given area and spawn. Through finds doors
        /// by their area.
        /// </summary>
        static InteractionSwitchArea Door(AreaId area, int spawn, Vector3 at)
        {
            var go = new GameObject("Door_" + area);
            go.transform.position = at;
            var door = go.AddComponent<InteractionSwitchArea>();
            door.Area = area;
            door.SpawnPoint = spawn;
            return door;
        }

        /// The camp's Immaculate among the scene's unique NPCs, with his tree: a greeting, then his root menu.
        static void CampImmaculate(string camp, Vector3 at)
        {
            var npc = CharacterManager.CreateCharacter("Immaculate", at);
            // Parented under `_UNPC` to stand among the scene's unique NPCs.
            npc.transform.SetParent(new GameObject("_UNPC").transform, true);
            var tree = ScriptableObject.CreateInstance<DialogueTreeExt>();
            tree.name = camp == "Enmerkar" ? "Dialogue_Emercar_Immaculate_Real" : "Dialogue_" + camp + "_Immaculate_Real";
            var hello = tree.AddNode<StatementNodeExt>();
            hello.statement = new Statement("Human. Sit, if you like.");
            var menu = tree.AddNode<MultipleChoiceNodeExt>();
            // The greeting leads to a two-choice menu: "Who are you?" answers and comes back,
            // while farewell ends the talk.
            menu.availableChoices.Add(new MultipleChoiceNodeExt.Choice(new Statement("Who are you?") { meta = "Neutral_SQ_Immaculate_07" }));
            menu.availableChoices.Add(new MultipleChoiceNodeExt.Choice(new Statement("Farewell.")));
            var who = tree.AddNode<StatementNodeExt>();
            who.statement = new Statement("One who was made, not born.");
            tree.ConnectNodes(hello, menu);
            tree.ConnectNodes(menu, who);
            tree.ConnectNodes(who, menu);
            tree.ConnectNodes(menu, tree.AddNode<FinishNode>());
            var talk = new GameObject("Talk");
            talk.transform.SetParent(npc.transform, false);
            talk.AddComponent<DialogueTreeController>().graph = tree;
            // Interaction components are attached so that pressing the interaction key in TalkTo
            // starts this dialogue.
            talk.AddComponent<DialogueStarter>();
            talk.AddComponent<InteractionTriggerBase>();
            talk.AddComponent<InteractionActivator>();
            talk.AddComponent<NPCInteraction>();
        }

        // ------------------------------------------------------------------ playing

        static Character Fi => CharacterManager.Instance.Characters.Values.FirstOrDefault(c => c && c.name == "ImmCov_FriendlyImmaculate");
        /// <summary>
        /// Only characters whose GameObject belongs to a valid scene count.
        /// </summary>
        static Character Named(string name) => CharacterManager.Instance.Characters.Values.FirstOrDefault(c => c && c.name == name && c.gameObject.scene.IsValid());
        static bool Has(string uid) => QuestEventManager.Instance.HasQuestEvent(uid);
        /// <summary>
        /// The q1 stage is the stack count of its event: 1 at the oath, 2 on departure, 3 after
        /// sailing, 4 after the report.
        /// </summary>
        static int Stage => QuestEventManager.Instance.GetEventCurrentStack("altalix.immcov.q1.stage");
        static void Add(string uid, int stack = 1) => QuestEventManager.Instance.AddEvent(uid, stack);
        static string Scene => SceneManager.GetActiveScene().name;
        static List<string> Notes => Player.CharacterUI.Notifications;
        /// <summary>
        /// Distance on the ground plane, ignoring height.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, 0f, a.z - b.z).magnitude;

        /// Walks up to him, facing him, and presses the interaction key.
        static void TalkTo(Character npc)
        {
            // Stands 1.2 away on the line to him, facing him, then presses and releases the
            // interaction key.
            var dir = npc.transform.position - Player.transform.position;
            dir.y = 0f;
            Player.Teleport(npc.transform.position - dir.normalized * 1.2f, Quaternion.LookRotation(dir));
            Player.OnInteractButtonDown();
            Player.OnInteractButtonUp();
        }

        static void Through(AreaId area)
        {
            // Uses the first door to that area and throws if there is none. The run afterwards
            // lets the level change finish.
            UnityEngine.Object.FindObjectsOfType<InteractionSwitchArea>().First(d => d.Area == area).Activate(Player);
            Engine.Run(0.5f);
        }

        /// A saved game in which he has had his proof: the oath is sworn at the camp fire.
        void SwornAt(string scene)
        {
            Host.NewGame(scene);
            // Stage 2 on q0 stands for a proof already given, so the oath is the next step.
            Add("altalix.immcov.q0.stage", 2);
            TalkTo(Named("Immaculate"));
            Pick("Do you need additional assistance?");
            Pick("Yes, I have a good feeling about this.");
            // After swearing, q1 is at stage 1.
            Assert.Equal(1, Stage);
        }

        static void Depart()
        {
            Pick("About the Chersonese...");
            Pick("Let's go. I'll show you what a human sees there.");
            // Leaving goes through a scene change, so the run lets the departure and the
            // companion's spawn finish.
            Engine.Run(1f);
        }

        /// Sworn at the Chersonese camp, out through its nearest exit: in the open world, with him.
        void Travelling()
        {
            // Sworn at the Chersonese camp, so the exit taken is the nearest door, not a long
            // trip.
            SwornAt("ChersoneseDungeonsSmall");
            Depart();
            Assert.NotNull(Fi);
        }

        // ------------------------------------------------------------------ 1. departure

        [Theory]
        [InlineData("HallowedDungeonsSmall", 48, 1)]
        [InlineData("EmercarDungeonsSmall", 48, 2)]
        [InlineData("AbrassarDungeonsSmall", 120, 2)]
        [InlineData("ChersoneseDungeonsSmall", 0, 3)]
        public void AboutTheChersoneseTakesThePlayerThereWithHim(string camp, int hours, int spawn)
        {
            // The camp, hours and spawn come from InlineData: game time advances by that many
            // hours within 0.05, and the player arrives at x = 100 × spawn.
            SwornAt(camp);
            Assert.Contains("About the Chersonese...", Offered());
            double before = EnvironmentConditions.GameTime;
            Depart();
            Assert.Equal("ChersoneseNewTerrain", Scene);
            Assert.InRange(EnvironmentConditions.GameTime - before, hours, hours + 0.05);
            Assert.Equal(100f * spawn, Player.transform.position.x, 2);
            // Departure moves q1 to stage 2, records the companion event, and places him between
            // 0.3 and 2.5 from the player.
            Assert.Equal(2, Stage);
            Assert.True(Has("altalix.immcov.q1.companion"));
            Assert.InRange(Vector3.Distance(Fi.transform.position, Player.transform.position), 0.3f, 2.5f);
        }

        // ------------------------------------------------------------------ 2. the companion

        [Fact]
        public void HeFollowsHoldsHisPlaceAndStepsAsideWhenWalkedInto()
        {
            Travelling();
            var start = Player.transform.position;
            // A 15-metre jump is caught up on foot within eight seconds of running.
            Player.Teleport(start + Vector3.forward * 15f, Player.transform.rotation);
            Engine.Run(8f);
            Assert.True(Vector3.Distance(Fi.transform.position, Player.transform.position) < 2f, "he caught up on foot");

            var rest = Fi.transform.position;
            // A sideways step of 1.5 stays within his held distance, so he must not move more than
            // 0.1.
            Player.Teleport(Player.transform.position + Vector3.right * 1.5f, Player.transform.rotation);
            Engine.Run(3f);
            Assert.True(Vector3.Distance(rest, Fi.transform.position) < 0.1f, "a small step does not tug him");

            // The player walks into him at 3 m/s.
            for (int i = 0; i < 45; i++)
            {
                var to = Fi.transform.position - Player.transform.position;
                to.y = 0f;
                Player.CharacterController.Move(to.normalized * 3f * Time.deltaTime);
                Engine.Frame();
            }
            Engine.Run(2f);
            // Pushed into, he has to end more than 1 away from his resting spot.
            Assert.True(Vector3.Distance(rest, Fi.transform.position) > 1f, "he stepped aside");

            // Sixty metres ahead is too far to walk, so he is placed at the player's side instead.
            Player.Teleport(Player.transform.position + Vector3.forward * 60f, Player.transform.rotation);
            Engine.Run(1f);
            Assert.True(Vector3.Distance(Fi.transform.position, Player.transform.position) < 3f, "far behind, he is set at the player's side");
        }

        static Character Foe(Vector3 at)
        {
            var foe = CharacterManager.CreateCharacter("Bandit", at);
            foe.ChangeFaction(Character.Factions.Bandits);
            // Each foe targets only the Player faction and is locked onto the player.
            foe.TargetingSystem.TargetableFactions = new[] { Character.Factions.Player };
            foe.TargetingSystem.SetLockingPoint(Player.LockingPoint);
            return foe;
        }

        [Fact]
        public void HeFightsThePlayersTargetThenTheNearestFoeAndHealsOnlyAfterACalm()
        {
            Travelling();
            var near = Foe(Player.transform.position + new Vector3(4f, 0f, 6f));
            var far = Foe(Player.transform.position + new Vector3(-6f, 0f, 9f));
            // The player locks the farther foe, and the companion must take that target over the
            // nearer one.
            Player.TargetingSystem.SetLockingPoint(far.LockingPoint);
            // Half health at the start, so a regen would show.
            Fi.Stats.SetHealth(Fi.Stats.ActiveMaxHealth * 0.5f);
            Engine.Run(4f);
            Assert.Same(far, Fi.TargetingSystem.LockedCharacter);
            Assert.IsType<AISCombat>(((CharacterAI)Fi.CharacterControl).CurrentAiState);
            Assert.True(Flat(Fi.transform.position, far.transform.position) < 2.5f, "he went at the player's target");

            far.Stats.ReceiveDamage(1000f);
            Engine.Run(1.5f);
            // Once the locked foe dies he turns to the nearest remaining foe. Health stays at half
            // while fighting.
            Assert.Same(near, Fi.TargetingSystem.LockedCharacter);
            Assert.Equal(0.5f, Fi.Stats.CurrentHealth / Fi.Stats.ActiveMaxHealth, 3);

            near.Stats.ReceiveDamage(1000f);
            Engine.Run(4f);
            // Right after the last foe dies, health is still at half: healing waits for a calm.
            Assert.Equal(0.5f, Fi.Stats.CurrentHealth / Fi.Stats.ActiveMaxHealth, 3);
            // Less than one regen step lost in the calm, as to a lingering effect, is no hit.
            Fi.Stats.ReceiveDamage(Fi.Stats.ActiveMaxHealth * 0.005f);
            Engine.Run(4f);
            Assert.True(Fi.Stats.CurrentHealth / Fi.Stats.ActiveMaxHealth > 0.52f, "he regains health after a calm");
            Assert.Contains("[Companion] assists the player against 'Bandit'", Host.Log);
        }

        // ------------------------------------------------------------------ 3. down and rescue

        [Fact]
        public void DownHeIsTendedBackWithBandagesOrALifePotionButNotEmptyHanded()
        {
            Travelling();
            // Enough damage to put him down.
            Fi.Stats.ReceiveDamage(10000f);
            Engine.Run(2f);
            Assert.True(Fi.IsDead);
            Assert.Contains("The Immaculate is down. Dress his wounds before it is too late.", Notes);
            // The harmless mistake: close by, with nothing to tend him with.
            Assert.Contains("You need Bandages or a Life Potion to tend to him.", Notes);
            Engine.Run(3f);
            Assert.True(Fi.IsDead);

            // With two bandages one is used, and he comes back at half health.
            Player.Inventory.ReceiveItemReward(Bandages, 2);
            Engine.Run(4f);
            Assert.True(Fi.Alive);
            Assert.Equal(1, Player.Inventory.ItemCount(Bandages));
            Assert.Equal(0.5f, Fi.Stats.CurrentHealth / Fi.Stats.ActiveMaxHealth, 2);

            Player.Inventory.RemoveItem(Bandages, 1);
            // The second rescue has only the potion, which is used up. Neither death nor failure
            // events are set.
            Player.Inventory.ReceiveItemReward(LifePotion, 1);
            Fi.Stats.ReceiveDamage(10000f);
            Engine.Run(4f);
            Assert.True(Fi.Alive);
            Assert.Equal(0, Player.Inventory.ItemCount(LifePotion));
            Assert.False(Has(ImmaculateDead));
            Assert.False(Has("altalix.immcov.q1.failed"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LeftDownTooLongOrLeftBehindHeIsLost(bool leave)
        {
            Travelling();
            // He goes down 10 away from the player.
            Player.Teleport(Player.transform.position + Vector3.forward * 10f, Player.transform.rotation);
            Fi.Stats.ReceiveDamage(10000f);
            Engine.Run(1f);
            // Either the player leaves the area, or he stays down past 50 and then 10 more. Both
            // ways the companion is removed and q1 fails.
            if (leave) Through(AreaId.ChersoneseDungeonsSmall);
            else
            {
                Engine.Run(50f);
                Assert.NotNull(Fi);
                Engine.Run(10f);
            }
            Assert.Equal(leave ? "ChersoneseDungeonsSmall" : "ChersoneseNewTerrain", Scene);
            Assert.Null(Fi);
            Assert.True(Has("altalix.immcov.q1.failed"));
            Assert.False(Has("altalix.immcov.q1.companion"));
            Assert.Contains("The Immaculate is gone. He will find his way back to his camp, alone.", Notes);
        }

        // ------------------------------------------------------------------ 4. talking to him

        [Fact]
        public void TalkingToHimOpensHisMenuUnlessAFightIsOn()
        {
            Travelling();
            Player.Inventory.ReceiveItemReward(5100510, 1);
            // Talking to him outside a fight opens his menu, which includes the Lexicon choice
            // because item 5100510 is held.
            TalkTo(Fi);
            Assert.Contains("Your sun here is gentle. It warms the stones without trying to kill them.", said);
            Assert.Equal(new[] { "Where should we go now?", "Remind me where we stand.", "(Give the Light Mender's Lexicon) Here. Something to read.", "Let's keep going." }, Offered());
            Pick("Remind me where we stand.");
            Assert.Contains("We walk the Chersonese together, and you show me how your people live. We have only just begun.", said);
            Pick("(Give the Light Mender's Lexicon) Here. Something to read.");
            Assert.Equal(0, Player.Inventory.ItemCount(5100510));
            Assert.True(Has("altalix.immcov.lexicon.lightmender"));
            Assert.DoesNotContain("(Give the Light Mender's Lexicon) Here. Something to read.", Offered());
            Pick("Let's keep going.");
            // "Let's keep going." ends the talk.
            Assert.False(Player.CharacterUI.IsDialogueInProgress);

            // With a foe near, the interaction only plays a refusal line and opens no dialogue.
            Foe(Player.transform.position + Vector3.back * 5f);
            TalkTo(Fi);
            Assert.False(Player.CharacterUI.IsDialogueInProgress);
            Assert.Equal("Not now. Fight first, talk after.", said.Last());
        }

        // ------------------------------------------------------------------ 5. the places

        void TalkAboutThisPlace(params string[] answers)
        {
            // Opens his menu, asks about the place, picks each answer given, then runs briefly so
            // the rewards land.
            TalkTo(Fi);
            Pick("About this place...");
            foreach (var a in answers) Pick(a);
            Engine.Run(0.2f);
        }

        [Fact]
        public void AtItsPlacesHeAsksToTalkAndEachVitalTeachesItsPassive()
        {
            Travelling();
            float health = Player.Stats.MaxHealth, stamina = Player.Stats.m_maxStamina.CurrentValue;
            // This position is one of his places, and reaching it raises a notification and plays
            // sound 40006 on him.
            Player.Teleport(new Vector3(1470f, 0f, 533f), Player.transform.rotation);
            Engine.Run(2f);
            Assert.Contains("The Immaculate has something to say.", Notes);
            Assert.Contains(Global.AudioManager.Played, p => (int)p.Sound == 40006 && p.At == Fi.transform);
            TalkAboutThisPlace("That's life at sea. You fix what breaks while you keep sailing.");
            // The wreck teaches passive -71106 and adds 5 max health. The place topic then closes.
            Assert.True(Has("altalix.immcov.q1.place.wreck") && Has("altalix.immcov.q1.vital.health"));
            Assert.True(Player.Inventory.SkillKnowledge.IsItemLearned(-71106));
            Assert.Equal(health + 5f, Player.Stats.MaxHealth);
            Assert.DoesNotContain("About this place...", Offered());

            // The hyena burrow, first of the small dungeons.
            Pick("Let's keep going.");
            // The burrow behind the small dungeons' door teaches stamina passive -71107 (+5
            // stamina), but not the mana passive -71108.
            Through(AreaId.ChersoneseDungeonsSmall);
            Engine.Run(2f);
            TalkAboutThisPlace();
            Assert.Contains("Hyenas do not outfight their prey. They outlast it. Endurance is just patience with legs.", said);
            Assert.True(Player.Inventory.SkillKnowledge.IsItemLearned(-71107));
            Assert.Equal(stamina + 5f, Player.Stats.m_maxStamina.CurrentValue);
            Assert.False(Player.Inventory.SkillKnowledge.IsItemLearned(-71108));
        }

        [Fact]
        public void APlaceReachedDuringAFightSignalsOnceTheFightIsOver()
        {
            Travelling();
            Player.Teleport(new Vector3(1470f, 0f, 533f), Player.transform.rotation);
            // A foe is nearby on arrival, so the notice waits.
            var foe = Foe(Player.transform.position + Vector3.back * 5f);
            Engine.Run(2f);
            Assert.DoesNotContain("The Immaculate has something to say.", Notes);
            foe.Stats.ReceiveDamage(1000f);
            Engine.Run(2f);
            // Once the foe dies the delayed notice appears.
            Assert.Contains("The Immaculate has something to say.", Notes);
        }

        // ------------------------------------------------------------------ 6. Zephyrien

        [Fact]
        public void ZephyrienComesOutForTheEncounterAndIsBeatenNotKilled()
        {
            SwornAt("ChersoneseDungeonsSmall");
            // Before departure the game's help event can still be added. It is removed again so
            // departure starts without it.
            Assert.True(QuestEventManager.Instance.AddEvent(ZephyrienHelps));
            QuestEventManager.Instance.RemoveEvent(ZephyrienHelps);
            Depart();
            // While travelling with him, the help event is refused.
            Assert.False(QuestEventManager.Instance.AddEvent(ZephyrienHelps));
            Assert.False(Has(ZephyrienHelps));

            Through((AreaId)115);
            Engine.Run(2f);
            var zeph = CharacterManager.Instance.GetCharacter("XVuyIaCAVkatv89kId9Uqw");
            // On entering area 115 the fighting body is inactive, and the log shows the selector
            // was opened to the encounter.
            Assert.False(zeph.gameObject.activeInHierarchy);
            Assert.Contains("[Graph] HolyMission_Zephyrien: 1 Zephyrien selector(s) open to the Q1 encounter.", Host.Log);

            Player.Teleport(new Vector3(0f, 0f, 20f), Player.transform.rotation);
            Engine.Run(2f);
            Assert.Contains("A Scourge beast walking beside a human? Stand aside, I'll end it.", said);
            // Walking close starts the encounter, which lets the fighting body out, removes the
            // non-fighting figure, makes Zephyrien hostile to the player, and has the companion
            // target him.
            Assert.True(zeph.gameObject.activeInHierarchy, "the tree let his fighting body out");
            Assert.False(GameObject.Find("UNPC_ZephyrienA"));
            Assert.Equal(Character.Factions.Bandits, zeph.Faction);
            Assert.Same(Player, zeph.TargetingSystem.LockedCharacter);
            Assert.Same(zeph, Fi.TargetingSystem.LockedCharacter);

            // 85 % of his health lost ends the fight: he lives, is invincible and casting, has no
            // faction, and the companion drops its target.
            zeph.Stats.ReceiveDamage(zeph.Stats.ActiveMaxHealth * 0.85f);
            Engine.Run(1.5f);
            Assert.True(Has("altalix.immcov.q1.zephyrien"));
            Assert.True(zeph.Alive && zeph.Invincible && zeph.IsCasting);
            Assert.Equal(Character.Factions.NONE, zeph.Faction);
            Assert.Null(Fi.TargetingSystem.LockedCharacter);
            Assert.Contains("By Elatt's light... That thing fought to protect you, not to kill.", said);
        }

        // ------------------------------------------------------------------ 7. sailing

        [Fact]
        public void AfterTheLeyLineTalkHeSailsAwayAndManaIsLearnedOnceThePlayerHasMana()
        {
            Travelling();
            // Both other vitals are set, so the ley-line talk, which records the mana vital, is
            // the last.
            Add("altalix.immcov.q1.vital.health");
            Add("altalix.immcov.q1.vital.stamina");
            Through((AreaId)105);
            Engine.Run(2f);
            TalkAboutThisPlace();
            Assert.True(Has("altalix.immcov.q1.vital.mana"));
            // Without mana the mana passive waits.
            Assert.False(Player.Inventory.SkillKnowledge.IsItemLearned(-71108), "no mana, no mana passive yet");
            var boats = new Vector3(-437.8f, 0f, -82.5f);
            // Over the next nine seconds he walks to within 1 of the boats, and nine more later he
            // is gone: stage 3, the companion event cleared, and a notification.
            Engine.Run(9f);
            Assert.True(Flat(Fi.transform.position, boats) < 1f, "he walked to the boats");
            Engine.Run(9f);
            Assert.Equal(3, Stage);
            Assert.False(Has("altalix.immcov.q1.companion"));
            Assert.Null(Fi);
            Assert.Contains("The Immaculate took one of the Fourth Watcher's boats.", Notes);

            // With one mana point, the next area change teaches passive -71108 and sets max mana
            // to 5.
            Player.Stats.ManaPoint = 1;
            Through(AreaId.Chersonese);
            Assert.True(Player.Inventory.SkillKnowledge.IsItemLearned(-71108));
            Assert.Equal(5f, Player.Stats.m_maxManaStat.CurrentValue);
            Assert.Null(Fi);
        }

        // ------------------------------------------------------------------ 8. the report

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void YouMadeItBackPaysOnlyWhenHeCameBack(bool lost)
        {
            SwornAt("EmercarDungeonsSmall");
            // The lost case sets q1 to stage 1 with failure. The returned case sets stage 2 plus
            // the Lexicon event.
            if (lost) { Add("altalix.immcov.q1.stage", 1); Add("altalix.immcov.q1.failed"); }
            else { Add("altalix.immcov.q1.stage", 2); Add("altalix.immcov.lexicon.lightmender"); }
            int silver = Player.Inventory.ContainedSilver;
            // Closes any talk left over from SwornAt before speaking to him again.
            Player.CharacterUI.DialoguePanel.Hide();
            TalkTo(Named("Immaculate"));
            Pick("You made it back.");
            Assert.DoesNotContain("You made it back.", Offered());
            Assert.True(Has("HbTd6ustoU-VhQeidJcAEw"));
            Assert.Equal(lost ? 2 : 4, Stage);
            // Only the return pays: 50 silver, two life potions and one item -71105, and the
            // journal for -71101 is completed. The lost case pays nothing and the journal is
            // failed.
            Assert.Equal(lost ? 0 : 50, Player.Inventory.ContainedSilver - silver);
            Assert.Equal(lost ? 0 : 2, Player.Inventory.ItemCount(LifePotion));
            Assert.Equal(lost ? 0 : 1, Player.Inventory.ItemCount(-71105));
            var journal = Player.Inventory.QuestKnowledge.GetItemFromItemID(-71101).GetComponent<QuestProgress>();
            Assert.Equal(lost ? QuestProgress.ProgressState.Failed : QuestProgress.ProgressState.Completed, journal.m_progressState);
        }

        // ------------------------------------------------------------------ 9. doors

        [Fact]
        public void WhileTravellingDoorsOutOfTheChersoneseStayShutAndBuracKeepsCierzo()
        {
            Travelling();
            var burac = Named("Burac Carillon");
            // Burac stands at x 140.5 while the player travels with the companion.
            Assert.Equal(140.5f, burac.transform.position.x, 1);
            // The Cierzo door leaves the player in the open world, with Burac's refusal.
            Through(AreaId.CierzoVillage);
            Assert.Equal("ChersoneseNewTerrain", Scene);
            Assert.Contains("Hold it. That's an Immaculate, [PlayerName]. It isn't crossing my gate.", said);
            Pick("He's with me.");
            Assert.Equal("And I'm with Cierzo. Move along.", said.Last());

            // The marsh door is refused by his own line, logged with the rule that refused it.
            Through(AreaId.HallowedMarsh);
            Assert.Equal("ChersoneseNewTerrain", Scene);
            Assert.Equal("Not yet. We have not finished with this land.", said.Last());
            Assert.Contains("[Doors] door to HallowedMarsh refused by 'Q1: the Chersonese only, Burac at Cierzo'", Host.Log);

            // The small dungeons' door, inside the Chersonese, lets the player through with him.
            Through(AreaId.ChersoneseDungeonsSmall);
            Assert.Equal("ChersoneseDungeonsSmall", Scene);
            Assert.NotNull(Fi);
        }

        // ------------------------------------------------------------------ 10. cloth

        [Fact]
        public void ACharacterWithoutVisualsIsNotAskedToSettleItsCloth()
        {
            Host.NewGame();
            var bare = CharacterManager.CreateCharacter("Stripped", Vector3.zero);
            // The character's visuals are destroyed before the teleport.
            UnityEngine.Object.DestroyImmediate(bare.Visuals.gameObject);
            var dressed = CharacterManager.CreateCharacter("Dressed", Vector3.zero);
            var to = new Vector3(7f, 0f, 3f);
            bare.Teleport(to, Quaternion.identity);
            dressed.Teleport(to, Quaternion.identity);
            // A character without visuals still teleports, and one with visuals has its cloth
            // settled at the destination.
            Assert.Equal(to, bare.transform.position);
            Assert.Equal(to, dressed.Visuals.m_clothSettledAt);
        }
    }
}
