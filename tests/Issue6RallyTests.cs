/*
 * Plays the rally feature end to end in a solo game and checks what the plugin does. Each test
 * calls MemberGame, then Travel, which builds that scene's characters from the sceneLoaded
 * callback so the plugin finds them as part of the loaded scene. Engine.Run then advances time,
 * and the plugin's director, dialogues and rune act. Talk and Pick drive the dialogue as the
 * player would, and Cast uses the rune from the quick slot. Results are read back from quest
 * events, Host.Log, active state and faction targeting. The static said list is shared by every
 * test and filled by one handler, so it is cleared before each read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Tasks.Actions;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static ImmaculateCovenant.Tests.Host;

namespace ImmaculateCovenant.Tests
{
    /// Issue 6: the rally of the Immaculates, the Quieting Rune and the Butcher, played from the
    /// plugin's start. The game's part (each candidate with his UID in his scene, the bodies) is
    /// set up here.
    public class Issue6RallyTests
    {
        const string DoneQuest1 = "HbTd6ustoU-VhQeidJcAEw";
        /// <summary>
        /// Travel compares these names with Scene.name. A misspelt name means the content is never
        /// built and the captured characters stay null.
        /// </summary>
        const string Antique = "AntiqueFieldDungeonsSmall", Den = "HallowedDungeonsSmall", Roots = "Hallowed_Dungeon7", Emercar = "Emercar";
        /// <summary>
        /// Each UID is paired in the tests with one set of quest keys: Runed with rally.runed,
        /// Marsh with jager.marsh, Roots with jager.deadroots, Cabal with wild.cabal and Roamer
        /// with wild.enmerkar.
        /// </summary>
        const string RunedUid = "Wys5vscAcEqR4Xwta_E0vQ", ButcherUid = "mqWvHBbvxkWUhdJNOHp1yw", MarshUid = "hauSskFJIE20K4cgOt24ng",
            RootsUid = "qvZ55MM-h02bNaaWS2EczA", CabalUid = "aFWh8-z5GkOACRBL9njk6w", RoamerUid = "KWx6GkbL1Uib6lCpxuoYog";
        /// <summary>
        /// Pick matches these texts exactly against statement.text, so any change to the plugin's
        /// wording must be copied here. Opening leads to the argument choices, and Kin, Protection,
        /// Elatt and Training are the arguments offered there.
        /// </summary>
        const string Opening = "Some of your kind are gathering. Immaculates who want to be free of the leash — together.";
        const string Kin = "Come with those who want what you want. That is all we are: kin, bound by a shared aim.";
        const string Training = "Come when you find the time and we will fight together, learning from each other, becoming stronger.";
        const string Protection = "Join us and you'll be safe. No more hunters, no more Wolfgang contracts.";
        const string Elatt = "Elatt's faithful hunt your kind. Stand with us against them.";
        /// <summary>
        /// Done is the only line a candidate speaks once he has refused. TooStrong is the
        /// notification given when the rune is cast on a candidate at full health.
        /// </summary>
        const string Done = "We are done talking, human.", TooStrong = "The leash pulls too hard. Weaken it first.";
        /// <summary>
        /// The Butcher's spawn point. Trial, Match and the guard offsets all measure from here.
        /// </summary>
        static readonly Vector3 Lair = new Vector3(1199f, 0f, 51.7f);

        static bool Has(string uid) => QuestEventManager.Instance.HasQuestEvent(uid);
        static int Stack(string uid) => QuestEventManager.Instance.GetEventCurrentStack(uid);
        static void Add(string uid) => QuestEventManager.Instance.AddEvent(uid);
        /// <summary>
        /// Matches components by their simple type name, so the plugin's component types are never
        /// referenced directly. Renaming such a class makes these checks fail without any compile
        /// error.
        /// </summary>
        static bool Comp(Character c, string type) => c.GetComponents<MonoBehaviour>().Any(m => m.GetType().Name == type);

        /// A new solo game whose player has sworn to the Covenant and finished the first quest.
        static void MemberGame(bool rune = false)
        {
            Host.NewGame();
            // The signature is registered before the event is added, so the manager knows the UID
            // when Add is called.
            QuestEventDictionary.RegisterEvent("General", new QuestEventSignature(DoneQuest1) { EventName = "DoneQuest1" });
            Add("altalix.immcov.faction");
            Add(DoneQuest1);
            // The base maximum is raised before mana is set to 100, so the full 100 can be applied
            // and the rune can be paid for.
            Player.Stats.m_maxManaStat.BaseValue = 100f;
            Player.Stats.SetMana(100f);
            // The rune is granted only when asked for. Job3 instead learns it through dialogue, as
            // skill -71114, the same ID that Cast uses.
            if (rune) Player.Inventory.ReceiveSkillReward(-71114);
        }

        /// Travels to the scene; the game puts the scene's own content in while it loads.
        static void Travel(string scene, Action content = null)
        {
            // The name filter keeps content from running when some other scene loads. Content runs
            // inside the load, before LoadLevel and the single Frame return.
            Action<Scene, LoadSceneMode> put = (s, _) => { if (s.name == scene) content?.Invoke(); };
            SceneManager.sceneLoaded += put;
            // The handler is always removed, even when loading throws. Job6 travels to Den twice
            // with different content, and without the removal both lambdas would run on the second
            // load and reassign marsh.
            try { NetworkLevelLoader.Instance.LoadLevel(scene, 0, 1.5f, false); Engine.Frame(); }
            finally { SceneManager.sceneLoaded -= put; }
        }

        /// The game's Immaculate: his UID, his faction and targets, his body with head and torso.
        static Character Immaculate(string uid, Vector3 at, Character.Factions faction = Character.Factions.Hyenas, string name = "Immaculate")
        {
            // Every Immaculate this file builds comes from here. The loc key, the UID and the
            // Player-only targets are what the plugin sees on the character.
            var c = CharacterManager.CreateCharacter(name, at);
            c.SetUID(new UID(uid));
            c.m_nameLocKey = "Horror_Immaculate";
            c.ChangeFaction(faction);
            // Targets only the Player to begin with. Job2 checks that a controlled candidate loses
            // this, and Job8 checks that it is put back.
            c.TargetingSystem.TargetableFactions = new[] { Character.Factions.Player };
            // A skinned body with the named mesh and material, plus a Torso with a head child,
            // gives the character the body hierarchy described in the doc comment. Job10 later
            // counts the rune meshes placed beneath the character.
            var body = new GameObject("body");
            body.transform.SetParent(c.transform, false);
            var skin = body.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = new Mesh { name = "mdl_cha_Immaculate" };
            skin.sharedMaterial = new Material(new Shader()) { name = "mat_cha_immaculate" };
            var torso = new GameObject("Torso").transform;
            torso.SetParent(c.transform, false);
            new GameObject("head").transform.SetParent(torso, false);
            return c;
        }

        static void StandBefore(Character npc, float distance)
        {
            // Puts the player distance units along the NPC's forward, turned to face back along
            // -forward. For example, an NPC at the origin facing +z with distance 1.2 puts the
            // player at (0, 0, 1.2), facing -z.
            var f = npc.transform.forward;
            Player.Teleport(npc.transform.position + f * distance, Quaternion.LookRotation(-f));
        }

        // -- talking, as the player does it
        static readonly List<string> said = new List<string>();
        /// <summary>
        /// Subscribed once for the whole type and never removed, so said collects every line spoken
        /// in any dialogue, including lines spoken after a Pick.
        /// </summary>
        static Issue6RallyTests() => DialogueTree.OnSay += n => said.Add(n.statement.text);

        /// Walks up to him and presses the interaction key; returns the lines said.
        static List<string> Talk(Character npc)
        {
            // Clears first, so the returned list holds only the lines from this talk onward. It is
            // the same list instance, so later lines keep being appended to it.
            said.Clear();
            StandBefore(npc, 1.2f);
            // Press, one frame, then release, which mimics a tap of the interaction key. Within
            // that frame the dialogue starts and its first lines arrive.
            Player.OnInteractButtonDown();
            Engine.Frame();
            Player.OnInteractButtonUp();
            return said;
        }

        /// Picks the offered choice with that text; false when it is not offered.
        static bool Pick(string text)
        {
            var tree = DialogueTree.currentDialogue;
            // Returns false when no dialogue is running or the current node is not a choice menu.
            // Callers can then assert whether a choice was offered at all.
            if (tree?.currentNode is not MultipleChoiceNodeExt menu) return false;
            // A text that is absent gives index -1, which is passed to SelectOption, and its
            // result is returned. Job3 expects false for an option that is no longer offered.
            return tree.SelectOption(menu.availableChoices.FindIndex(c => c.statement.text == text));
        }

        /// <summary>
        /// Tests close the panel before running time, so the plugin's end-of-dialogue handling
        /// (leaving, refusing, a new trial) is what gets checked.
        /// </summary>
        static void Close() => Player.CharacterUI.DialoguePanel.Hide();

        // -- 1. the director

        [Fact]
        public void Job1_TheDirectorFindsForcesOnHidesAndEquipsTheCandidates()
        {
            MemberGame(rune: true);
            Character runed = null, butcher = null, guard = null;
            GameObject hall = null;
            Travel(Antique, () =>
            {
                // The runed one is placed inside a hall that is then switched off. He is therefore
                // inactive in the hierarchy even though his own object is active, and the director
                // must still bring him on.
                hall = new GameObject("RunedHall");
                runed = Immaculate(RunedUid, new Vector3(300f, 0f, 300f));
                runed.transform.SetParent(hall.transform, true);
                hall.SetActive(false);
                butcher = Immaculate(ButcherUid, Lair, name: "Butcher");
                butcher.gameObject.SetActive(false);
                // The guard is 20 units along x from the Lair. The director is expected to switch
                // him off.
                guard = CharacterManager.CreateCharacter("Guard", Lair + new Vector3(20f, 0f, 0f));
            });
            // 2.5 s gives the director time to act after the load. The same wait follows every
            // Travel in this file.
            Engine.Run(2.5f);

            Assert.True(runed.gameObject.activeInHierarchy && butcher.gameObject.activeInHierarchy);
            Assert.Contains("[Rally] runed switched on at", Host.Log);
            Assert.False(guard.gameObject.activeSelf);
            Assert.True(Comp(runed, "RallyKeeper") && Comp(butcher, "ButcherTrial"));
            Assert.False(Comp(butcher, "RallyKeeper"));

            // The game's own graph switching his hall off is ended instead.
            var off = new SetActiveGameObject();
            off.Target.value = hall;
            off.IsActive.value = false;
            off.ExecuteAction(hall.transform, null);
            Assert.True(runed.gameObject.activeInHierarchy);

            // One already rallied is hidden on the next load of his scene.
            Add("altalix.immcov.rally.jager.marsh");
            Character marsh = null;
            Travel(Den, () => marsh = Immaculate(MarshUid, new Vector3(10f, 0f, 10f)));
            Engine.Run(2.5f);
            Assert.False(marsh.gameObject.activeSelf);
            Assert.Contains("[Rally] jager.marsh rallied: no longer here", Host.Log);
        }

        // -- 2. a controlled candidate

        [Fact]
        public void Job2_AControlledCandidateIsPeacefulTalksAndOnlyKinWins()
        {
            MemberGame();
            Character roots = null;
            // The Bandits faction is used here. After the director runs, the Player must be gone
            // from his targetable factions.
            Travel(Roots, () => roots = Immaculate(RootsUid, new Vector3(10f, 0f, 10f), Character.Factions.Bandits));
            Engine.Run(2.5f);
            Assert.DoesNotContain(Character.Factions.Player, roots.TargetingSystem.TargetableFactions);

            // Near him he stops and faces the player.
            Player.Teleport(roots.transform.position + new Vector3(3f, 0f, 0f), Quaternion.identity);
            Engine.Run(1f);
            var ai = (CharacterAI)roots.CharacterControl;
            Assert.False(ai.enabled);
            Assert.True(roots.transform.forward.x > 0.98f);

            // A wrong argument: refused for good.
            Talk(roots);
            // Protection is a wrong argument. It records .refused at once, and after that the talk
            // consists of Done alone.
            Assert.True(Pick(Opening));
            Assert.True(Pick(Protection));
            Assert.True(Has("altalix.immcov.rally.jager.deadroots.refused"));
            Close();
            Assert.Equal(new[] { Done }, Talk(roots));
            Close();
            // Struck by the player, even refused: hostile for good.
            roots.ReceiveHit(null, 1f, Vector3.forward, roots.transform.position, 0f, 0f, Player, 0f);
            Assert.True(Has("altalix.immcov.rally.jager.deadroots.hostile"));
            Assert.Contains(Character.Factions.Player, roots.TargetingSystem.TargetableFactions);
            Assert.Equal(Player, roots.TargetingSystem.LockedCharacter);

            // Elatt's name: hostile for good.
            Character marsh = null;
            Travel(Den, () => marsh = Immaculate(MarshUid, new Vector3(10f, 0f, 10f)));
            Engine.Run(2.5f);
            Talk(marsh);
            Pick(Opening);
            Assert.True(Pick(Elatt));
            Assert.True(Has("altalix.immcov.rally.jager.marsh.hostile"));
            // The half second lets the plugin remove the talk rig from the now hostile candidate.
            Engine.Run(0.5f);
            Assert.Null(marsh.transform.Find("ImmCov_TalkRig"));
            Assert.Contains(Character.Factions.Player, marsh.TargetingSystem.TargetableFactions);
        }

        // -- 3. the willing one

        [Fact]
        public void Job3_TheRunedOneTeachesTheRuneAndJoinsOnTheOpeningLine()
        {
            MemberGame();
            Character runed = null;
            Travel(Antique, () => runed = Immaculate(RunedUid, new Vector3(300f, 0f, 300f)));
            Engine.Run(2.5f);
            Talk(runed);
            // The first pick learns the rune, and the same choice is then no longer offered.
            Assert.True(Pick("Teach me how to quiet the leash."));
            Assert.True(Player.Inventory.SkillKnowledge.IsItemLearned(-71114));
            Assert.False(Pick("Teach me how to quiet the leash."));
            // For the runed one, Opening alone records the rally, with no argument step.
            Assert.True(Pick(Opening));
            Assert.True(Has("altalix.immcov.rally.runed"));
            Assert.Contains(said, l => l.StartsWith("I have carried runes so that my kin might choose."));
            Close();
            // Once the panel is closed and a second has passed, the rallied one is switched off.
            Engine.Run(1f);
            Assert.False(runed.gameObject.activeSelf);
        }

        // -- 4. the Quieting Rune

        /// Casts the rune from the quick slot on the target; returns the notification it gave, if any.
        static string Cast(Character target)
        {
            var shown = Player.CharacterUI.Notifications;
            // The notification count before the cast. If it grows, the newest notification
            // (shown[^1]) is returned, otherwise null. Null is what a successful quieting gives in
            // these tests.
            int n = shown.Count;
            // Mana is refilled on every call, so repeated casts are never limited by mana.
            Player.Stats.SetMana(100f);
            Player.TargetingSystem.SetLockingPoint(target.LockingPoint);
            // The assertion requires the quick-slot use itself to be accepted. Refusals are
            // reported only through the returned notification.
            Assert.True(((Skill)Player.Inventory.SkillKnowledge.GetItemFromItemID(-71114)).TryQuickSlotUse());
            // Releasing the lock leaves the player untargeted for the next step.
            Player.TargetingSystem.ReleaseTarget();
            return shown.Count > n ? shown[^1] : null;
        }

        static bool Quieted(Character c) => c.StatusEffectMngr.HasStatusEffect("Quieted");

        [Fact]
        public void HarmlessMistake_TheRuneOnACandidateAtFullHealthDoesNotQuietHim()
        {
            MemberGame(rune: true);
            Character cabal = null;
            Travel(Emercar, () => cabal = Immaculate(CabalUid, new Vector3(10f, 0f, 10f)));
            Engine.Run(2.5f);
            // At full health the cast gives TooStrong and applies neither the Quieted effect nor
            // invincibility.
            Assert.Equal(TooStrong, Cast(cabal));
            Assert.False(Quieted(cabal) || cabal.Invincible);
        }

        [Fact]
        public void Job4_TheRuneQuietsAWeakenedWildOneFor90SecondsAndHisWinnerIsDrawnOnce()
        {
            MemberGame(rune: true);
            Character cabal = null, grotesque = null;
            Travel(Emercar, () =>
            {
                cabal = Immaculate(CabalUid, new Vector3(10f, 0f, 10f));
                grotesque = CharacterManager.CreateCharacter("Grotesque", new Vector3(-10f, 0f, 10f));
                grotesque.m_nameLocKey = "Horror_Grotesque";
            });
            Engine.Run(2.5f);
            // The Grotesque has a different loc key and no UID, and it gets the no-one-inside
            // message.
            Assert.Equal("There is no one inside to hear it.", Cast(grotesque));
            // Health is set to 40 before the cast. With it the cast gives no notification, and the
            // candidate becomes Quieted and invincible. A second cast reports that he already
            // hears.
            cabal.Stats.SetHealth(40f);
            Assert.Null(Cast(cabal));
            Assert.True(Quieted(cabal) && cabal.Invincible);
            Assert.Equal("This one already hears you.", Cast(cabal));

            // Left alone, the quiet wears off after 90 s.
            Engine.Run(91f);
            Assert.False(Quieted(cabal) || cabal.Invincible);
            Assert.Null(cabal.transform.Find("ImmCov_TalkRig"));

            Assert.Null(Cast(cabal));
            var lines = Talk(cabal);
            Assert.Equal("...It is quiet. Why is it quiet?", lines.First());
            Assert.True(Pick(Opening));
            Assert.True(Pick(Kin));
            // The draw is stored as the stack of the .key event: 1 records the rally and 2 records
            // the refusal. It must stay the same after Close, so it is drawn only once.
            int key = Stack("altalix.immcov.rally.wild.cabal.key");
            Assert.Contains(key, new[] { 1, 2 });
            Assert.Equal(key == 1, Has("altalix.immcov.rally.wild.cabal"));
            Assert.Equal(key == 2, Has("altalix.immcov.rally.wild.cabal.refused"));
            Close();
            Assert.Equal(key, Stack("altalix.immcov.rally.wild.cabal.key"));

            // Not in co-op.
            PhotonNetwork.isNonMasterClientInRoom = true;
            try { Assert.Equal("The rune stays silent: the Covenant walks alone (solo mod).", Cast(grotesque)); }
            finally { PhotonNetwork.isNonMasterClientInRoom = false; }
        }

        [Fact]
        public void Job4_AWildOneEnragedOnceCanBeQuietedAndHeardAgain()
        {
            MemberGame(rune: true);
            Character cabal = null;
            Travel(Emercar, () => cabal = Immaculate(CabalUid, new Vector3(10f, 0f, 10f)));
            Engine.Run(2.5f);
            cabal.Stats.SetHealth(40f);
            Assert.Null(Cast(cabal));
            Talk(cabal);
            Assert.True(Pick(Opening));
            // Elatt makes the quieted candidate hostile and ends the quiet. A new cast half a
            // second later must quiet him again and reopen the talk.
            Assert.True(Pick(Elatt));
            Close();
            Engine.Run(0.5f);
            Assert.True(Has("altalix.immcov.rally.wild.cabal.hostile"));
            Assert.False(Quieted(cabal));

            Assert.Null(Cast(cabal));
            Engine.Run(0.5f);
            Assert.True(Quieted(cabal) && cabal.Invincible);
            Assert.Equal("...It is quiet. Why is it quiet?", Talk(cabal).First());
            Close();
        }

        // -- 5. rallied

        static string[] Journal() =>
            ((Quest)Player.Inventory.QuestKnowledge.GetItemFromItemID(-71113)).GetComponent<QuestProgress>().LogEntries.Select(e => e.Text).ToArray();

        [Fact]
        public void Job5_ARalliedOneIsRecordedInTheGatheringAndLeaves()
        {
            MemberGame(rune: true);
            Character roots = null;
            Travel(Roots, () => roots = Immaculate(RootsUid, new Vector3(10f, 0f, 10f), Character.Factions.Bandits));
            Engine.Run(2.5f);
            Talk(roots);
            Pick(Opening);
            // Kin wins for this controlled candidate. It records his rally event, sets the rallied
            // stack to 1 and adds the camp line to the journal.
            Assert.True(Pick(Kin));
            Assert.True(Has("altalix.immcov.rally.jager.deadroots"));
            Assert.Equal(1, Stack("altalix.immcov.rallied"));
            Assert.Contains("Hallowed Marsh camp: 1 Immaculate", Journal());
            Close();
            Engine.Run(0.5f);
            Assert.False(roots.gameObject.activeSelf);

            // A roaming one, whose draw was Kin: his squad goes back to the game's reserve.
            QuestEventManager.Instance.AddEvent("altalix.immcov.rally.wild.enmerkar.key", 1);
            Character roamer = null;
            AISquad squad = null;
            Travel(Emercar, () =>
            {
                // The squad is built switched off, with the roamer as a squad member. The game's
                // AISquadManager is then asked to activate it, as it would when sending out a
                // camping squad.
                squad = new GameObject("Squad_Roamers").AddComponent<AISquad>();
                roamer = Immaculate(RoamerUid, Vector3.zero);
                roamer.gameObject.AddComponent<AISquadMember>();
                roamer.transform.SetParent(squad.transform, false);
                squad.gameObject.SetActive(false);
            });
            AISquadManager.Instance.TryActivateCampingSquad(squad, Player);
            Engine.Run(2.5f);
            // Health 30 weakens him enough for the rune to work.
            roamer.Stats.SetHealth(30f);
            Assert.Null(Cast(roamer));
            Talk(roamer);
            Pick(Opening);
            Assert.True(Pick(Kin));
            Close();
            Engine.Run(0.5f);
            // The count rises to 2. The squad is switched off and removed from the manager's
            // special squads in play, and both camp lines are in the journal.
            Assert.Equal(2, Stack("altalix.immcov.rallied"));
            Assert.False(squad.gameObject.activeSelf);
            Assert.DoesNotContain(squad, AISquadManager.Instance.m_specialSquadInPlay);
            Assert.Contains("Enmerkar Forest camp: 1 Immaculate", Journal());
            Assert.Contains("Hallowed Marsh camp: 1 Immaculate", Journal());

            // The game sends his squad out again: quieted once more, he is let go when the rune wears off.
            AISquadManager.Instance.TryActivateCampingSquad(squad, Player);
            Engine.Run(2.5f);
            roamer.Stats.SetHealth(30f);
            Assert.Null(Cast(roamer));
            Engine.Run(91f);
            Assert.False(Quieted(roamer) || roamer.Invincible);
        }

        // -- 6. killed

        [Fact]
        public void Job6_AnUnralliedCandidateKilledIsGoneForGood()
        {
            MemberGame();
            Character marsh = null;
            Travel(Den, () => marsh = Immaculate(MarshUid, new Vector3(10f, 0f, 10f)));
            Engine.Run(2.5f);
            // 1000 damage kills him. This records .killed and logs it, and a fresh instance on the
            // next load gets no RallyKeeper.
            marsh.Stats.ReceiveDamage(1000f);
            Assert.True(Has("altalix.immcov.rally.jager.marsh.killed"));
            Assert.Contains("[Rally] jager.marsh killed: gone for good", Host.Log);
            Travel(Den, () => marsh = Immaculate(MarshUid, new Vector3(10f, 0f, 10f)));
            Engine.Run(2.5f);
            Assert.False(Comp(marsh, "RallyKeeper"));

            // The runed one is no longer switched on once killed.
            Character runed = null;
            Travel(Antique, () => runed = Immaculate(RunedUid, new Vector3(300f, 0f, 300f)));
            Engine.Run(2.5f);
            runed.Stats.ReceiveDamage(1000f);
            Assert.True(Has("altalix.immcov.rally.runed.killed"));
            // The new runed instance starts switched off. Because he was killed, the director must
            // leave him off.
            Travel(Antique, () => { runed = Immaculate(RunedUid, new Vector3(300f, 0f, 300f)); runed.gameObject.SetActive(false); });
            Engine.Run(2.5f);
            Assert.False(runed.gameObject.activeSelf);
        }

        // -- 7. the rallied in camp

        static Character Clone(string id) =>
            CharacterManager.Instance.Characters.Values.FirstOrDefault(c => c && c.name == "ImmCov_Rallied_" + id);

        /// <summary>
        /// Includes inactive children in the search, so a runic version that is switched off still
        /// counts.
        /// </summary>
        static bool Runed(Character c) => c.transform.GetComponentsInChildren<Transform>(true).Any(t => t.name == "ImmCov_RunicVersion");

        [Fact]
        public void Job7_TheRalliedStandStillInTheirCampAndOnlyTheRunedOneWearsRunes()
        {
            MemberGame();
            // Both rally events are added before traveling, so their camp copies are spawned in
            // Antique.
            Add("altalix.immcov.rally.runed");
            Add("altalix.immcov.rally.wild.plateau");
            Character runed = null;
            Travel(Antique, () =>
            {
                runed = Immaculate(RunedUid, new Vector3(300f, 0f, 300f));
                runed.gameObject.SetActive(false);
                // A second body with a one-handed loc key. Only the plateau copy is checked for
                // having no runes.
                var sword = Immaculate("swordBody0000000000000", new Vector3(320f, 0f, 300f), name: "Swordsman");
                sword.m_nameLocKey = "Horror_OnehandedImmaculate";
            });
            Engine.Run(2.5f);
            Character a = Clone("runed"), b = Clone("wild.plateau");
            Assert.NotNull(a);
            Assert.NotNull(b);
            Assert.True(Runed(a) && !Runed(b));
            Assert.False(runed.gameObject.activeSelf);
            // Each copy must be within 0.5 units of its spot on x and z, with height ignored. It
            // must also be invincible, in the Player faction and have its AI switched off.
            foreach (var (c, spot) in new[] { (a, new Vector3(274f, 0f, 30f)), (b, new Vector3(279f, 0f, 29f)) })
            {
                var p = c.transform.position;
                Assert.True(new Vector2(p.x - spot.x, p.z - spot.z).magnitude < 0.5f);
                Assert.True(c.Invincible && c.Faction == Character.Factions.Player);
                Assert.False(((CharacterAI)c.CharacterControl).enabled);
            }
            Engine.Run(3f);
            // After 3 more seconds he is still at his spot, with his own height used in the
            // comparison.
            Assert.True((a.transform.position - new Vector3(274f, a.transform.position.y, 30f)).magnitude < 0.5f);
            Talk(a);
            Assert.True(Player.CharacterUI.IsDialogueInProgress);
            Close();
        }

        // -- 8. the Butcher's trial

        static Character ButcherLair(out Character guard)
        {
            // Locals are used because a lambda cannot capture an out parameter. The guard is
            // copied to the out parameter once Travel returns.
            Character butcher = null, g = null;
            Travel(Antique, () =>
            {
                butcher = Immaculate(ButcherUid, Lair, Character.Factions.Bandits, "Butcher");
                butcher.gameObject.SetActive(false);
                // The guard stands 30 units along z from the Lair and is expected to be switched
                // off.
                g = CharacterManager.CreateCharacter("Guard", Lair + new Vector3(0f, 0f, 30f));
            });
            guard = g;
            return butcher;
        }

        /// A fight near him where the player never draws blood, until the rune stops him.
        static void Trial(Character butcher)
        {
            // 4 units south of the Lair along -z, with the Butcher locked onto the player.
            Player.Teleport(Lair + new Vector3(0f, 0f, -4f), Quaternion.identity);
            butcher.TargetingSystem.SetLockingPoint(Player.LockingPoint);
            // Before the fight the rune is refused. After a 10-damage hit from the player and 61 s
            // of fighting, one more cast is still refused and only the next goes through.
            Assert.Equal("The leash is too thick on this one.", Cast(butcher));
            butcher.ReceiveHit(null, 10f, Vector3.forward, butcher.transform.position, 0f, 0f, Player, 0f);
            butcher.Stats.ReceiveDamage(10f);
            Engine.Run(61f);
            Assert.Equal("The leash is too thick on this one.", Cast(butcher));
            Assert.Null(Cast(butcher));
            // Cleared so that the line checked next is the Butcher's first line after the rune. He
            // speaks it within 1.5 s and is not Quieted.
            said.Clear();
            Engine.Run(1.5f);
            Assert.Equal("What sort of game is this, human?", said.First());
            Assert.False(Quieted(butcher));
        }

        [Fact]
        public void Job8_TheButcherIsStoppedByAFightWithoutBloodAndTheRuneAndWonByTraining()
        {
            MemberGame(rune: true);
            var butcher = ButcherLair(out var guard);
            Engine.Run(2.5f);
            Assert.True(butcher.gameObject.activeSelf && Comp(butcher, "ButcherTrial"));
            Assert.False(guard.gameObject.activeSelf);

            // The talk closed unanswered: the fight goes on, and a new trial starts.
            Trial(butcher);
            // Closing without an answer logs that the fight goes on. He keeps ButcherTrial and is
            // not left invincible, so Trial can run again.
            Close();
            Engine.Run(4.5f);
            Assert.Contains("[Rally] [butcher] no rally: the fight goes on", Host.Log);
            Assert.True(Comp(butcher, "ButcherTrial"));
            Assert.False(butcher.Invincible);

            Trial(butcher);
            // Training wins him. Once the panel is closed and 2.5 s have passed, he is switched
            // off.
            Assert.True(Pick(Training));
            Assert.True(Has("altalix.immcov.rally.butcher"));
            Assert.Contains(said, l => l.StartsWith("Hah. You held me off without drawing blood."));
            Close();
            Engine.Run(2.5f);
            Assert.False(butcher.gameObject.activeSelf);
        }

        [Fact]
        public void Job8_AButcherWhoRefusesTargetsAsHeDidBeforeTheTrial()
        {
            MemberGame(rune: true);
            var butcher = ButcherLair(out _);
            // His targets before the director runs. During the trial he targets only the Player,
            // and after a refusal this exact array content is restored.
            var own = new[] { Character.Factions.Player, Character.Factions.Animals };
            butcher.TargetingSystem.TargetableFactions = own;
            Engine.Run(2.5f);
            Assert.Equal(new[] { Character.Factions.Player }, butcher.TargetingSystem.TargetableFactions);

            Trial(butcher);
            Assert.True(Pick(Kin));
            Close();
            Engine.Run(4.5f);
            Assert.True(Has("altalix.immcov.rally.butcher.refused"));
            Assert.False(Comp(butcher, "ButcherTrial"));
            Assert.Equal(own, butcher.TargetingSystem.TargetableFactions);
        }

        // -- 9. the Butcher's spar

        [Fact]
        public void Job9_TheButchersSparTeachesHimLessonsUpToTheCapAndRestoresThePlayer()
        {
            MemberGame();
            // He is already rallied, so the Lair load spawns his camp copy, which Clone finds.
            Add("altalix.immcov.rally.butcher");
            // Bind returns the plugin's ButcherMaxLessons entry. It is set to 1 for match 2 and
            // set back to -1 in finally, so other tests see the value they started with.
            var cap = BepInEx.Bootstrap.Chainloader.PluginInfos["Altalix.ImmaculateCovenant"].Instance.Config.Bind("Rally", "ButcherMaxLessons", -1, "");
            ButcherLair(out _);
            Engine.Run(2.5f);
            var camp = Clone("butcher");
            // Match sets the player to 60. Health must read 80 again after each match, which shows
            // it was restored.
            Player.Stats.SetHealth(80f);
            try
            {
                // Match 1: he drops to a tenth and loses.
                Character fighter = Match(camp);
                // A curse from the fighter, which must be gone once the match ends.
                Player.StatusEffectMngr.AddStatusEffect(ResourcesPrefabManager.Instance.GetStatusEffectPrefab("Curse"), fighter);
                // 95% damage leaves 5% of his health, below a tenth, and he loses. One lesson is
                // counted, the fighter is destroyed, and the player returns to within 4 units of
                // the camp copy.
                fighter.Stats.ReceiveDamage(fighter.Stats.ActiveMaxHealth * 0.95f);
                Engine.Run(2f);
                Assert.Contains("At least I learned something...", said);
                Assert.False(Player.StatusEffectMngr.HasStatusEffect("Curse"));
                Assert.Equal(1, Stack("altalix.immcov.rally.butcher.lessons"));
                Assert.False(fighter);
                Assert.Equal(80f, Player.Stats.CurrentHealth);
                Assert.True(Vector3.Distance(Player.transform.position, camp.transform.position) < 4f);

                // Match 2, at the cap of one lesson: stronger, he loses again, but learns no more.
                cap.Value = 1;
                fighter = Match(camp);
                // After one lesson he starts with 104 maximum health, compared to two decimal
                // places. At the cap of 1, a second loss leaves the lesson count at 1.
                Assert.Equal(104f, fighter.Stats.ActiveMaxHealth, 2);
                fighter.Stats.ReceiveDamage(fighter.Stats.ActiveMaxHealth * 0.95f);
                Engine.Run(2f);
                Assert.Equal(1, Stack("altalix.immcov.rally.butcher.lessons"));

                // Match 3: the player's death is spared, and he wins.
                Match(camp);
                // 1000 damage does not kill the player during the match. The Butcher wins instead
                // and the player's health goes back to 80.
                Player.Stats.ReceiveDamage(1000f);
                Assert.False(Player.IsDead);
                Engine.Run(2f);
                Assert.Contains("I got you this time!", said);
                Assert.Equal(80f, Player.Stats.CurrentHealth);
            }
            finally { cap.Value = -1; }
        }

        /// Talks to him in camp and takes up the challenge; returns his fighter once engaged.
        static Character Match(Character camp)
        {
            Talk(camp);
            // The first line of the camp talk must be the challenge, and accepting it starts the
            // match.
            Assert.Equal("Are you ready to fight, little one?", said.First());
            Assert.True(Pick("I have never been more ready."));
            // Cleared so the caller sees only the lines spoken during the match.
            said.Clear();
            Engine.Run(2f);
            // Single throws unless exactly one live sparring fighter exists. This catches a
            // fighter left over from an earlier match.
            var fighter = CharacterManager.Instance.Characters.Values.Single(c => c && c.name == "ImmCov_ButcherSparring");
            Assert.True(Vector3.Distance(fighter.transform.position, Lair) < 5f);
            // The player is placed at z 43, 8.7 units south of the Lair's z of 51.7, while the
            // fighter appears within 5 units of the Lair and locks onto the player.
            Assert.True(Vector3.Distance(Player.transform.position, new Vector3(1199f, 0f, 43f)) < 1f);
            Assert.Equal(Player, fighter.TargetingSystem.LockedCharacter);
            Player.Stats.SetHealth(60f);
            return fighter;
        }

        // -- 10. the runed look

        [Fact]
        public void Job10_TheRunedLookReadsItsShippedArt()
        {
            MemberGame();
            Character runed = null;
            Travel(Antique, () => runed = Immaculate(RunedUid, new Vector3(300f, 0f, 300f)));
            Engine.Run(2.5f);
            Assert.True(Runed(runed));
            // Six rune meshes with the ImmCov_mdl_env_propRune prefix, counting inactive children
            // too. The log must report them, with no missing-art line.
            Assert.Equal(6, runed.GetComponentsInChildren<MeshFilter>(true).Count(f => f.name.StartsWith("ImmCov_mdl_env_propRune")));
            Assert.Contains("runed look applied (6 runes, cage True", Host.Log);
            Assert.DoesNotContain("[runed] missing", Host.Log);
        }
    }
}
