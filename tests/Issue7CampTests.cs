/*
 * Drives the Covenant's camp features end to end on the test host: greetings and choices by kind,
 * drawing and accepting errands, fetch hand-ins, hunter nets, walks that follow the player, stalls
 * and their restock, the errand log, and the temple guard who refuses a lone member. Each test
 * starts with NewGame, which builds a save from rally events and quest-event stacks and then
 * travels to a scene. As each scene loads, the instance's sceneLoaded handler adds the camp's
 * Immaculate body and any doors listed in `doors`. A door therefore has to be listed before the
 * travel that should hold it. Talk opens a conversation, and `said` collects every line spoken
 * from then on.
 */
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
    /// Issue 7: the Covenant's camps. The game's part (the rallied kin's events, the Immaculate body
    /// a camp clone copies, the doors of the open world) is set up here.
    public class Issue7CampTests : IDisposable
    {
        /// <summary>
        /// Static, so one list is shared by every test. Talk clears it, so said[0] is the greeting
        /// and said.Last() is the newest line.
        /// </summary>
        static readonly List<string> said = new();
        /// <summary>
        /// A static constructor runs once per type, so the handler is subscribed once even though
        /// xUnit builds a new instance for every test. A node without a statement adds null.
        /// </summary>
        static Issue7CampTests() => DialogueTree.OnSay += n => said.Add(n.statement?.text);

        /// (scene, door area, door spawn, door position) the game has in that scene.
        readonly List<(string scene, int area, int spawn, Vector3 at)> doors = new();
        /// <summary>
        /// Kept in a field so Dispose can unsubscribe the same delegate instance it subscribed.
        /// </summary>
        readonly Action<Scene, LoadSceneMode> content;

        public Issue7CampTests()
        {
            content = (s, _) =>
            {
                // Each camp scene holds the game's Immaculate, whose body the rallied clones copy.
                if (s.name.EndsWith("DungeonsSmall"))
                    CharacterManager.CreateCharacter("", new Vector3(2390, 0, -20)).m_nameLocKey = "Horror_Immaculate";
                // `doors` is an instance field, so it starts empty in each test. Only the entries
                // for the scene just loaded become doors.
                foreach (var d in doors.Where(d => d.scene == s.name))
                {
                    var door = new GameObject("Door_" + d.area).AddComponent<InteractionSwitchArea>();
                    // The stored int is cast to the area enum, for example 202 for the marsh nets
                    // door that Door(202) later looks up.
                    door.Area = (AreaManager.AreaEnum)d.area;
                    door.SpawnPoint = d.spawn;
                    door.transform.position = d.at;
                }
            };
            // Registered per test instance. Without the matching removal in Dispose, an earlier
            // test's handler would keep adding bodies and doors to later tests' scenes.
            SceneManager.sceneLoaded += content;
        }

        public void Dispose()
        {
            SceneManager.sceneLoaded -= content;
            // Stops any dialogue left open so the next test does not start inside it. The ?.
            // covers the case where none is open.
            DialogueTree.currentDialogue?.Stop(false);
        }

        static QuestEventManager Events => QuestEventManager.Instance;
        /// <summary>
        /// For example, Camp("jager.marsh", "offer") gives "altalix.immcov.camp.jager.marsh.offer".
        /// </summary>
        static string Camp(string id, string what) => $"altalix.immcov.camp.{id}.{what}";
        /// <summary>
        /// The tests read camp state from these stacks: an errand's offer or active stack (2000 for
        /// the fetches, 3000 for the nets, 1007 for the walks here) and the count in done.
        /// </summary>
        static int Stack(string uid) => Events.GetEventCurrentStack(uid);

        /// A new game whose save has these kin rallied (and the given events), then the trip to a scene.
        static void NewGame(string scene, string[] rallied, params (string uid, int stack)[] events)
        {
            // Qualified with Host because a bare NewGame here would resolve to this class's own
            // overload rather than the host's.
            Host.NewGame("Berg");
            // Rally events are added with no stack. Only their presence marks a kin as rallied.
            foreach (var id in rallied) Events.AddEvent("altalix.immcov.rally." + id);
            // Added before the travel, so the camp scene loads with the errand state already in
            // place.
            foreach (var (uid, stack) in events) Events.AddEvent(uid, stack);
            Travel(scene);
        }

        static void Travel(string scene, int spawn = 0)
        {
            // Loads the scene at the given spawn with no fade. Running 2 seconds afterwards gives
            // the load and the sceneLoaded handler time to finish.
            NetworkLevelLoader.Instance.LoadLevel(scene, spawn, 0f);
            Engine.Run(2f);
        }

        /// The player walks up to him and presses the interaction key.
        static void Talk(string name)
        {
            var npc = GameObject.Find(name);
            // Unity's bool conversion is false for a missing or destroyed object, so this fails
            // with the name when the NPC is absent.
            Assert.True(npc, name + " is not there");
            // Puts the player one unit behind the NPC on z so the interaction reaches him.
            Player.Teleport(npc.transform.position + new Vector3(0, 0, -1), Quaternion.identity);
            Player.CharacterUI.DialoguePanel.Hide();
            // Cleared before the interaction so the lines collected are only this conversation's.
            said.Clear();
            Player.OnInteractButtonDown();
            Player.OnInteractButtonUp();
            // One frame lets the interaction open the dialogue before the assertion below checks
            // for it.
            Engine.Frame();
            Assert.NotNull(DialogueTree.currentDialogue);
        }

        /// <summary>
        /// Reads the name from the prefab, so expected lines follow whatever name the game gives
        /// the item.
        /// </summary>
        static string Item(int id) => ResourcesPrefabManager.Instance.GetItemPrefab(id).Name;

        /// The game's bandit loot table of the marsh, a loaded resource prefab.
        static readonly Lazy<Dropable> marshLoot = new(() =>
        {
            var go = new GameObject("DropTable_BanditArcher_HallowedMarsh_Med");
            var t = go.AddComponent<DropTable>();
            // The single drop, 4000250, is what each slain hunter is expected to carry in the nets
            // test.
            t.m_itemDrops.Add(new ItemDropChance { ItemID = 4000250 });
            Engine.MarkAsset(go);
            return go.AddComponent<Dropable>();
        });

        /// <summary>
        /// Looks up hunter ids 0 to 3 and drops those that are absent, so the length is the squad
        /// size: 3 at tier 2 and 4 at tier 3 in these tests.
        /// </summary>
        static Character[] Hunters(string id) => Enumerable.Range(0, 4)
            .Select(i => CharacterManager.Instance.GetCharacter($"altalix.immcov.hunter.{id}.{i}")).Where(h => h).ToArray();

        /// The player takes the door to that area in this scene.
        static void Door(int area)
        {
            // First throws when no door with that area exists, so the door must have been listed
            // before the scene was loaded.
            var door = UnityEngine.Object.FindObjectsOfType<InteractionSwitchArea>().First(d => (int)d.Area == area);
            door.Activate(Player);
            Engine.Run(2f);
        }

        /// <summary>
        /// Salt is the Salt Wind kin's object name in camp, and Ask is the line that asks for an
        /// errand.
        /// </summary>
        const string Salt = "ImmCov_Rallied_wild.chersonese", Ask = "Do you need anything from me?";

        [Fact]
        public void CampTalkGreetsByKindAndShowsOnlyTheChoicesWhoseConditionHolds()
        {
            // The wild kin of the Salt Wind, with a fetch errand under way.
            NewGame("ChersoneseDungeonsSmall", new[] { "wild.chersonese" }, (Camp("wild.chersonese", "active"), 2000));
            Talk(Salt);
            Assert.Equal("Quiet. Still quiet. I keep waiting for the noise to come back.", said[0]);
            Assert.Equal(new[] { "What did you ask of me again?", "Farewell." }, Offered());

            // The willing runed one teaches the rune, and with no errand under way he offers one.
            NewGame("AntiqueFieldDungeonsSmall", new[] { "runed" });
            Talk("ImmCov_Rallied_runed");
            Assert.Equal("My runes itch less among kin. Strange. I did not know they could.", said[0]);
            Assert.Equal(new[] { Ask, "Teach me how to quiet the leash.", "Farewell." }, Offered());
            Pick("Teach me how to quiet the leash.");
            // -71114 is the skill that the item dump lists as Quiet, an AttackSkill.
            Assert.True(Player.Inventory.SkillKnowledge.IsItemLearned(-71114));
            // Once the rune is learned, its condition fails and the choice disappears.
            Assert.DoesNotContain("Teach me how to quiet the leash.", Offered());
        }

        [Fact]
        public void AnErrandIsDrawnOnceKeptUntilAcceptedAndThenNotOfferedAgain()
        {
            NewGame("HallowedDungeonsSmall", new[] { "jager.marsh" });
            Talk("ImmCov_Rallied_jager.marsh");
            Assert.Equal("The pack sleeps here now. It is strange, to rest without a leash pulling at my neck.", said[0]);
            Pick(Ask);
            int offer = Stack(Camp("jager.marsh", "offer"));
            string line = said.Last();
            // The drawn errand is stored as the offer stack, and any draw falls between 1000 and
            // 3999.
            Assert.InRange(offer, 1000, 3999);
            Assert.Contains("Not now.", Offered());
            Pick("Not now.");
            Assert.Equal("Then another time.", said.Last());

            // Asked again, he repeats the same errand.
            Pick(Ask);
            Assert.Equal(line, said.Last());
            // The unchanged stack shows that the second ask replays the stored errand instead of
            // drawing again.
            Assert.Equal(offer, Stack(Camp("jager.marsh", "offer")));
            // The first choice accepts. Accepting moves the stack from offer to active and removes
            // offer.
            Pick(Offered()[0]);
            Assert.Equal(offer, Stack(Camp("jager.marsh", "active")));
            Assert.False(Events.HasQuestEvent(Camp("jager.marsh", "offer")));
            // Checked only if a dialogue is still open, since accepting may end the conversation.
            if (DialogueTree.currentDialogue != null) Assert.DoesNotContain(Ask, Offered());
        }

        [Fact]
        public void AFetchTakesTheWantedItemsPaysOneRewardAndRestsADay()
        {
            // The kin of the Dunes wants 6 of item 6000070.
            NewGame("AbrassarDungeonsSmall", new[] { "wild.abrassar" }, (Camp("wild.abrassar", "offer"), 2000));
            Talk("ImmCov_Rallied_wild.abrassar");
            Pick(Ask);
            Assert.Equal($"The Scourge took my taste for most things, but not for everything. Bring me 6 {Item(6000070)}.", said.Last());
            Pick("I'll bring it.");
            Assert.Equal("I will wait. I am good at that.", said.Last());

            // One short: the hand-in is not offered, only the reminder.
            Player.Inventory.ReceiveItemReward(6000070, 5, false);
            Talk("ImmCov_Rallied_wild.abrassar");
            Assert.Equal(new[] { "What did you ask of me again?", "Farewell." }, Offered());

            // Now 7 are held. Handing in 6 leaves the 1 checked below.
            Player.Inventory.ReceiveItemReward(6000070, 2, false);
            Talk("ImmCov_Rallied_wild.abrassar");
            Pick("Here is what you asked for.");
            Assert.Equal("Good. Take this. Your kind need it more than I do.", said.Last());
            Assert.Equal(1, Player.Inventory.ItemCount(6000070));
            Assert.Equal(1, Stack(Camp("wild.abrassar", "done")));
            // Exactly one of the two reward items is paid.
            Assert.Equal(1, new[] { 4300340, 4300330 }.Sum(Player.Inventory.ItemCount));

            // He rests a day before the next errand.
            Pick(Ask);
            Assert.Equal("Not today. Come back tomorrow.", said.Last());
            // Adding 24 game hours ends the day of rest. Talking again starts a fresh conversation
            // that rereads the condition.
            EnvironmentConditions.GameTime += 24;
            Talk("ImmCov_Rallied_wild.abrassar");
            Pick(Ask);
            Assert.True(Events.HasQuestEvent(Camp("wild.abrassar", "offer")));
        }

        [Fact]
        public void NetsBringTheSquadNearTheDoorAndItsDeathClearsTheErrandForTheReport()
        {
            // Forces the marsh loot table into existence before the marsh loads, so the hunters
            // can take it.
            _ = marshLoot.Value;
            // The Dead Roots kin (tier 2) sent the player after the hunters outside area 202.
            doors.Add(("HallowedMarshNewTerrain", 202, 0, new Vector3(300, 0, 0)));
            NewGame("HallowedMarshNewTerrain", new[] { "jager.deadroots" }, (Camp("jager.deadroots", "active"), 3000));
            // No squad exists yet at the arrival spawn, before the player comes near the door.
            Assert.Empty(Hunters("jager.deadroots"));

            // Thirty units from the door is close enough to bring the squad out.
            Player.Teleport(new Vector3(300, 0, -30), Quaternion.identity);
            Engine.Run(2f);
            var squad = Hunters("jager.deadroots");
            Assert.Equal(3, squad.Length);
            foreach (var h in squad)
            {
                Assert.Equal(Character.Factions.Bandits, h.Faction);
                // Tier 2 gives 320 health and a first damage modifier near 1.1. The tier 3 test
                // expects 420 and about 1.2.
                Assert.Equal(320f, h.Stats.MaxHealth);
                Assert.InRange(h.Stats.m_damageTypesModifier[0].CurrentValue, 1.09f, 1.11f);
                Assert.Equal("DropTable_BanditArcher_HallowedMarsh_Med", h.GetComponent<LootableOnDeath>().LootDrops[0].Dropper.name);
            }

            // 1000 damage is more than the 320 health, so each hunter dies.
            foreach (var h in squad) h.Stats.ReceiveDamage(1000f);
            Engine.Run(2f);
            Assert.All(squad, h => Assert.Equal(1, h.Inventory.ItemCount(4000250)));
            // The squad's death sets nets.cleared, which is what makes the report choice appear at
            // the camp.
            Assert.True(Events.HasQuestEvent(Camp("jager.deadroots", "nets.cleared")));
            Assert.Contains("The hunters are scattered. The Immaculate of the Dead Roots will want to know.", Player.CharacterUI.Notifications);

            Travel("HallowedDungeonsSmall");
            Talk("ImmCov_Rallied_jager.deadroots");
            Pick("The hunters are gone.");
            Assert.Equal("Then we sleep a little easier tonight. Take this.", said.Last());
            Assert.Equal(1, Stack(Camp("jager.deadroots", "done")));
            Assert.Equal(1, new[] { 4300230, 4300350 }.Sum(Player.Inventory.ItemCount));
            // The report consumes nets.cleared after paying the reward.
            Assert.False(Events.HasQuestEvent(Camp("jager.deadroots", "nets.cleared")));
        }

        [Fact]
        public void AWalkFollowsThePlayerInHisRegionAndEndsWithHisRewardAtTheDungeon()
        {
            // The Salt Wind kin wants to see the small dungeon of spawn 1 (area 150).
            const string walker = "ImmCov_Walker_wild.chersonese";
            // The camp's door to area 101 stands at (2390, 0, 0), near the body the handler places
            // at (2390, 0, -20).
            doors.Add(("ChersoneseDungeonsSmall", 101, 0, new Vector3(2390, 0, 0)));
            foreach (int area in new[] { 100, 115, 201, 150 })
                doors.Add(("ChersoneseNewTerrain", area, 1, new Vector3(area, 0, 0)));
            // An offer stack of 1007 is this kin's walk to the small dungeon.
            NewGame("ChersoneseDungeonsSmall", new[] { "wild.chersonese" }, (Camp("wild.chersonese", "offer"), 1007));
            Talk(Salt);
            Pick(Ask);
            Assert.Equal("I have watched this land from a cave for too long. Walk with me to Chersonese Small Dungeon 1. I want to see it with my own eyes.", said.Last());
            Pick("Let's go.");
            Assert.Equal("Lead the way.", said.Last());
            Assert.Null(DialogueTree.currentDialogue);
            Engine.Run(1f);
            // Taking the walk replaces the camp kin with a walker carrying a component found by
            // its type name.
            Assert.False(GameObject.Find(Salt));
            Assert.Contains(GameObject.Find(walker).GetComponents<MonoBehaviour>(), b => b.GetType().Name == "CompanionKeeper");

            // He follows out of the camp, but not into a town, the Holy Mission's path or another region.
            Door(101);
            Assert.Equal("ChersoneseNewTerrain", SceneManagerHelper.ActiveSceneName);
            // Moves the player about 17 units away. After 4 seconds the walker must be within 4.5.
            Player.Teleport(Player.transform.position + new Vector3(12, 0, 12), Quaternion.identity);
            Engine.Run(4f);
            Assert.InRange(Vector3.Distance(GameObject.Find(walker).transform.position, Player.transform.position), 0f, 4.5f);
            string town = "The Immaculate of the Salt Wind stops: \"Not inside their walls. They would draw steel before I drew breath.\"";
            foreach (int area in new[] { 100, 115, 201 })
            {
                Door(area);
                Assert.Equal("ChersoneseNewTerrain", SceneManagerHelper.ActiveSceneName);
                // Areas 100 and 115 get the town refusal, and 201 gets the other-region refusal.
                // Each refusal keeps the player in the same scene.
                Assert.Equal(area == 201 ? "The Immaculate of the Salt Wind stops: \"Not that way. This land is enough for one walk.\"" : town,
                    Player.CharacterUI.Notifications.Last());
            }

            // The dungeon's door: he arrives, thanks the player and goes back to his camp.
            Door(150);
            Engine.Run(2f);
            Assert.Equal(new[] { "So this is Chersonese Small Dungeon 1.", "...Thank you. I will find my way back to the camp." }, said.TakeLast(2));
            // Exactly one of the three walk rewards is paid.
            Assert.Equal(1, new[] { 4300240, 4300250, 4300260 }.Sum(Player.Inventory.ItemCount));
            Assert.Equal(1, Stack(Camp("wild.chersonese", "done")));
            Assert.False(GameObject.Find(walker));
            Assert.True(GameObject.Find(Salt));
        }

        [Fact]
        public void AWalkCalledOffOrLeftDownedFailsWithoutRewardAndHeStandsAgainInCamp()
        {
            const string walker = "ImmCov_Walker_wild.chersonese";
            string offer = Camp("wild.chersonese", "offer");
            doors.Add(("ChersoneseDungeonsSmall", 101, 0, new Vector3(2390, 0, 0)));
            NewGame("ChersoneseDungeonsSmall", new[] { "wild.chersonese" }, (offer, 1007));
            // Round 0 ends the walk by asking him to turn back. Round 1 leaves him downed and
            // walks away.
            for (int round = 0; round < 2; round++)
            {
                Talk(Salt);
                Pick(Ask);
                Pick("Let's go.");
                Engine.Run(1f);
                Door(101);
                if (round == 0)
                {
                    Talk(walker);
                    Pick("Where are we going again?");
                    Assert.Equal("To Chersonese Small Dungeon 1. I want to see it with my own eyes.", said.Last());
                    Pick("Let's head back.");
                    Assert.Equal("As you wish. The cave will still be there.", said.Last());
                    Engine.Run(1f);
                    Assert.False(GameObject.Find(walker));
                }
                else
                {
                    // Struck down he kneels; the player walks off without tending him.
                    var w = GameObject.Find(walker).GetComponent<Character>();
                    w.Stats.ReceiveDamage(1000f);
                    Engine.Run(1f);
                    // 1000 damage leaves him alive, which is the kneeling state rather than death.
                    Assert.True(w.Alive);
                }
                Travel("ChersoneseDungeonsSmall");
                // Both ways of failing leave done at -1, and no reward is paid.
                Assert.Equal(-1, Stack(Camp("wild.chersonese", "done")));
                Assert.Equal(0, new[] { 4300240, 4300250, 4300260 }.Sum(Player.Inventory.ItemCount));
                Assert.True(GameObject.Find(Salt));
                Talk(Salt);
                Pick(Ask);
                // A failed walk also starts the day of rest.
                Assert.Equal("Not today. Come back tomorrow.", said.Last());
                EnvironmentConditions.GameTime += 24;
                // Skips the rest day and puts the walk offer back so the second round can start it
                // again.
                Events.AddEvent(offer, 1007);
            }
            // The notification comes from leaving the downed walker in round 1.
            Assert.Equal("The Immaculate of the Salt Wind is gone. He will find his way back to his camp, alone.", Player.CharacterUI.Notifications.Last());
        }

        [Fact]
        public void StallsAreOfferedOnePerFourErrandsAndTheChosenStallKeepsItsTradesUntilItsRestock()
        {
            string done = Camp("wild.chersonese", "done");
            // With 3 done, no stall is offered. The first stall needs 4 done errands.
            NewGame("ChersoneseDungeonsSmall", new[] { "wild.chersonese" }, (done, 3));
            string[] Stalls() => Offered().Where(t => t.StartsWith("You could keep a stall here")).ToArray();
            Talk(Salt);
            Assert.Empty(Stalls());
            // Done becomes 4, so exactly one stall is offered.
            Events.AddEvent(done, 1);
            Talk(Salt);
            string first = Assert.Single(Stalls());
            // Done becomes 8, so a second stall is offered and the first keeps its place.
            Events.AddEvent(done, 4);
            Talk(Salt);
            Assert.Equal(2, Stalls().Length);
            Assert.Contains(first, Stalls());
            string chosen = Stalls().First(t => t != first);
            Pick(chosen);
            var labels = new[] { "Potions and remedies", "Iron and blades", "Food for the road", "Supplies for travellers", "What the ruins give up" };
            // The merchant stack is the 1-based index of the chosen label. For example, a choice
            // containing "Iron and blades" gives 2.
            Assert.Equal(Array.FindIndex(labels, chosen.Contains) + 1, Stack(Camp("wild.chersonese", "merchant")));
            // Once a stall is chosen, no more stall choices are offered.
            Assert.Empty(Stalls());

            Player.Inventory.ReceiveMoneyReward(10000);
            Pick("Show me your wares.");
            var stall = GameObject.Find(Salt).GetComponentInChildren<Merchant>(true);
            Assert.Equal(Player, stall.Buyer);
            Assert.True(stall.MerchantPouch.ContainedSilver >= 200);
            var bought = stall.MerchantPouch.GetContainedItems()[0];
            // `left` is the stall's stack of that item after this purchase, which the later visit
            // must still show.
            int id = bought.ItemID, left = stall.MerchantPouch.ItemStackCount(id) - bought.QuantityInStack;
            Assert.True(stall.Transaction(new[] { bought }, null));
            stall.QuitShop();

            // Away and back within the game run: the stall is as the trade left it.
            Travel("ChersoneseNewTerrain");
            Travel("ChersoneseDungeonsSmall");
            stall = GameObject.Find(Salt).GetComponentInChildren<Merchant>(true);
            Assert.Equal(left, stall.MerchantPouch.ItemStackCount(id));
            // Split gives one more piece than there are occurrences, so this count grows by one
            // for each restock line logged.
            int restocks = Host.Log.Split("wild.chersonese: stall restocked").Length;
            // Seventy-two game hours later, one more restock is expected on return.
            EnvironmentConditions.GameTime += 72;
            Travel("ChersoneseNewTerrain");
            Travel("ChersoneseDungeonsSmall");
            Assert.Equal(restocks + 1, Host.Log.Split("wild.chersonese: stall restocked").Length);
        }

        [Fact]
        public void KinsErrandsIsGivenWhenAnErrandStartsAndListsEachCampsErrand()
        {
            // The Marsh Pack's last errand was the nets of area 202; the Salt Wind offers a fetch.
            NewGame("ChersoneseDungeonsSmall", new[] { "wild.chersonese", "jager.marsh" },
                (Camp("jager.marsh", "last"), 3000), (Camp("wild.chersonese", "offer"), 2000));
            var quests = Player.Inventory.QuestKnowledge;
            // -71116 is the errand log quest. It is learned only when an errand starts, here by
            // accepting the fetch.
            Assert.False(quests.IsItemLearned(-71116));
            Talk(Salt);
            Pick(Ask);
            Pick("I'll bring it.");
            // Each camp's log entry is found by a UID built from the camp id.
            QuestLogEntry Entry(string id) => quests.GetItemFromItemID(-71116).GetComponent<QuestProgress>().LogEntries
                .Single(e => e.UID == "altalix.immcov.camp.log." + id);
            Assert.Equal($"The Immaculate of the Salt Wind asked for {Item(6200050)}.", Entry("wild.chersonese").Text);
            Assert.False(Entry("wild.chersonese").IsCompleted);
            Assert.Equal("The Immaculate of the Marsh Pack wants the hunters camped outside Hallowed Marsh Dungeon 1 driven off.", Entry("jager.marsh").Text);
            // The Marsh Pack entry stems from a past errand, so it is already completed.
            Assert.True(Entry("jager.marsh").IsCompleted);

            Player.Inventory.ReceiveItemReward(6200050, 1, false);
            Talk(Salt);
            Pick("Here is what you asked for.");
            Assert.True(Entry("wild.chersonese").IsCompleted);
        }

        [Fact]
        public void TheMonsoonTempleIsRefusedToAMemberPlayingAlone()
        {
            // No kin are rallied, but the faction event with stack 1 makes the player a member.
            NewGame("Monsoon", new string[0], ("altalix.immcov.faction", 1));
            var warp = new GameObject("Warp_Monsoon_Temple").AddComponent<InteractionWarp>();
            warp.WarpName = "Warp_Monsoon_Temple";
            warp.WarpTarget = new GameObject("Temple").transform;
            warp.WarpTarget.position = new Vector3(50, 0, 50);
            Player.Teleport(Vector3.zero, Quaternion.identity);
            warp.Activate(Player);
            // The refused warp leaves the player where he stood, at the origin.
            Assert.Equal(Vector3.zero, Player.transform.position);
            Assert.Equal("A Holy Mission guard bars the door: \"Not you. The Scourge clings to you like smoke.\"", Player.CharacterUI.Notifications.Last());

            // With a second player in the game, the guard lets the member by.
            var friend = CharacterManager.CreateCharacter("Friend", Vector3.one, player: true);
            warp.Activate(Player);
            Assert.Equal(warp.WarpTarget.position, Player.transform.position);
            // Destroyed so the extra player does not remain in later tests.
            UnityEngine.Object.DestroyImmediate(friend.gameObject);
        }

        [Fact]
        public void HunterSquadsGrowWithTheHomeCampsTierAndGoWithoutLootWhereNoTableIsLoaded()
        {
            // The runed one: tier 3, nets at area 402.
            doors.Add(("AntiqueField", 402, 0, new Vector3(20, 0, 0)));
            NewGame("AntiqueField", new[] { "runed" }, (Camp("runed", "active"), 3000));
            var squad = Hunters("runed");
            Assert.Equal(4, squad.Length);
            Assert.All(squad, h => Assert.Equal(420f, h.Stats.MaxHealth));
            Assert.All(squad, h => Assert.InRange(h.Stats.m_damageTypesModifier[0].CurrentValue, 1.19f, 1.21f));
            // This region has no loaded table, so the hunters carry no loot drops and the log
            // reports 'none loaded'.
            Assert.All(squad, h => Assert.Empty(h.GetComponent<LootableOnDeath>().LootDrops));
            Assert.Contains("runed: 4 hunters out (tier 3), loot 'none loaded'", Host.Log);
        }
    }
}
