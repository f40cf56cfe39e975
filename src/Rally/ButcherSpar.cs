/*
 * Runs a sparring match between the player and a clone of the Butcher's world body, then puts
 * everything back. Choosing Ready in the camp dialogue runs Begin, which waits half a second and
 * calls Start. Start snapshots the player, clones the body at ButcherSpot with AI, adds the stored
 * lessons to the clone, moves the player to PlayerSpot and attaches a Watch; Engage turns the
 * clone hostile a second later. End is reached from Watch or from MatchEnds, once Register has
 * hooked it into Deaths.Spare, and Finish removes the clone, restores the player and plays his
 * closing line. Fighter, before, campButcher and ending are static state shared by these steps.
 */
using System.Collections;
using System.Linq;
using ImmaculateCovenant.Companion;
using ImmaculateCovenant.World;
using NodeCanvas.DialogueTrees;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ImmaculateCovenant.Rally
{
    /// <summary>
    /// The Butcher's sparring match, offered once he has rallied.
    /// The opponent is a clone of his body, placed in his lair. The match ends
    /// when either side drops below a tenth of its max health. The player's state
    /// is then restored, the player is brought back in front of him at camp, and
    /// he says one line. Each defeat teaches him a lesson that makes him stronger.
    /// </summary>
    static class ButcherSpar
    {
        /// <summary>
        /// Ready and NotNow are offered in that order, so choice 0 starts the match and choice 1
        /// leads to Afraid.
        /// </summary>
        public const string Challenge = "Are you ready to fight, little one?";
        public const string Ready = "I have never been more ready.";
        public const string NotNow = "Not now.";
        public const string Afraid = "Tsss... Don't be afraid to take a lesson.";
        public const string HeWon = "I got you this time!";
        public const string HeLost = "At least I learned something...";

        /// <summary>
        /// From ButcherSpot to PlayerSpot is (0, 0, -8.7), so the clone faces -z toward the player
        /// and the player faces +z toward him.
        /// </summary>
        public static readonly Vector3 ButcherSpot = new Vector3(1199f, 0f, 51.7f);
        public static readonly Vector3 PlayerSpot = new Vector3(1199f, 0f, 43f);
        public const float LairRadius = 80f;

        /// <summary>Most lessons he keeps; -1 = no limit.</summary>
        static int Cap => MaxLessons?.Value ?? -1;
        /// <summary>
        /// Read through Cap; while this entry is unassigned, Cap is -1 and the lesson count has no
        /// limit.
        /// </summary>
        internal static BepInEx.Configuration.ConfigEntry<int> MaxLessons;
        /// <summary>
        /// Watch ends the match at or below this share of ActiveMaxHealth: with 500 max health, at
        /// 50 or less.
        /// </summary>
        const float EndsBelow = 0.1f;
        /// <summary>
        /// Identifier given to every StatStack that ApplyLessons adds.
        /// </summary>
        const string Source = "ImmCov_ButcherLessons";

        /// <summary>
        /// Looked up in Start and used by Finish to place the player and to voice the closing line.
        /// </summary>
        static Character campButcher;
        /// <summary>
        /// Holds the player's state from Start until Finish restores it.
        /// </summary>
        static Snapshot before;
        /// <summary>
        /// Stops End from starting a second Finish while one is running.
        /// </summary>
        static bool ending;

        /// <summary>Switches off the other AI characters of the scene standing
        /// within the lair's radius, so the stage is empty.</summary>
        public static void ClearLair(Character butcher)
        {
            // Only AI characters in the active scene within LairRadius of ButcherSpot are switched
            // off; the Butcher, the current Fighter and camp NPCs are skipped.
            var scene = SceneManager.GetActiveScene();
            // The loop walks a ToList copy rather than the manager's own collection while it
            // switches objects off.
            foreach (var other in CharacterManager.Instance.Characters.Values.ToList())
            {
                if (other == null || other == butcher || other == Fighter || !other.IsAI)
                    continue;
                if (other.gameObject.scene != scene || RallyCamp.IsCampNpc(other))
                    continue;
                if (Vector3.Distance(other.transform.position, ButcherSpot) > LairRadius)
                    continue;
                other.gameObject.SetActive(false);
                Log($"his lair keeps no guard: '{other.name}' switched off");
            }
        }

        /// <summary>His conversation at camp once rallied: the challenge and its two answers.</summary>
        public static DialogueTreeExt CampDialogue(RallyCandidate c)
        {
            // The tree opens with Challenge and then offers the choices; port 0 runs the action
            // and ends, port 1 says Afraid and ends.
            var d = ImmaculateCovenant.Dialogue.DialogueKit.NewTree($"ImmCov_Rallied_{c.Id}", c.Speaker);
            var end = d.End();
            var pick = d.Choices(Ready, NotNow);
            d.Graph.ConnectNodes(pick,
                d.Chain(d.Act("spar with the Butcher", () => Plugin.Instance.StartCoroutine(Begin())), end), 0, -1);
            d.Graph.ConnectNodes(pick, d.Lines(end, Afraid), 1, -1);
            d.Start(d.Lines(pick, Challenge));
            return d.Graph;
        }

        static IEnumerator Begin()
        {
            // Let the conversation close before the stage changes under the player.
            yield return new WaitForSeconds(0.5f);
            Plugin.Guard("spar start", Start);
        }

        public static void Start()
        {
            // A second Start while a clone exists does nothing. campButcher is assigned before the
            // null check, so it is updated even when the start aborts.
            if (Active) return;
            var player = CharacterManager.Instance.GetFirstLocalCharacter();
            var butcher = RallyRegistry.Get("butcher");
            campButcher = RallyCamp.Find(butcher);
            var source = RallyWorld.Find(butcher);
            if (player == null || source == null)
            {
                Log($"cannot start: player {player != null}, his body {source != null}");
                return;
            }

            // The snapshot is taken before any teleport. Clearing ending lets the new match end.
            before = Snapshot.Take(player);
            ending = false;

            // Flattened direction from the clone to the player; the clone looks along it and the
            // player along its negation, so they face each other.
            var facing = PlayerSpot - ButcherSpot;
            facing.y = 0f;
            Fighter = CharacterCloner.Clone(source, "ImmCov_ButcherSparring", ButcherSpot,
                Quaternion.LookRotation(facing.normalized), withAi: true);
            // Lessons is the stored count after capping; ApplyLessons also refills health to the
            // raised maximum.
            ApplyLessons(Fighter, Lessons);

            player.Teleport(FiCompanion.FootLevel(player, PlayerSpot), Quaternion.LookRotation(-facing.normalized));
            // Watch sits on the clone's GameObject, so destroying the clone in Finish removes it
            // too.
            Fighter.gameObject.AddComponent<Watch>();
            Plugin.Instance.StartCoroutine(Engage());
            Log($"match begins (lessons {Lessons}, his max health {Fighter.Stats.ActiveMaxHealth:0})");
        }

        internal static void ApplyLessons(Character c, int n)
        {
            // A count of zero or less changes nothing. Each lesson adds 0.04 to max health, 3 to
            // impact resistance and 0.03 to each non-null damage-type modifier; with n = 5 that
            // gives 0.2, 15 and 0.15. Update follows each AddStack, so ActiveMaxHealth includes
            // the new stack when SetHealth reads it.
            if (n <= 0) return;
            var stats = c.Stats;
            stats.m_maxHealthStat.AddStack(new StatStack(Source, 0.04f * n), true);
            stats.m_maxHealthStat.Update();
            stats.m_impactResistance.AddStack(new StatStack(Source, 3f * n), false);
            stats.m_impactResistance.Update();
            foreach (var dmg in stats.m_damageTypesModifier.Where(d => d != null))
            {
                dmg.AddStack(new StatStack(Source, 0.03f * n), false);
                dmg.Update();
            }
            stats.SetHealth(stats.ActiveMaxHealth);
        }

        /// <summary>Turns the clone hostile to the player, heals it and puts its AI
        /// straight into its combat state, locked on the player.</summary>
        static IEnumerator Engage()
        {
            // Runs one second after Start; if the clone or the player is gone by then, nothing
            // changes.
            yield return new WaitForSeconds(1f);
            var player = CharacterManager.Instance.GetFirstLocalCharacter();
            if (Fighter == null || player == null) yield break;

            // The clone becomes a Bandit that targets only the Player faction, and its health is
            // refilled.
            Fighter.ChangeFaction(Character.Factions.Bandits, false);
            Fighter.TargetingSystem.TargetableFactions = new[] { Character.Factions.Player };
            Fighter.Stats.SetHealth(Fighter.Stats.ActiveMaxHealth);

            // A clone whose control is not a CharacterAI stays hostile, but its state is not
            // forced. Otherwise it locks onto the player and switches to the first AISCombat
            // state; with none, it keeps its current state.
            if (Fighter.CharacterControl is not CharacterAI ai) yield break;
            Fighter.TargetingSystem.SetLockingPoint(player.LockingPoint);
            for (int i = 0; ai.AiStates != null && i < ai.AiStates.Length; i++)
                if (ai.AiStates[i] is AISCombat) { ai.SwitchAiState(i); break; }
        }

        public static void End(bool heWon)
        {
            // Watch calls End on every frame the threshold is met, so this check keeps it to a
            // single Finish.
            if (!Active || ending) return;
            ending = true;
            Plugin.Instance.StartCoroutine(Finish(heWon));
        }

        static IEnumerator Finish(bool heWon)
        {
            var player = CharacterManager.Instance.GetFirstLocalCharacter();
            Log(heWon ? "he won" : "he lost: one more lesson");
            // Only his loss adds a lesson, and only while the stored count is below Cap, or when
            // Cap is negative. With Cap 3 and 3 stored, nothing is added.
            if (!heWon && (Cap < 0 || CovenantEvents.Stack("altalix.immcov.rally.butcher.lessons") < Cap))
                CovenantEvents.Add("altalix.immcov.rally.butcher.lessons", 1);

            // This runs before the coroutine's first yield, so Fighter is null and Active is false
            // by the time End returns.
            if (Fighter != null) Object.Destroy(Fighter.gameObject);
            Fighter = null;

            if (player != null)
            {
                player.TargetingSystem?.ReleaseTarget();
                before?.Restore(player);
                // The player is put 1.8 units in front of the camp Butcher, facing him, but only
                // if he was found at Start.
                if (campButcher != null)
                {
                    // In front of him at camp, facing him.
                    var spot = campButcher.transform.position + campButcher.transform.forward * 1.8f;
                    player.Teleport(FiCompanion.FootLevel(player, spot),
                        Quaternion.LookRotation(-campButcher.transform.forward));
                }
            }

            // After 1.5 seconds the camp Butcher says HeWon or HeLost. ending is cleared only once
            // Finish is done.
            yield return new WaitForSeconds(1.5f);
            if (campButcher != null)
            {
                var speaker = RallyRegistry.Get("butcher").Speaker;
                var d = ImmaculateCovenant.Dialogue.DialogueKit.NewTree("ImmCov_ButcherAfterMatch", speaker);
                d.Start(d.Lines(d.End(), heWon ? HeWon : HeLost));
                CompanionTalk.PlayFrom(campButcher, speaker, d.Graph);
            }
            ending = false;
        }

        /// <summary>A death of either side during the match ends the match instead.</summary>
        public static void Register()
        {
            Deaths.Spare(10, "the Butcher's match ends instead", MatchEnds);
        }

        static bool MatchEnds(Character c)
        {
            // Returns true when a death becomes the end of the match: the dying side is set to 1
            // health and the other side wins. Returns false when no match is running or for anyone
            // else.
            if (!Active) return false;
            if (c == Fighter) { c.Stats.SetHealth(1f); End(heWon: false); return true; }
            if (c.IsLocalPlayer) { c.Stats.SetHealth(1f); End(heWon: true); return true; }
            return false;
        }

        /// <summary>
        /// Set by Start and cleared by Finish; Active depends only on it.
        /// </summary>
        public static Character Fighter { get; private set; }
        public static bool Active => Fighter != null;
        public static bool IsFighter(Character c) => c != null && c == Fighter;

        /// <summary>
        /// The stored count, clipped to Cap when Cap is not negative: 7 stored with Cap 5 gives 5.
        /// </summary>
        public static int Lessons => Cap < 0
            ? CovenantEvents.Stack("altalix.immcov.rally.butcher.lessons")
            : System.Math.Min(Cap, CovenantEvents.Stack("altalix.immcov.rally.butcher.lessons"));

        static void Log(string s) => RallyWorld.Log($"[spar] {s}");

        /// <summary>Everything the player's survival could lose to the match:
        /// the vitals, the burnt part of them, the statuses.</summary>
        class Snapshot
        {
            /// <summary>
            /// The current and burnt vitals, plus the identifier names of the statuses present when
            /// Take ran.
            /// </summary>
            float health, stamina, mana;
            float burntHealth, burntStamina, burntMana;
            System.Collections.Generic.HashSet<string> statuses;

            public static Snapshot Take(Character p)
            {
                var stats = p.Stats;
                return new Snapshot
                {
                    health = stats.CurrentHealth, stamina = stats.CurrentStamina, mana = stats.CurrentMana,
                    burntHealth = stats.m_burntHealth, burntStamina = stats.m_burntStamina, burntMana = stats.m_burntMana,
                    statuses = new System.Collections.Generic.HashSet<string>(
                        p.StatusEffectMngr.Statuses.Where(s => s != null).Select(s => s.IdentifierName)),
                };
            }
            /// <summary>
            /// Burnt values are restored before current ones. Statuses gained during the match are
            /// removed by identifier, from a ToList copy; statuses lost during the match are not
            /// added back.
            /// </summary>
            public void Restore(Character p)
            {
                var stats = p.Stats;
                stats.m_burntHealth = burntHealth; stats.m_burntStamina = burntStamina; stats.m_burntMana = burntMana;
                stats.SetHealth(health); stats.m_stamina = stamina; stats.SetMana(mana);
                foreach (var st in p.StatusEffectMngr.Statuses.Where(s => s != null && !statuses.Contains(s.IdentifierName)).ToList())
                    p.StatusEffectMngr.RemoveStatusWithIdentifierName(st.IdentifierName);
            }
        }

        class Watch : MonoBehaviour
        {
            /// <summary>
            /// The player is checked first, so when both sides are at the threshold in the same
            /// frame, the Butcher wins.
            /// </summary>
            void Update()
            {
                var player = CharacterManager.Instance.GetFirstLocalCharacter();
                if (!Active || player == null) return;

                // Whoever drops below a tenth of their max health loses.
                if (player.Stats.CurrentHealth <= player.Stats.ActiveMaxHealth * EndsBelow) { End(heWon: true); return; }
                if (Fighter.Stats.CurrentHealth <= Fighter.Stats.ActiveMaxHealth * EndsBelow) End(heWon: false);
            }
        }
    }
}
