/*
 * Checks how the plugin changes the camp Immaculate's dialogue and runs the recruitment quest,
 * using graphs built the way the game authors them. Each test starts a game with NewGame, builds a
 * graph with CampGraph and gives it to an Immaculate character through Immaculate. It then plays
 * the talk with Talk, Say and Pick and checks the choices on offer, quest events, journal entries,
 * inventory and Host.Log. The constructor hooks DialogueTree.OnSay so every spoken line is
 * collected in `said`. Dispose removes that hook and stops any talk still open, so one test's
 * conversation cannot leak into the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using NodeCanvas.BehaviourTrees;
using ActionNode = NodeCanvas.DialogueTrees.ActionNode;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using NodeCanvas.Tasks.Actions;
using NodeCanvas.Tasks.Conditions;
using UnityEngine;
using Xunit;
using static ImmaculateCovenant.Tests.Host;

namespace ImmaculateCovenant.Tests
{
    /// The game's reward action in the camp Immaculate's authored graph: the player receives the item.
    public class GiveReward : ActionTask
    {
        /// <summary>
        /// Item handed over by this action, always one at a time. CampGraph uses one ID for the
        /// blade choice and another for the boots choice.
        /// </summary>
        public int ItemID;
        /// <summary>
        /// Runs when the dialogue reaches the ActionNode that holds this task, so the reward
        /// arrives as the player's choice is played.
        /// </summary>
        public override void OnExecute()
        {
            // Gives the item to the first local character. The inventory tests then read the
            // player's item count.
            CharacterManager.Instance.GetFirstLocalCharacter().Inventory.ReceiveItemReward(ItemID, 1);
            // Ends at once with success, so the action node goes straight on to its next
            // connection and the talk returns to the root menu.
            EndAction(true);
        }
    }

    /// Issue 3: the camp Immaculate's dialogue, the recruitment quest "Let Me Dream" and membership, played
    /// from the plugin's start. The camp Immaculate, his authored graph and the game's events are the host's part.
    public class Issue3Tests : IDisposable
    {
        /// <summary>
        /// Emercar is a graph name, which the plugin reads to decide what to weave. Camp is a scene
        /// name, and it is the default for NewGame and Load.
        /// </summary>
        const string Emercar = "Dialogue_Emercar_Immaculate_Real", Camp = "EmercarDungeonsSmall";
        /// <summary>
        /// Member is the plugin's own membership event. Several tests add it directly so they can
        /// play as a sworn member without first running the recruitment.
        /// </summary>
        const string Member = "altalix.immcov.faction", CallToAdventure = "ZYzrMi1skUiJ4BgXXQ3sfw", FactionChosen = "bjVloYMQxk6KXx0gph2A1Q";
        const string EnmerkarVisited = "Cm_v5-h2zUexTtxQUJNNFg", OtherCampVisited = "esrjYN5-c0m8keOg90Y3_w";
        /// <summary>
        /// Choice and line texts are compared exactly against Statement.text, so any change of
        /// wording in the plugin or the graph makes these lookups miss.
        /// </summary>
        const string Gift = "Have you anything for me?", WhoAreYou = "Who are you?", Monster = "What kind of monster are you?";
        const string Proof = "About what you asked of me: I have something to show you.", Oath = "Do you need additional assistance?";
        const string GiveLightMender = "(Give the Light Mender's Lexicon) Here. Something to read.", Farewell = "Farewell.";
        /// <summary>
        /// The three game faction events. FactionChecksOfAnyGraphAcceptTheCovenant builds one
        /// condition per entry, and it expects the commitment quest's list to keep exactly these
        /// three.
        /// </summary>
        static readonly string[] Factions = { "nllwi4FnR0qN7968EsJ07A", "SV3XUncnQU60ozhj9xTRpg", "1tkTEWMPbEGKmWItwxy4kQ" };
        /// <summary>
        /// Every game-owned event these tests read or write. NewGame registers any of them the
        /// dictionary does not know yet, so Occured conditions and AddEvent calls can resolve.
        /// </summary>
        static readonly string[] GameEvents = Factions.Concat(new[] { CallToAdventure, FactionChosen, EnmerkarVisited, OtherCampVisited,
            "P2rqNERqN0O1RhkD1ff7_w", "bm3rB3abI0KFok2x5P0lrg", "vyd636V_RE-RqTzBdB3vYg" }).ToArray();

        /// <summary>
        /// Text of every statement spoken since this test began, in order. Tests check that a line
        /// was spoken rather than that it is on screen.
        /// </summary>
        readonly List<string> said = new();
        /// <summary>
        /// xUnit builds a new instance for each test, so each test subscribes once and collects
        /// only its own lines.
        /// </summary>
        public Issue3Tests() => DialogueTree.OnSay += Heard;
        /// <summary>
        /// The null-conditional call covers tests that leave no conversation open.
        /// </summary>
        public void Dispose() { DialogueTree.OnSay -= Heard; DialogueTree.currentDialogue?.Stop(false); }
        void Heard(StatementNodeExt n) => said.Add(n.statement.text);

        static QuestEventManager Events => QuestEventManager.Instance;
        /// <summary>
        /// Counts non-overlapping occurrences by how much the log shrinks when they are removed.
        /// For example, "ab ab" searched for "ab" shrinks from 5 to 1 character, and 4 / 2 gives 2.
        /// Tests compare counts before and after an action because the log carries over between
        /// tests.
        /// </summary>
        static int Count(string text) => (Host.Log.Length - Host.Log.Replace(text, "").Length) / text.Length;

        /// A new solo game in the camp's scene, with the game's own events known.
        static void NewGame(string scene = Camp, params string[] events)
        {
            // Starts a fresh solo game in the given scene before any events are registered or
            // added.
            Host.NewGame(scene);
            // Registers only UIDs the dictionary does not know yet, so calling NewGame several
            // times in one test (as the gift loop does) never registers the same UID twice.
            foreach (var uid in GameEvents.Where(u => QuestEventDictionary.GetQuestEvent(u) == null))
                QuestEventDictionary.RegisterEvent("Game", new QuestEventSignature(uid));
            // Each starting event must be reported as newly added. A starting event the plugin
            // refuses therefore fails the test here, not at some later assertion.
            foreach (var uid in events) Assert.True(Events.AddEvent(uid));
        }

        /// <summary>
        /// Reloads the scene through the game's level loader, then advances one frame before the
        /// caller checks what load-time code changed.
        /// </summary>
        static void Load(string scene = Camp) { NetworkLevelLoader.Instance.LoadLevel(scene, 0, 0f); Engine.Frame(); }

        /// <summary>
        /// Builds the game's quest-event condition. With invert set, it holds only while the event
        /// has not occurred.
        /// </summary>
        static ConditionTask Occured(string uid, bool invert = false) =>
            new Condition_QuestEventOccured { QuestEventRef = new QuestEventReference { EventUID = uid }, invert = invert };

        /// The game's authored graph of a camp Immaculate: greeting, root menu (monster question, "Who are
        /// you?", gifts, farewell), his journey answer and the gift menu with its refusal.
        static DialogueTreeExt CampGraph(string name)
        {
            // The name is set before the graph is used, because the plugin decides by graph name
            // whether to weave it: Emercar and Caldera camps are woven, the Berg merchant and
            // ImmCov_ trees are not.
            var g = ScriptableObject.CreateInstance<DialogueTreeExt>();
            g.name = name;
            StatementNodeExt Line(string text, string meta = null)
            {
                var n = g.AddNode<StatementNodeExt>();
                n.statement = new Statement(text) { meta = meta };
                n.SetActorName("name_unpc_immaculate_01");
                return n;
            }
            // Each choice gets its own condition. Its outgoing connection comes later from Link,
            // and connections pair with choices in the order they are made.
            MultipleChoiceNodeExt Menu(params (string text, string meta, ConditionTask condition, Node[] path)[] choices)
            {
                var m = g.AddNode<MultipleChoiceNodeExt>();
                m.availableChoices.AddRange(choices.Select(c => new MultipleChoiceNodeExt.Choice(new Statement(c.text) { meta = c.meta }) { condition = c.condition }));
                return m;
            }
            // Connects each node to the next, so Link(a, b, a) makes a loop that returns to a.
            void Link(params Node[] nodes) { for (int i = 1; i < nodes.Length; i++) g.ConnectNodes(nodes[i - 1], nodes[i]); }
            ActionNode Act(ActionTask task) { var a = g.AddNode<ActionNode>(); a.action = task; return a; }

            var greeting = Line("Hss... A human, and not running.");
            // The gift choice shows only once CallToAdventure has occurred. The meta keys label
            // each choice for the plugin.
            var root = Menu((Monster, "Neutral_SQ_Immaculate_06", null, null), (WhoAreYou, "Neutral_SQ_Immaculate_07", null, null),
                (Gift, "Neutral_SQ_Immaculate_10", Occured(CallToAdventure), null), (Farewell, null, null, null));
            var about = Menu(("Where do you come from?", null, null, null), ("What do you want here?", null, null, null));
            var gifts = Menu(("The blade.", null, null, null), ("The boots.", null, null, null), ("Keep them.", null, null, null));
            Link(greeting, root);
            // The Link calls for the root menu follow its choice order: monster answer, "Who are
            // you?", gifts, then farewell ending the talk.
            Link(root, Line("The Scourge made me. I did not ask it to."), root);
            Link(root, Line("I have no name you could say."), about);
            Link(root, Line("Take one of these. I have no use for them."), gifts);
            Link(root, g.AddNode<FinishNode>());
            Link(about, Line("From under the ground."), root);
            // The second "about" choice leads to the journey answer, which carries its own meta,
            // then to a farewell line and the end.
            Link(about, Line("I am on a journey.", "Neutral_SQ_Immaculate_27"), Line("Go well, human."), g.AddNode<FinishNode>());
            // The gift links follow the gift menu's order. The blade gives one item directly, and
            // the boots give 3000012 wrapped in an ActionList.
            Link(gifts, Act(new GiveReward { ItemID = 2000010 }), root);
            Link(gifts, Act(new ActionList { actions = { new GiveReward { ItemID = 3000012 } } }), root);
            // Refusing gets a reply with its own meta and starts a music event before the talk
            // goes back to the root menu.
            Link(gifts, Line("You are considerate.", "Neutral_SQ_Immaculate_17"), Act(new StartMusicEvent()), root);
            return g;
        }

        /// The camp Immaculate standing in the scene, his dialogue controller holding his authored graph.
        static DialogueTreeController Immaculate(DialogueTreeExt graph)
        {
            var rig = new GameObject("Dialogue");
            // The dialogue rig hangs under a new character at (2, 0, 2), keeping its local
            // position.
            rig.transform.SetParent(CharacterManager.CreateCharacter("Immaculate", new Vector3(2f, 0f, 2f)).transform, false);
            var ctrl = rig.AddComponent<DialogueTreeController>();
            // The controller holds the authored asset. GetInstance later returns the copy that
            // this controller actually runs.
            ctrl.graph = graph;
            return ctrl;
        }

        /// The player walks away from any talk in progress, then speaks to him.
        static void Talk(DialogueTreeController ctrl)
        {
            // Closes any conversation first, so the request always opens a fresh talk that starts
            // from the greeting.
            Player.CharacterUI.DialoguePanel.Hide();
            Player.CharacterUI.DialoguePanel.RequestStartDialogue(ctrl);
        }
        /// <summary>
        /// Null when no dialogue runs or when the current node is not a choice menu.
        /// </summary>
        static MultipleChoiceNodeExt Menu => DialogueTree.currentDialogue?.currentNode as MultipleChoiceNodeExt;
        /// <summary>
        /// Returns -1 when no choice has that exact text.
        /// </summary>
        static int Index(string text) => Menu.availableChoices.FindIndex(c => c.statement.text == text);
        /// <summary>
        /// `offered` holds indices into availableChoices for the choices now shown. A hidden choice
        /// is therefore not offered, even though it stays in the list.
        /// </summary>
        static bool Offered(string text) => Menu != null && Menu.offered.Any(i => Menu.availableChoices[i].statement.text == text);
        static void Say(DialogueTreeController ctrl, params string[] picks) { Talk(ctrl); foreach (var p in picks) Pick(p); }
        /// <summary>
        /// Null when the quest is unknown, has no QuestProgress, or has no log entry with that UID.
        /// </summary>
        static QuestLogEntry Entry(int quest, string uid) => (Player.Inventory.QuestKnowledge.GetItemFromItemID(quest)?.GetComponent<QuestProgress>()?.LogEntries)?.FirstOrDefault(e => e.UID == uid);

        [Fact]
        public void CampGraphsAreWovenOncePerInstanceAndRuntimeTreesAreNotCloned()
        {
            NewGame();
            var emercar = CampGraph(Emercar);
            // Counted before the controller asks for an instance, so exactly one new weave message
            // can be checked afterwards.
            int authored = emercar.allNodes.Count, before = Count($"[Dialogue] {Emercar}: Covenant branches injected.");
            var ctrl = Immaculate(emercar);
            var instance = ctrl.GetInstance(emercar);
            // The instance is cached per controller. Asking again, whether with the source or with
            // the instance itself, returns the same object.
            Assert.Same(instance, ctrl.GetInstance(emercar));
            Assert.Same(instance, ctrl.GetInstance(instance));
            Assert.NotSame(emercar, instance);
            // Nodes are added only to the instance, while the authored asset keeps its original
            // node count.
            Assert.True(instance.allNodes.Count > authored);
            Assert.Equal(authored, emercar.allNodes.Count);
            Assert.Equal(before + 1, Count($"[Dialogue] {Emercar}: Covenant branches injected."));

            // Another camp's graph, through a graph owner of another kind, is woven too; a graph of no camp is not.
            var owner = new GameObject("Caldera rig").AddComponent<BehaviourTreeOwner>();
            // Another kind of owner weaves a camp graph too. Caldera's copy gains the oath choice,
            // while a merchant graph keeps exactly the authored number of nodes.
            var caldera = (DialogueTree)owner.GetInstance(CampGraph("Dialogue_Caldera_Immaculate_Real"));
            Assert.Contains(caldera.allNodes.OfType<MultipleChoiceNodeExt>().SelectMany(m => m.availableChoices), c => c.statement.text == Oath);
            Assert.Equal(authored, owner.GetInstance(CampGraph("Dialogue_Berg_Merchant")).allNodes.Count);

            // The plugin's own trees run as they are, on the controller that asks for them.
            var runtime = CampGraph("ImmCov_Walk_Test");
            // A tree named like the plugin's own trees is returned as it is, bound to the asking
            // controller, and gains no nodes.
            Assert.Same(runtime, ctrl.GetInstance(runtime));
            Assert.Same(ctrl, runtime.agent);
            Assert.Equal(authored, runtime.allNodes.Count);
        }

        [Fact]
        public void FactionChecksOfAnyGraphAcceptTheCovenant()
        {
            NewGame("Berg");
            var guard = ScriptableObject.CreateInstance<DialogueTreeExt>();
            guard.name = "Dialogue_Berg_Guard";
            var menu = guard.AddNode<MultipleChoiceNodeExt>();
            // Builds one quest-event condition per game faction. "Ally." is shown if any faction
            // event occurred, and "Choose a side." only if none has.
            ConditionList List(ConditionList.ConditionsCheckMode mode, bool invert)
            {
                var l = new ConditionList { checkMode = mode };
                foreach (var f in Factions) l.AddCondition(Occured(f, invert));
                return l;
            }
            menu.availableChoices.Add(new MultipleChoiceNodeExt.Choice(new Statement("Ally.")) { condition = List(ConditionList.ConditionsCheckMode.AnyTrueSuffice, false) });
            menu.availableChoices.Add(new MultipleChoiceNodeExt.Choice(new Statement("Choose a side.")) { condition = List(ConditionList.ConditionsCheckMode.AllTrueRequired, true) });
            // One connection per choice, in choice order, so each of the two choices ends the
            // talk.
            guard.ConnectNodes(menu, guard.AddNode<FinishNode>());
            guard.ConnectNodes(menu, guard.AddNode<FinishNode>());
            var bt = ScriptableObject.CreateInstance<BehaviourTree>();
            bt.name = "Tree Behavior UNPC";
            bt.AddNode<BinarySelector>().condition = List(ConditionList.ConditionsCheckMode.AnyTrueSuffice, false);
            var commitment = ScriptableObject.CreateInstance<BehaviourTree>();
            commitment.name = "7011002_Neutral_FactionCommitment_Quest";
            commitment.AddNode<BinarySelector>().condition = List(ConditionList.ConditionsCheckMode.AnyTrueSuffice, false);

            var ctrl = Immaculate(guard);
            Talk(ctrl);
            // A new game at Berg has no faction, so only index 1 ("Choose a side.") is shown.
            Assert.Equal(new[] { 1 }, Menu.offered);
            Assert.True(Events.AddEvent(Member));
            Talk(ctrl);
            // Once Member is added, the any-faction list passes and the all-inverted list fails.
            // Only "Ally." remains, and the log counts both lists as rewritten.
            Assert.Equal(new[] { 0 }, Menu.offered);
            Assert.Contains("[Graph] Dialogue_Berg_Guard: 2 faction inference(s) now include the Covenant.", Host.Log);

            var owner = new GameObject("UNPC").AddComponent<BehaviourTreeOwner>();
            var selector = ((BehaviourTree)owner.GetInstance(bt)).allNodes.OfType<BinarySelector>().Single();
            // The behaviour tree's selector condition also accepts membership, checked on the
            // owner's own instance.
            Assert.True(selector.condition.CheckCondition(owner, null));
            Assert.Contains("[Graph] Tree Behavior UNPC: 1 faction inference(s)", Host.Log);
            // The faction commitment quest itself still asks for one of the game's factions.
            var kept = ((BehaviourTree)owner.GetInstance(commitment)).allNodes.OfType<BinarySelector>().Single();
            // The commitment quest's list keeps its three conditions and still fails for a member.
            Assert.Equal(3, ((ConditionList)kept.condition).conditions.Count);
            Assert.False(kept.condition.CheckCondition(owner, null));
        }

        [Fact]
        public void GiftsCloseForGoodOnceGivenOrRefusedAndForMembers()
        {
            // Each round starts a new game and records its own event. Only the boots leave item
            // 3000012 in the inventory, and refusing leaves none.
            foreach (var (choice, tracked) in new[] { ("The boots.", "altalix.immcov.fi.gift"), ("Keep them.", "altalix.immcov.fi.refused") })
            {
                NewGame(Camp, CallToAdventure);
                var ctrl = Immaculate(CampGraph(Emercar));
                Say(ctrl, Gift, choice);
                Assert.True(Events.HasQuestEvent(tracked), tracked);
                Assert.Equal(choice == "The boots." ? 1 : 0, Player.Inventory.ItemCount(3000012));
                // After the gift branch the talk is back at the root menu. The gift choice has
                // closed there, while farewell stays.
                Assert.NotNull(Menu);
                Assert.False(Offered(Gift));
                Assert.True(Offered(Farewell));
            }
            NewGame(Camp, CallToAdventure);
            var camp = Immaculate(CampGraph(Emercar));
            Talk(camp);
            Assert.True(Offered(Gift));
            // Becoming a member also hides an unused gift choice when the talk is reopened.
            Assert.True(Events.AddEvent(Member));
            Talk(camp);
            Assert.False(Offered(Gift));
        }

        [Fact]
        public void HisStrangerQuestionsAreHiddenFromMembers()
        {
            NewGame();
            var ctrl = Immaculate(CampGraph(Emercar));
            Talk(ctrl);
            // Before membership both stranger questions are shown; after it neither is, and
            // farewell remains.
            Assert.True(Offered(Monster) && Offered(WhoAreYou));
            Assert.True(Events.AddEvent(Member));
            Talk(ctrl);
            Assert.False(Offered(Monster) || Offered(WhoAreYou));
            Assert.True(Offered(Farewell));
        }

        [Theory]
        [InlineData(RecruitmentProof.Cartilage)]
        [InlineData(RecruitmentProof.Mark)]
        [InlineData(RecruitmentProof.Lexicon)]
        public void RecruitmentRunsFromTheOfferThroughAProofToTheOath(RecruitmentProof proof)
        {
            // The visit events are set here so the oath can later be checked to remove them.
            NewGame(Camp, CallToAdventure, EnmerkarVisited, OtherCampVisited);
            Player.Inventory.QuestKnowledge.ReceiveQuest(7011002);
            // Sets up each proof's requirement: four of item 6600140, 250 corruption, or one of
            // item 5100500.
            if (proof == RecruitmentProof.Cartilage) Player.Inventory.ReceiveItemReward(6600140, 4);
            if (proof == RecruitmentProof.Mark) Player.PlayerStats.AffectCorruptionLevel(250f, false);
            if (proof == RecruitmentProof.Lexicon) Player.Inventory.ReceiveItemReward(5100500, 1);
            var ctrl = Immaculate(CampGraph(Emercar));

            // The help offer is reached only through the woven path that runs from "Who are you?"
            // into the "about" menu.
            Say(ctrl, WhoAreYou, "What do you want here?", "Tell me how I can help.");
            Assert.Contains("Bring me three Thorny Cartilage. The Scourge keeps tearing at me, and I mend what it tears.", said);
            // The offer entry is complete and the task entry is not, and the oath stays hidden
            // until a proof is shown.
            Assert.True(Entry(-71100, "altalix.immcov.q0.offered").IsCompleted);
            Assert.False(Entry(-71100, "altalix.immcov.q0.tasks").IsCompleted);
            Assert.False(Offered(Oath));

            Pick(Proof);
            Pick(new Dictionary<RecruitmentProof, string> {
                [RecruitmentProof.Cartilage] = "(Give 3 Thorny Cartilage) For your wounds.",
                [RecruitmentProof.Mark] = "I carry the Scourge in my own flesh. Look.",
                [RecruitmentProof.Lexicon] = "(Give a Lexicon) Here. Something to read." }[proof]);
            Assert.Contains("That is enough. More than most of your kind would ever do for mine.", said);
            // Event suffix: Lexicon maps to "book", and the others use the lower-cased enum name,
            // so Cartilage gives "altalix.immcov.q0.task.cartilage".
            Assert.True(Events.HasQuestEvent("altalix.immcov.q0.task." + (proof == RecruitmentProof.Lexicon ? "book" : proof.ToString().ToLowerInvariant())));
            // Four were received and three handed over, so one remains. The Lexicon is always
            // taken, and corruption stays at 250 only for the mark.
            Assert.Equal(proof == RecruitmentProof.Cartilage ? 1 : 0, Player.Inventory.ItemCount(6600140));
            Assert.Equal(0, Player.Inventory.ItemCount(5100500));
            Assert.Equal(proof == RecruitmentProof.Mark ? 250f : 0f, Player.PlayerStats.Corruption);
            Assert.True(Entry(-71100, "altalix.immcov.q0.tasks").IsCompleted);
            Assert.False(Offered(Proof));

            Pick(Oath);
            Pick("Yes, I have a good feeling about this.");
            // Swearing sets membership along with the game's faction-chosen events and removes
            // both visit flags.
            Assert.True(Events.HasQuestEvent(Member) && Events.HasQuestEvent(FactionChosen) && Events.HasQuestEvent("P2rqNERqN0O1RhkD1ff7_w"));
            Assert.False(Events.HasQuestEvent(EnmerkarVisited) || Events.HasQuestEvent(OtherCampVisited));
            // The oath completes quest 7011002 and the plugin's quest -71100, teaches skill
            // 8200190, and makes quest -71101 known.
            Assert.True(Player.Inventory.QuestKnowledge.GetItemFromItemID(7011002).GetComponent<QuestProgress>().IsCompleted);
            Assert.True(Player.Inventory.SkillKnowledge.IsItemLearned(8200190));
            Assert.True(Player.Inventory.QuestKnowledge.GetItemFromItemID(-71100).GetComponent<QuestProgress>().IsCompleted);
            Assert.NotNull(Entry(-71100, "altalix.immcov.q0.sworn"));
            Assert.True(Player.Inventory.QuestKnowledge.IsItemLearned(-71101));
            Assert.Contains(Global.AudioManager.Played, p => p.Sound == GlobalAudioManager.Sounds.HappyDosojinDance);
            // The oath and gift choices close, and the Chersonese topic opens.
            Assert.False(Offered(Oath) || Offered(Gift));
            Assert.True(Offered("About the Chersonese..."));
        }

        public enum RecruitmentProof { Cartilage, Mark, Lexicon }

        [Fact]
        public void AProofWithoutItsItemsIsNotOffered()
        {
            NewGame(Camp, CallToAdventure);
            // Two of item 6600140 and 240 corruption are each below what the recruitment test used
            // (three handed over, 250), so no proof qualifies.
            Player.Inventory.ReceiveItemReward(6600140, 2);
            Player.PlayerStats.AffectCorruptionLevel(240f, false);
            var ctrl = Immaculate(CampGraph(Emercar));
            Say(ctrl, WhoAreYou, "What do you want here?", "Tell me how I can help.", Proof);
            // Only index 5 is shown, and picking the cartilage choice by index is refused.
            Assert.Equal(new[] { 5 }, Menu.offered);
            Assert.False(DialogueTree.currentDialogue.SelectOption(Index("(Give 3 Thorny Cartilage) For your wounds.")));
            // Backing out returns the proof choice and leaves the items and events unchanged.
            Pick("I am not ready yet.");
            Assert.True(Offered(Proof));
            Assert.Equal(2, Player.Inventory.ItemCount(6600140));
            Assert.False(Events.HasQuestEvent("altalix.immcov.q0.task.cartilage") || Events.HasQuestEvent("altalix.immcov.q0.task.mark"));
        }

        [Fact]
        public void AMemberHandsOverTheLightMendersLexicon()
        {
            NewGame(Camp, Member);
            // A member holding item 5100510 sees the Light Mender choice, which takes the item and
            // records its event.
            Player.Inventory.ReceiveItemReward(5100510, 1);
            var ctrl = Immaculate(CampGraph(Emercar));
            Say(ctrl, GiveLightMender);
            Assert.Contains("...No. Do not take it back. I want to know why it hurts. I will keep it.", said);
            Assert.Equal(0, Player.Inventory.ItemCount(5100510));
            Assert.True(Events.HasQuestEvent("altalix.immcov.lexicon.lightmender"));
            Assert.False(Offered(GiveLightMender));
        }

        [Fact]
        public void MembersRecordNoLockedCampFlagsAndLookingToTheFutureCompletesOnLoad()
        {
            NewGame();
            var looking = Player.Inventory.QuestKnowledge.ReceiveQuest(7011002).GetComponent<QuestProgress>();
            // Before membership a visit event is accepted, and the following load does not
            // complete quest 7011002.
            Assert.True(Events.AddEvent(EnmerkarVisited));
            Load();
            Assert.False(looking.IsCompleted);

            Events.RemoveEvent(EnmerkarVisited);
            Assert.True(Events.AddEvent(Member));
            // Once Member is set, AddEvent refuses both visit events and neither is recorded.
            Assert.False(Events.AddEvent(EnmerkarVisited));
            Assert.False(Events.AddEvent(OtherCampVisited));
            Assert.False(Events.HasQuestEvent(EnmerkarVisited) || Events.HasQuestEvent(OtherCampVisited));
            Assert.True(Events.AddEvent(CallToAdventure));
            // For a member with CallToAdventure, the next load completes quest 7011002.
            Load();
            Assert.True(looking.IsCompleted);
        }

        [Fact]
        public void JournalQuestsRewriteTheirLogFromTheEventsAfterEachLoad()
        {
            NewGame(Camp, CallToAdventure);
            Say(Immaculate(CampGraph(Emercar)), WhoAreYou, "What do you want here?", "Tell me how I can help.");
            Assert.Null(Entry(-71100, "altalix.immcov.q0.taskdone"));
            // Stage 1 written straight as an event. After the load, the journal rebuilds the done
            // entry as not complete and the tasks entry as complete.
            Assert.True(Events.AddEvent("altalix.immcov.q0.stage", 1));
            Load();
            Assert.False(Entry(-71100, "altalix.immcov.q0.taskdone").IsCompleted);
            Assert.True(Entry(-71100, "altalix.immcov.q0.tasks").IsCompleted);
            // A q1 stage alone does not make quest -71101 known after a load.
            Assert.True(Events.AddEvent("altalix.immcov.q1.stage", 1));
            Load();
            Assert.False(Player.Inventory.QuestKnowledge.IsItemLearned(-71101));
        }

        [Fact]
        public void ASecondPlayerTurnsTheWorldContentOffWithOneNotice()
        {
            const string Notice = "co-op detected: the Covenant's world content stays off (solo mod)";
            NewGame(Camp, Member);
            Assert.DoesNotContain(Player.CharacterUI.Notifications, n => n.Contains("solo mod"));
            // The log persists across tests, so the notice may already have been written by an
            // earlier test.
            bool toldBefore = Host.Log.Contains(Notice);
            var looking = Player.Inventory.QuestKnowledge.ReceiveQuest(7011002).GetComponent<QuestProgress>();
            // A second player character at load time switches the world content off.
            CharacterManager.CreateCharacter("Guest", new Vector3(1f, 0f, 0f), player: true);
            Load();
            Load();
            // Two loads still produce one logged notice. The on-screen notice appears only if it
            // was not shown earlier in the run.
            Assert.Equal(1, Count(Notice));
            Assert.Equal(toldBefore ? 0 : 1, Player.CharacterUI.Notifications.Count(n => n.Contains("solo mod")));
            Assert.False(looking.IsCompleted);
            var emercar = CampGraph(Emercar);
            // With content off, quest 7011002 stays open and the camp graph is not woven.
            Assert.Equal(emercar.allNodes.Count, Immaculate(emercar).GetInstance(emercar).allNodes.Count);
        }

        [Fact]
        public void SettingsAreWrittenWithTheirDefaults()
        {
            // Reads the plugin's config file through BepInEx's plugin table and checks each
            // section, description line and default value.
            Host.NewGame();
            var text = File.ReadAllText(Chainloader.PluginInfos["Altalix.ImmaculateCovenant"].Instance.Config.ConfigFilePath);
            foreach (var part in new[] { "[Companion]", "## The Immaculate stays put while his place beside you is closer than this (metres).", "HoldDistance = 3",
                         "## Walking into the Immaculate pushes him aside", "PushGap = 0.1",
                         "[Rally]", "## The most lessons the rallied Butcher can learn", "ButcherMaxLessons = -1" })
                Assert.Contains(part, text);
        }
    }
}
