/*
 * Runs a scripted in-game check of rallying Immaculates across a chain of scene loads, and only
 * when the game is started with its command-line flag. Init hooks SideLoader's
 * resumed-after-loading event. The first arrival resets quest events and travels to the plateau,
 * and each later arrival advances the shared step counter and runs that step's coroutine. Each
 * step checks game state through Expect and Log, then calls Go to load the next scene, and that
 * load starts the next step. Run drives each step's enumerator by hand, so an exception logs a
 * failure and moves the counter past every case.
 */
using System.Collections;
using System.Linq;
using ImmaculateCovenant.Companion;
using ImmaculateCovenant.Dialogue;
using ImmaculateCovenant.Rally;
using NodeCanvas.DialogueTrees;
using NodeCanvas.Framework;
using SideLoader;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace ImmaculateCovenant.Debug
{
    /// <summary>
    /// `--immcov-rally5test`. Rally 5 in play:
    ///   * the Runed Immaculate and the Butcher on the Antique Plateau, the two
    ///     ways they join, and their camp with the Butcher's sparring lessons;
    ///   * the Wind Temple's Immaculate: quieted, then talked into joining;
    ///   * the Enmerkar wanderer and his squad: quieted, rallied, his squad
    ///     retired and respawned by the game, and never recruited again;
    ///   * the Enmerkar camp, and the camp spots of every other scene with
    ///     forest camps (Chersonese, Abrassar, Caldera, Hallowed Marsh).
    /// </summary>
    internal static class Rally5Test
    {
        /// <summary>
        /// Scenes visited after the Enmerkar camp, one per step: index i runs at step 5 + i. The
        /// length bounds the step range in Run and ends the chain in OtherCamp.
        /// </summary>
        private static readonly string[] OtherCamps =
        {
            "ChersoneseDungeonsSmall", "AbrassarDungeonsSmall",
            "CalderaDungeonsSmall", "HallowedDungeonsSmall",
        };

        private const string Plateau = "AntiqueFieldDungeonsSmall";
        /// <summary>
        /// Set on the first resumed load, so Setup and the first trip run once per session; every
        /// later load runs a step instead.
        /// </summary>
        private static bool started;
        /// <summary>
        /// Counts the loads after the first and is raised in Run before the switch, so the plateau
        /// arrival is step 1. Fail sets it to 99, which matches no case.
        /// </summary>
        private static int step;

        public static void Init()
        {
            // Without the flag nothing subscribes, so none of the steps below can start.
            if (!System.Environment.GetCommandLineArgs().Contains("--immcov-rally5test")) return;
            SelfTest.Prefix = "immcov-rally5test: ";
            SL.OnGameplayResumedAfterLoading += OnLoaded;
        }

        private static void Log(string s) { SelfTest.Log(s); }
        private static void Expect(bool ok, string what) { SelfTest.Expect(ok, what); }
        /// <summary>
        /// Fetched again on each access rather than cached, so it still finds the local character
        /// after a scene load.
        /// </summary>
        private static Character Player { get { return CharacterManager.Instance.GetFirstLocalCharacter(); } }
        /// <summary>
        /// Candidates are looked up by registry id, as in C("runed").
        /// </summary>
        private static RallyCandidate C(string id) { return RallyRegistry.Get(id); }

        private static void OnLoaded()
        {
            // The first resumed load runs no step. It prepares the quest events and travels to
            // plateau spawn 7, and that arrival becomes step 1.
            if (!started)
            {
                started = true;
                Setup();
                Plugin.Instance.StartCoroutine(Go(Plateau, 7));
                return;
            }
            // Each step ends by calling Go, so the chain runs load → OnLoaded → Run → step → Go →
            // load until a step stops calling Go.
            Plugin.Instance.StartCoroutine(Run(SceneManagerHelper.ActiveSceneName));
        }

        private static void Setup()
        {
            // Clears every registered candidate's rally events, skipping null slots, so flags such
            // as Rallied start false whatever the save held.
            var manager = QuestEventManager.Instance;
            foreach (var c in RallyRegistry.All)
                foreach (var e in new[] { c.RalliedEvent, c.HostileEvent, c.RefusedEvent,
                                          c.KeyEvent, c.KilledEvent, c.DeathEvent })
                    if (e != null) manager.RemoveEvent(e, true);
            // The lessons stack is cleared here because PlateauCamp expects exactly one stack
            // after its matches.
            manager.RemoveEvent("altalix.immcov.rally.butcher.lessons", true);
            manager.RemoveEvent("altalix.immcov.rallied", true);
            // These fixed event ids are removed with the same call, so they start absent.
            foreach (var dead in new[] { "nllwi4FnR0qN7968EsJ07A", "SV3XUncnQU60ozhj9xTRpg",
                                         "1tkTEWMPbEGKmWItwxy4kQ", "TSqqSaAA-kekbG6ml8yQ6Q" })
                manager.RemoveEvent(dead, true);
            // Each listed event gets a stack of 1 only when absent; an existing stack is left as
            // it is.
            foreach (var met in new[] { "ZYzrMi1skUiJ4BgXXQ3sfw", "P2rqNERqN0O1RhkD1ff7_w",
                                        "bjVloYMQxk6KXx0gph2A1Q", "altalix.immcov.faction",
                                        "HbTd6ustoU-VhQeidJcAEw" })
                if (!CovenantEvents.Has(met)) CovenantEvents.Add(met, 1);
        }

        private static IEnumerator Go(string scene, int spawn)
        {
            // WaitForSecondsRealtime counts unscaled time, so the delay runs out even if the
            // game's time scale is changed.
            yield return new WaitForSecondsRealtime(4f);
            Log($"travel to {scene} spawn {spawn}");
            // When the load finishes, OnGameplayResumedAfterLoading fires again and OnLoaded
            // routes it to Run.
            NetworkLevelLoader.Instance.LoadLevel(scene, spawn, 1.5f, false);
        }

        private static IEnumerator Run(string scene)
        {
            yield return new WaitForSecondsRealtime(5f);
            IEnumerator body = null;
            try
            {
                // Set again each step, because the character may be a different object after a
                // load.
                Player.Invincible = true;
                step++;
                Log($"step {step} in {scene}");
                // Step 1 Runed and Butcher, 2 plateau camp, 3 Wind Temple, 4 Enmerkar camp, then 5
                // to 8 the four other camps: for example, step 7 gives OtherCamp(2), the Caldera
                // scene. Any other value, 99 included, leaves body null and ends the chain.
                body = step switch
                {
                    1 => RunedAndButcher(),
                    2 => PlateauCamp(),
                    3 => WindTemple(),
                    4 => EnmerkarCamp(),
                    _ when step >= 5 && step < 5 + OtherCamps.Length => OtherCamp(step - 5),
                    _ => null,
                };
            }
            catch (System.Exception e) { Fail(e); }
            // C# forbids yield return inside a try that has a catch. This loop calls MoveNext
            // inside the try and yields outside it, so an exception thrown by step code is still
            // caught.
            while (body != null)
            {
                bool more;
                try { more = body.MoveNext(); }
                catch (System.Exception e) { Fail(e); yield break; }
                if (!more) break;
                yield return body.Current;
            }
        }

        private static void Fail(System.Exception e)
        {
            // 99 is outside every case in Run, so any later load has no step to run.
            step = 99;
            Plugin.Log.LogError("immcov-rally5test: FAILED " + e.Message + System.Environment.NewLine + e.StackTrace);
        }

        /// <summary>
        /// Put the player in front of the NPC, at the given distance along its
        /// heading, face to face with it.
        /// </summary>
        internal static void StandBefore(Character npc, float distance)
        {
            // Zeroing y keeps the offset horizontal. With the NPC facing +z and distance 3, the
            // player lands 3 m ahead along z, lowered to foot level, and LookRotation(-forward)
            // turns the player to face -z, back at the NPC.
            var forward = npc.transform.forward; forward.y = 0;
            var spot = FiCompanion.FootLevel(Player,
                npc.transform.position + forward.normalized * distance);
            Player.Teleport(spot, Quaternion.LookRotation(-forward.normalized));
        }

        // -- step 1: the two ways out of the Antique Plateau camp ----------------

        private static IEnumerator RunedAndButcher()
        {
            // Step 1 first tests the Runed Immaculate's peaceful path: quieting taught in talk,
            // then joining without a fight.
            var runed = RallyWorld.Find(C("runed"));
            Expect(runed != null && runed.gameObject.activeInHierarchy, "the Runed Immaculate is switched on in his lair");
            StandBefore(runed, 3);
            yield return new WaitForSecondsRealtime(3);
            Expect(RunedLook.Has(runed), "he wears his runes");
            // First throws when no skinned mesh has that name prefix, and Run reports it as a
            // failure.
            var body = runed.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .First(r => r.sharedMesh != null && r.sharedMesh.name.StartsWith("mdl_cha_Immaculate"));
            Log($"runed: body material '{body.sharedMaterial.name}', emission {body.sharedMaterial.GetColor("_EmissionColor")}, " +
                $"rune parts {runed.GetComponentsInChildren<MeshRenderer>(true).Count(r => r.name.StartsWith("ImmCov_"))}");
            var keeper = runed.GetComponent<RallyKeeper>();
            Expect(keeper != null && keeper.Peaceful, "he is peaceful");
            var tree = (DialogueTree)runed.transform.Find("ImmCov_TalkRig")
                .GetComponentInChildren<DialogueTreeController>(true).graph;
            // Talk runs the tree's action nodes on the way, so picking the teaching line is what
            // grants the skill checked next.
            Talk(tree, "Teach me how to quiet the leash.", "Farewell.");
            Expect(QuietingRune.Known(Player), "he teaches Quiet");
            var taught = ResourcesPrefabManager.Instance.GetItemPrefab(Ids.Rally_QuietingRune) as Skill;
            Expect(taught != null && taught.Name == "Quiet" && Mathf.Approximately(taught.ManaCost, 40),
                $"Quiet: a Curse Hex for 40 mana ({taught?.Name}, {taught?.ManaCost} mana, cooldown {taught?.Cooldown} s)");
            var quieted = ResourcesPrefabManager.Instance.GetStatusEffectPrefab("Quieted");
            Expect(quieted?.StatusIcon != null, "the Quieted status exists, with its icon");
            // Talk returns every spoken line in order, so the join reply is matched as an exact
            // line.
            var joined = Talk(tree, "Some of your kind are gathering. Immaculates who want to be free of the leash — together.");
            Expect(C("runed").Rallied &&
                   joined.Contains("I have carried runes so that my kin might choose. If others choose with me, I will not stand apart. Tell the reader in the caves to expect me."),
                   "he joins at once");
            yield return new WaitForSecondsRealtime(2);
            // The two-second wait gives the join time to switch his object off.
            Expect(!runed.gameObject.activeInHierarchy, "he leaves for the camp");

            yield return new WaitForSecondsRealtime(3);
            var butcher = RallyWorld.Find(C("butcher"));
            Expect(butcher != null && butcher.gameObject.activeInHierarchy, "the Butcher is switched on in his lair");
            yield return new WaitForSecondsRealtime(2.5f);
            var trial = butcher.GetComponent<ButcherTrial>();
            Expect(trial != null, "his trial is ready");
            // Lists every AI character other than the Butcher within LairRadius of ButcherSpot,
            // with their names put into the message when the lair is not empty.
            var pets = UnityEngine.Object.FindObjectsOfType<Character>()
                .Where(ch => ch != butcher && ch.IsAI && Vector3.Distance(ch.transform.position, ButcherSpar.ButcherSpot) < ButcherSpar.LairRadius)
                .Select(ch => ch.name).ToList();
            Expect(pets.Count == 0, "his lair keeps no other monster [" + string.Join(", ", pets) + "]");
            StandBefore(butcher, 4);
            yield return new WaitForSecondsRealtime(2);
            // Quiet returns the text the rune reported. Casts counts each attempt, so it must read
            // 1 after the first.
            Expect(Quiet(butcher) == "The leash is too thick on this one." && trial.Casts == 1, "first Quiet: the leash is too thick");
            // Primes the combat timer to 30 s, then has the player deal damage. The next check
            // expects the timer to start again from below 1 s.
            trial.CombatTime = 30;
            var hitDir = (butcher.transform.position - Player.transform.position).normalized;
            butcher.ReceiveHit(null, 10f, hitDir, butcher.transform.position + Vector3.up, 0, 0, Player, 0);
            butcher.Stats.ReceiveDamage(10);
            yield return new WaitForSecondsRealtime(0.5f);
            Expect(trial.CombatTime < 1, $"blood drawn by the player: the count starts again ({trial.CombatTime:0.0} s)");
            Expect(butcher.TargetingSystem.TargetableFactions.SequenceEqual(
                new[] { Character.Factions.Player }), "he targets the player only");
            // Now, in actual combat: let the 60 s run out while he is fighting,
            // back in reach whenever he has wandered off.
            float waited = 0;
            // Bounded at 100 s of waiting, in 5-second rounds. The player is moved back within 4 m
            // whenever the two are more than 10 m apart. The loop ends when CombatTime reaches
            // CombatTimeNeeded or on timeout, and the Expect after it reports which.
            while (trial.CombatTime < ButcherTrial.CombatTimeNeeded && waited < 100)
            {
                if (Vector3.Distance(Player.transform.position, butcher.transform.position) > 10)
                    StandBefore(butcher, 4);
                yield return new WaitForSecondsRealtime(5);
                waited += 5;
                var ai = butcher.CharacterControl as CharacterAI;
                Log($"trial: {trial.CombatTime:0.0} s without blood (butcher in combat {butcher.InCombat}, " +
                    $"health {butcher.Stats.CurrentHealth:0}/{butcher.Stats.ActiveMaxHealth:0}, " +
                    $"ai enabled {ai?.enabled} state {ai?.CurrentAiState?.GetType().Name} states {ai?.AiStates?.Length}, " +
                    $"faction {butcher.Faction}, targets [{string.Join(",", butcher.TargetingSystem.TargetableFactions ?? new Character.Factions[0])}], " +
                    $"statuses [{string.Join(",", butcher.StatusEffectMngr.Statuses.Where(x => x != null).Select(x => x.IdentifierName))}], " +
                    $"player health {Player.Stats.CurrentHealth:0}, {Vector3.Distance(Player.transform.position, butcher.transform.position):0.0} m)");
            }
            // 60 s of combat: a second Quiet — same response.
            Expect(trial.CombatTime >= ButcherTrial.CombatTimeNeeded, "60 s of combat without drawing blood");
            // Casts must now read 2. Together with the check below, this shows only a third cast
            // after the full combat time gets through.
            Expect(Quiet(butcher) == "The leash is too thick on this one." && trial.Casts == 2, "second Quiet: still too thick");
            // And a third one — the Butcher stops, and speaks by himself.
            Expect(Quiet(butcher) == null, "third Quiet after 60 s: he stops");
            yield return new WaitForSecondsRealtime(2.5f);  // the idle pause
            // Passes only if the trial is talking and the game's dialogue panel has a conversation
            // in progress.
            Expect(trial.Talking && Player.CharacterUI.IsDialogueInProgress,
                "'What sort of game is this, human?' opens a conversation");
            // Through the argument: "Training" — he joins.
            var said = Talk(trial.Tree, RallyDialogue.Arguments.First(a => a.Id == RallyArgument.Training).Text);
            // said.First() is the Butcher's opening line, so the conversation must begin at his
            // question before the Training reply.
            Expect(said.First() == "What sort of game is this, human?" &&
                   said.Contains("Hah. You held me off without drawing blood. Fine. Come and teach me that trick, little one.") && C("butcher").Rallied,
                   "Training: the Butcher joins");
            Player.CharacterUI.DialoguePanel.Hide();             // the game's own close
            // After the panel closes, four seconds are allowed for the Butcher to leave his lair
            // for the camp.
            yield return new WaitForSecondsRealtime(4);
            Expect(!butcher.gameObject.activeInHierarchy, "he leaves for the camp");

            // Now, the camp: find the runed one there, and fight the Butcher in
            // his old lair — a win then, a loss later, and the config cap in the end.
            Plugin.Instance.StartCoroutine(Go(Plateau, 8));
        }

        private static IEnumerator PlateauCamp()
        {
            yield return new WaitForSecondsRealtime(2);
            // Step 2 runs after arriving at plateau spawn 8. RallyCamp.Find looks up each rallied
            // candidate among the camp's NPCs.
            var runed = RallyCamp.Find(C("runed"));
            var butcher = RallyCamp.Find(C("butcher"));
            Expect(runed != null && RunedLook.Has(runed), "the Runed Immaculate waits in the camp, runed");
            Expect(butcher != null, "the Butcher waits in the camp");
            Log($"camp: runed at {runed.transform.position}, butcher at {butcher.transform.position}");
            // Spots 0 and 1 of the AntiqueField camp belong to the runed one and the Butcher, each
            // within 0.5 m.
            Expect(Vector3.Distance(runed.transform.position, RallyCamp.Place("AntiqueField", 0).position) < 0.5f &&
                   Vector3.Distance(butcher.transform.position, RallyCamp.Place("AntiqueField", 1).position) < 0.5f,
                   "both stay on their spots");
            ExpectJournal("Antique Plateau camp: 2 Immaculates");
            Probe("AntiqueField");           // Rally 5's own camp
            var tree = (DialogueTree)butcher.transform.Find("ImmCov_TalkRig")
                .GetComponentInChildren<DialogueTreeController>(true).graph;
            // Picking "Not now." must still run through his question and his taunt, which Talk
            // collects from the spoken lines.
            var asked = Talk(tree, "Not now.");
            Expect(asked.Contains("Are you ready to fight, little one?") &&
                   asked.Contains("Tsss... Don't be afraid to take a lesson."),
                   "'Not now.': don't be afraid to take a lesson");
            // The first match, won by the player: a loss for him, one lesson,
            // the player unhurt.
            var healthBefore = Player.Stats.CurrentHealth;
            // Picking "Ready" starts a spar, which moves the player to ButcherSpar.PlayerSpot.
            Talk(tree, "I have never been more ready.");
            yield return new WaitForSecondsRealtime(3);
            Expect(ButcherSpar.Active && Vector3.Distance(Player.transform.position, ButcherSpar.PlayerSpot) < 3,
                   "'Ready': the player is in his old lair, facing him");
            var baseMax = ButcherSpar.Fighter.Stats.ActiveMaxHealth;
            Log($"match 1: his max health {baseMax:0}, impact resistance {ButcherSpar.Fighter.Stats.GetImpactResistance():0.0}");
            // With the player at 60 % and the fighter at 5 %, the match is left to end by itself
            // in the next 4 s with the player winning. The player's health must then return to the
            // value before the match, within 1 point.
            Player.Stats.SetHealth(Player.Stats.ActiveMaxHealth * 0.6f);
            ButcherSpar.Fighter.Stats.SetHealth(ButcherSpar.Fighter.Stats.ActiveMaxHealth * 0.05f);
            yield return new WaitForSecondsRealtime(4f);
            Expect(!ButcherSpar.Active && ButcherSpar.Lessons == 1, "he lost: one lesson");
            Expect(Vector3.Distance(Player.transform.position, butcher.transform.position) < 4, "back before him in the camp");
            Expect(Mathf.Abs(Player.Stats.CurrentHealth - healthBefore) < 1, $"no loss for the player ({healthBefore:0} → {Player.Stats.CurrentHealth:0})");
            Player.CharacterUI.DialoguePanel.Hide();
            // A second match, the player's to lose.
            yield return new WaitForSecondsRealtime(1);
            Talk(tree, "I have never been more ready.");
            yield return new WaitForSecondsRealtime(3);
            Expect(ButcherSpar.Active, "a second match");
            // Each lesson should add 4 % to his max health. For example, a base of 1000 becoming
            // 1040 gives a ratio of 1.040, inside the accepted 1.03 to 1.05.
            var gain = ButcherSpar.Fighter.Stats.ActiveMaxHealth / baseMax;
            Expect(gain > 1.03f && gain < 1.05f, $"one lesson: +4 % max health ({gain:0.000})");
            // This time only the player is brought down to 5 %, so the Butcher wins and the lesson
            // count must stay at 1.
            Player.Stats.SetHealth(Player.Stats.ActiveMaxHealth * 0.05f);
            yield return new WaitForSecondsRealtime(4f);
            Expect(!ButcherSpar.Active && ButcherSpar.Lessons == 1, "he won: no lesson");
            Expect(Mathf.Abs(Player.Stats.CurrentHealth - healthBefore) < 1, $"no loss for the player ({Player.Stats.CurrentHealth:0})");
            Player.CharacterUI.DialoguePanel.Hide();
            // The cap: at one maximum, a second loss is not a lesson. The player's own cap is put
            // back before the check.
            int cap = ButcherSpar.MaxLessons.Value;
            // Setting the cap to 1 makes the next lost match hit the limit, since one lesson is
            // already counted.
            ButcherSpar.MaxLessons.Value = 1;
            yield return new WaitForSecondsRealtime(1);
            Talk(tree, "I have never been more ready.");
            yield return new WaitForSecondsRealtime(3);
            ButcherSpar.Fighter.Stats.SetHealth(ButcherSpar.Fighter.Stats.ActiveMaxHealth * 0.05f);
            yield return new WaitForSecondsRealtime(4f);
            ButcherSpar.MaxLessons.Value = cap;
            // Both the spar's counter and the lessons event stack must stay at 1, so the cap also
            // stops the stack from growing.
            Expect(!ButcherSpar.Active && ButcherSpar.Lessons == 1 && CovenantEvents.Stack("altalix.immcov.rally.butcher.lessons") == 1,
                   "config ButcherMaxLessons = 1: no second lesson");
            Player.CharacterUI.DialoguePanel.Hide();
            // GuardsBack ignores camp NPCs and the spar fighter, so this looks only for the lair's
            // own monsters.
            Expect(!GuardsBack(), "his lair stays empty after the matches");

            // Arriving there runs step 3, the Wind Temple.
            Plugin.Instance.StartCoroutine(Go("Emercar", 0));
        }

        // -- step 3: the Wind Temple ---------------------------------------------

        /// <summary>
        /// The Wind Temple's own Immaculate: not peaceful, quieted only once
        /// weakened, then talked into joining. Then the Enmerkar wanderer: his
        /// squad woken, he is quieted and rallied, his squad retired; respawned by
        /// the game he can be quieted again, but is never recruited again.
        /// </summary>
        private static IEnumerator WindTemple()
        {
            // Step 3 checks a wild candidate, which, unlike the Runed one, starts with no
            // RallyKeeper.
            var cabal = C("wild.cabal");
            var wild = RallyWorld.Find(cabal);
            Expect(wild != null, "the Wind Temple's Immaculate is there");
            StandBefore(wild, 4);
            yield return new WaitForSecondsRealtime(3);
            Expect(wild.GetComponent<RallyKeeper>() == null, "a wild one is not peaceful");
            // Quieting stops at a healthy one, then works.
            Expect(Quiet(wild) == "The leash pulls too hard. Weaken it first." && !wild.StatusEffectMngr.HasStatusEffect("Quieted"),
                   "Quiet on a healthy one: weaken it first, no status");
            // At 30 % health the same Quiet is expected to go through and return null.
            wild.Stats.SetHealth(wild.Stats.ActiveMaxHealth * 0.30f);
            Expect(Quiet(wild) == null, "Quiet at 30 %: quieted");
            yield return new WaitForSecondsRealtime(1);
            Expect(wild.StatusEffectMngr.HasStatusEffect("Quieted"),
                $"he bears the Quieted status [{string.Join(",", wild.StatusEffectMngr.Statuses.Where(x => x != null).Select(x => x.IdentifierName))}]");
            var keeper = wild.GetComponent<RallyKeeper>();
            // Quieting adds the RallyKeeper and must leave him invincible and no longer targeting
            // the player's faction.
            Expect(keeper != null && keeper.Quieted && wild.Invincible &&
                   !wild.TargetingSystem.TargetableFactions.Contains(Character.Factions.Player),
                   "quieted: harmless and unkillable");
            yield return new WaitForSecondsRealtime(3);
            Expect(keeper.Frozen, "he stands still");
            var tree = (DialogueTree)wild.transform.Find("ImmCov_TalkRig")
                .GetComponentInChildren<DialogueTreeController>(true).graph;
            // RallyDialogue.Winner gives the argument for this candidate, and that argument's text
            // is the second pick in the talk below.
            var winner = RallyDialogue.Winner(cabal);
            Log($"drawn: {winner}");
            var joined = Talk(tree,
                "Some of your kind are gathering. Immaculates who want to be free of the leash — together.",
                RallyDialogue.Arguments.First(a => a.Id == winner).Text);
            // The first spoken line must be his opening reaction to being quieted, so the talk
            // starts at the quieted branch.
            Expect(joined.First() == "...It is quiet. Why is it quiet?" && cabal.Rallied, $"{winner}: he joins");
            yield return new WaitForSecondsRealtime(2);
            Expect(!wild.gameObject.activeInHierarchy, "he leaves for the Enmerkar camp");
            var wanderer = C("wild.enmerkar");
            var enmerkar = RallyWorld.Find(wanderer);
            // The null-conditional chain leaves squad null when the wanderer or his squad member
            // component is missing, and the next Expect reports it.
            var squad = enmerkar?.GetComponent<AISquadMember>()?.AISquad;
            Expect(squad != null, "the wandering Immaculate's squad is found");
            // Asks the game's squad manager to bring the wanderer's camping squad into play near
            // the player, as it does for its own squads.
            AISquadManager.Instance.TryActivateCampingSquad(squad, Player);
            yield return new WaitForSecondsRealtime(3);
            Expect(enmerkar.gameObject.activeInHierarchy, $"he wanders near the player ({Vector3.Distance(enmerkar.transform.position, Player.transform.position):0} m)");
            StandBefore(enmerkar, 4);
            // Brought to 30 % first, as the Wind Temple check showed a healthy one refuses to be
            // quieted.
            enmerkar.Stats.SetHealth(enmerkar.Stats.ActiveMaxHealth * 0.30f);
            Expect(Quiet(enmerkar) == null, "Quiet: quieted");
            var roamWinner = RallyDialogue.Winner(wanderer);
            Talk((DialogueTree)enmerkar.transform.Find("ImmCov_TalkRig")
                .GetComponentInChildren<DialogueTreeController>(true).graph,
                "Some of your kind are gathering. Immaculates who want to be free of the leash — together.",
                RallyDialogue.Arguments.First(a => a.Id == roamWinner).Text);
            Expect(wanderer.Rallied, $"{roamWinner}: the wanderer joins");
            yield return new WaitForSecondsRealtime(2.5f);
            // Retirement means the squad object is inactive and gone from the manager's
            // special-squads list while the wanderer is still alive.
            Expect(!squad.gameObject.activeSelf && !AISquadManager.Instance.m_specialSquadInPlay.Contains(squad) &&
                   !enmerkar.IsDead, "his squad goes back to the reserve, as the game retires it");
            // And switched on again, exactly as the game would do it for any
            // other one of its squads.
            AISquadManager.Instance.TryActivateCampingSquad(squad, Player);
            yield return new WaitForSecondsRealtime(4);
            // A respawned wanderer must carry no RallyKeeper, so he is wild again.
            Expect(enmerkar.gameObject.activeInHierarchy && enmerkar.GetComponent<RallyKeeper>() == null,
                   "the game can respawn him: he wanders again, wild");
            StandBefore(enmerkar, 4);
            enmerkar.Stats.SetHealth(enmerkar.Stats.ActiveMaxHealth * 0.30f);
            Expect(Quiet(enmerkar) == null, "the respawned one can still be quieted");
            // With no picks, Talk stops at the first choice node, so only the lines before any
            // choice are collected.
            var redo = Talk((DialogueTree)enmerkar.transform.Find("ImmCov_TalkRig")
                .GetComponentInChildren<DialogueTreeController>(true).graph);
            // The refusal line must appear and the recruiting reply must not, so a respawn cannot
            // be rallied a second time.
            Expect(redo.Contains("Leave me, human...") && !redo.Contains("Together. Humans say that word, and then they bring nets."),
                   "but never recruited again");
            yield return new WaitForSecondsRealtime(2.5f);  // the finish pause
            // The keeper's Quieted must still be true after the talk, and he must stay active.
            Expect(enmerkar.gameObject.activeInHierarchy && enmerkar.GetComponent<RallyKeeper>()?.Quieted == true,
                   "after that talk he stays, quieted, until it wears off");
            // Camps.SceneOf gives the scene for the Enmerkar camp, and arriving at spawn 7 runs
            // step 4.
            Plugin.Instance.StartCoroutine(Go(Camps.SceneOf("Enmerkar"), 7));
        }

        private static IEnumerator EnmerkarCamp()
        {
            yield return new WaitForSecondsRealtime(2);
            // Both the Wind Temple recruit and the wanderer rallied in step 3 must appear among
            // this camp's NPCs.
            Expect(RallyCamp.Find(C("wild.cabal")) != null, "the Wind Temple's Immaculate waits in the Enmerkar camp");
            ExpectJournal("Enmerkar Forest camp: 2 Immaculates");
            Expect(RallyCamp.Find(C("wild.enmerkar")) != null, "the rallied wanderer waits there too");
            Probe("Enmerkar");
            // Arriving in the first of OtherCamps runs step 5.
            Plugin.Instance.StartCoroutine(Go(OtherCamps[0], 1));
        }

        /// <summary>Step 5+i: the camp of this scene — each spot on walkable,
        /// empty ground, clear of the Friendly Immaculate.</summary>
        private static IEnumerator OtherCamp(int i)
        {
            yield return new WaitForSecondsRealtime(1);
            // Camps.CampOfScene turns the scene name into the camp key that Probe looks up in
            // RallyCamp.Anchors.
            Probe(Camps.CampOfScene(OtherCamps[i]));
            // Each camp step starts the trip to the next scene; the last one logs "done" and
            // starts no trip, which ends the chain.
            if (i + 1 < OtherCamps.Length)
                Plugin.Instance.StartCoroutine(Go(OtherCamps[i + 1], 1));
            else
                Log("done");
        }

        internal static void Probe(string camp)
        {
            // When no posed Friendly Immaculate is found, toRose below becomes 99, so the
            // clearance check passes.
            var roseGo = RallyCamp.PosedFriendlyImmaculate();
            int n = 0;
            foreach (var anchor in RallyCamp.Anchors[camp])
            {
                // Searches for navmesh within 2 m of each anchor. Without a hit, the anchor itself
                // is used and the walkable check fails on onMesh.
                var onMesh = NavMesh.SamplePosition(anchor, out var hit, 2f, NavMesh.AllAreas);
                var p = onMesh ? hit.position : anchor;
                // Horizontal offset only. An anchor at (10, 5, 10) sampled to (10.3, 5.2, 10.4) is
                // 0.5 m off, under 0.75, and 0.2 m higher, under 1.5, so it passes.
                var dist = new Vector2(p.x - anchor.x, p.z - anchor.z).magnitude;
                // A capsule of radius 0.45 from 0.6 to 2.2 m above the spot, on all layers and
                // ignoring triggers. It drops colliders that belong to a Character and keeps those
                // whose bounds reach into that height band, listed once each by name.
                var blockers = Physics.OverlapCapsule(p + Vector3.up * 0.6f, p + Vector3.up * 2.2f, 0.45f,
                        -1, QueryTriggerInteraction.Ignore)
                    .Where(col => col.transform.GetComponentInParent<Character>() == null)
                    .Where(col => col.bounds.max.y > p.y + 0.5f && col.bounds.min.y < p.y + 2.2f)
                    .Select(col => col.name).Distinct().ToList();
                var toRose = roseGo != null ? Vector3.Distance(roseGo.transform.position, p) : 99f;
                Log($"{camp} spot {n} {anchor}: navmesh {onMesh} at {p} ({dist:0.00} m off), {toRose:0.0} m from the FI, " +
                    $"blockers [{string.Join(", ", blockers)}]");
                Expect(onMesh && dist < 0.75f && Mathf.Abs(p.y - anchor.y) < 1.5f, $"{camp} spot {n} is walkable floor");
                Expect(blockers.Count == 0, $"{camp} spot {n} is free");
                Expect(toRose > 1.8f, $"{camp} spot {n} keeps clear of the Friendly Immaculate");
                n++;
            }
        }

        /// <summary>Apply the game's own Quieted status to a character and report
        /// what the rune said.</summary>
        internal static string Quiet(Character npc)
        {
            // The sentinel stays when applying the status never reaches the rune's own code. It
            // can be told apart from null, which the checks read as quieted, and from the rune's
            // refusal lines.
            QuietingRune.LastSaid = "(not reached)";
            npc.StatusEffectMngr.AddStatusEffect(ResourcesPrefabManager.Instance.GetStatusEffectPrefab("Quieted"), Player);
            return QuietingRune.LastSaid;
        }

        /// <summary>Is there any other AI character in the Butcher's lair zone?</summary>
        private static bool GuardsBack()
        {
            // Scans every Character in the scene. Camp NPCs and the spar fighter are excluded, so
            // only other AI within LairRadius of the Butcher's spot counts.
            return UnityEngine.Object.FindObjectsOfType<Character>()
                .Any(ch => ch.IsAI && !RallyCamp.IsCampNpc(ch) && !ButcherSpar.IsFighter(ch) &&
                           Vector3.Distance(ch.transform.position, ButcherSpar.ButcherSpot) < ButcherSpar.LairRadius);
        }

        /// <summary>A journal line, exactly as the game wrote it.</summary>
        internal static void ExpectJournal(string line)
        {
            // A null LogEntries becomes an empty list, so the check fails cleanly instead of
            // throwing. The full journal is logged first to show what was there.
            var journal = new System.Collections.Generic.List<string>(
                GatheringQuest.Journal.LogEntries?.Select(l => l.Text)
                ?? System.Linq.Enumerable.Empty<string>());
            Log("journal: " + string.Join(" | ", journal));
            Expect(journal.Contains(line), $"journal: '{line}'");
        }

        /// <summary>
        /// Walk a dialogue tree from its prime node, following the outgoing
        /// connection each node picks: action and condition nodes run,
        /// statements are spoken, choice nodes take the next requested choice
        /// and check that it is offered and available.
        /// All the spoken lines are returned in order.
        /// </summary>
        internal static System.Collections.Generic.List<string> Talk(
            NodeCanvas.DialogueTrees.DialogueTree tree, params string[] picks)
        {
            // Requested choices are used in order, one per choice node reached; lines spoken along
            // the way are collected.
            var queue = new System.Collections.Generic.Queue<string>(picks);
            var spoken = new System.Collections.Generic.List<string>();
            var node = tree.primeNode;
            // Visits at most 64 nodes, which stops a looping tree from running forever.
            for (int guard = 0; node != null && guard < 64; guard++)
            {
                // Branch 0 is the default, so statements and any node type not matched below
                // follow their first connection.
                int branch = 0;
                switch (node)
                {
                // Only nodes wrapping a DelegateAction are run here; other action nodes pass
                // through unrun.
                case NodeCanvas.DialogueTrees.ActionNode a when a.action is ImmaculateCovenant.Dialogue.DelegateAction d:
                    d.Run();
                    break;
                case NodeCanvas.DialogueTrees.ConditionNode c when c.condition is ImmaculateCovenant.Dialogue.DelegateCondition dc:
                    // A true condition follows connection 0 and a false one connection 1.
                    branch = dc.OnCheck() ? 0 : 1;
                    break;
                case NodeCanvas.DialogueTrees.MultipleChoiceNodeExt m:
                    // Once the picks run out, the walk ends at this choice node rather than taking
                    // any default.
                    if (queue.Count == 0) { node = null; continue; }
                    var want = queue.Dequeue();
                    // A choice with the text and its condition holding, the
                    // first of that kind; failing that, any with the text.
                    branch = m.availableChoices.FindIndex(x =>
                        x.statement.text == want && SelfTest.Check(x));
                    if (branch < 0)
                        branch = m.availableChoices.FindIndex(x => x.statement.text == want);
                    Expect(branch >= 0, $"choice '{want}' offered among [" +
                        string.Join(" / ", m.availableChoices.Select(x => x.statement.text)) + "]");
                    Expect(SelfTest.Check(m.availableChoices[branch]), $"choice '{want}' available");
                    break;
                case NodeCanvas.DialogueTrees.StatementNodeExt s:
                    spoken.Add(s.statement.text);
                    break;
                }
                // A branch past the node's connections ends the walk, as with a closing statement
                // that has no outgoing connection.
                node = node != null && branch < node.outConnections.Count
                    ? node.outConnections[branch].targetNode : null;
            }
            Log("talk: " + string.Join(" | ", spoken));
            return spoken;
        }
    }
}
