using System;
using System.Linq;
using ImmaculateCovenant.Companion;
using NodeCanvas.DialogueTrees;
using UnityEngine;
using UnityEngine.AI;

namespace ImmaculateCovenant.Rally
{
    // A rally combatant who no longer fights the player. He is held still for a talk and
    // let go again when the talk or the quiet ends. Once won over he leaves for his home
    // camp; struck while peaceful, he turns hostile for good.
    internal class RallyKeeper : MonoBehaviour
    {
        /// <summary>
        /// The candidate's flags (Rallied, Refused, Hostile) drive every decision in Update; this
        /// component only reacts to them.
        /// </summary>
        public RallyCandidate Candidate;
        public Character Npc;
        internal const float ApproachRange = 4f;

        /// <summary>
        /// Snapshot taken in Init before Disarm strips the player, so EndQuiet and TurnHostile can
        /// restore the full list.
        /// </summary>
        private Character.Factions[] originalTargets;
        private DialogueTreeController talk;
        private float next;
        private bool left;
        /// <summary>
        /// Taken before any talk, so someone won over earlier is not sent home again when a new
        /// keeper is attached.
        /// </summary>
        private bool ralliedBefore;
        /// <summary>
        /// Taken before any talk too, so a refusal or an enraging from an earlier talk does not end
        /// a new quiet at once.
        /// </summary>
        private bool refusedBefore, hostileBefore;
        private float quietUntil;

        public bool Peaceful { get; private set; }
        internal bool Frozen { get; private set; }
        public bool Quieted { get; private set; }

        // Quieted for a while: he cannot be hurt and stands still until the time runs out
        public void InitQuieted(RallyCandidate candidate, Character npc, float seconds)
        {
            Quieted     = true;
            // Example: Time.time 100 and seconds 30 give an end at 130; Update ends the quiet
            // after that unless a talk is running or he was won over.
            quietUntil  = Time.time + seconds;
            Init(candidate, npc);
            npc.Invincible = true;          // nothing lands while he is quieted
            // Freeze runs after Init so the AI is already disarmed before it is switched off.
            Freeze(CharacterManager.Instance.GetFirstLocalCharacter());
            RallyWorld.Log($"{candidate.Id} quieted for {seconds} s");
        }

        // The quiet is over: the talk rig goes and he is left to his own AI again
        public void EndQuiet(string why)
        {
            // Guard so a second call, or a call on an unquieted keeper, does nothing; the
            // component destroys itself at the end.
            if (!Quieted) return;
            Quieted          = false;
            Peaceful         = false;
            Npc.Invincible   = false;
            if (Frozen) Unfreeze();
            var rig = Npc.transform.Find("ImmCov_TalkRig");
            if (rig != null) Destroy(rig.gameObject);
            Npc.TargetingSystem.TargetableFactions = originalTargets;
            if (Npc.StatusEffectMngr != null && Npc.StatusEffectMngr.HasStatusEffect("Quieted"))
                Npc.StatusEffectMngr.RemoveStatusWithIdentifierName("Quieted");
            RallyWorld.Log($"{Candidate.Id} no longer quieted ({why})");
            Destroy(this);
        }

        public void Init(RallyCandidate candidate, Character npc)
        {
            ralliedBefore = candidate.Rallied;
            refusedBefore = candidate.Refused;
            hostileBefore = candidate.Hostile;
            Candidate = candidate;
            Npc       = npc;
            // Copied with ToArray so the later Where filter in Disarm never touches the saved
            // list; null becomes an empty array so a restore never writes null.
            originalTargets = npc.TargetingSystem.TargetableFactions?.ToArray() ?? Array.Empty<Character.Factions>();
            Peaceful = true;
            Disarm();
            // a talk rig the same as a companion's (CompanionTalk.AttachTo)
            talk = CompanionTalk.AttachTo(npc, RallyDialogue.Build(candidate), candidate.ActorKey ?? npc.m_nameLocKey);
            RallyWorld.Log($"{candidate.Id} ({npc.Faction}) leaves the player alone; talkable: {talk != null}");
        }

        // The player is no longer a target: drop him from the factions and let go of a lock on him
        private void Disarm()
        {
            var targeting = Npc.TargetingSystem;
            if (targeting.TargetableFactions != null && targeting.TargetableFactions.Contains(Character.Factions.Player))
                targeting.TargetableFactions = targeting.TargetableFactions.Where(f => f != Character.Factions.Player).ToArray();
            var locked = targeting.LockedCharacter;
            if (locked != null && locked.Faction == Character.Factions.Player)
            {
                targeting.ReleaseTarget();
                // Only a combat state is swapped out; a wander state makes him drop the fight
                // right away instead of waiting for combat to time out.
                if (Npc.CharacterControl is CharacterAI ai && ai.CurrentAiState is AISCombat)
                    SwitchTo<AISWander>(ai);
            }
        }

        /// <summary>
        /// Picks the first state of type T; if none exists nothing switches and the current state
        /// stays.
        /// </summary>
        private static void SwitchTo<T>(CharacterAI ai) where T : AIState
        {
            var states = ai.AiStates;
            for (int i = 0; states != null && i < states.Length; i++)
                if (states[i] is T) { ai.SwitchAiState(i); return; }
        }

        private void Update()
        {
            // Runs at most every 0.25 s; after TurnHostile or EndQuiet sets Peaceful false,
            // nothing here runs again.
            if (!Peaceful || Npc == null || Time.time < next) return;
            next = Time.time + 0.25f;
            // Repeated every tick because the game can put the player back into his factions or
            // lock him as a target again.
            Disarm();

            var player = CharacterManager.Instance.GetFirstLocalCharacter();
            // Counts as a talk only if both his dialogue graph is running and the player's UI
            // shows a dialogue, so someone else's dialogue does not hold him.
            bool talking = talk != null && talk.graph != null && talk.graph.isRunning
                           && player != null && player.CharacterUI != null && player.CharacterUI.IsDialogueInProgress;
            // the quiet ends when he refused, was enraged or simply ran out of time
            if (Quieted && !talking && (!Candidate.Rallied || ralliedBefore))
            {
                bool refused = Candidate.Refused && !refusedBefore, enraged = Candidate.Hostile && !hostileBefore;
                // Refused and Hostile, in this quiet, end it at once; time only ends it when
                // neither is set.
                if (refused || enraged || Time.time > quietUntil)
                {
                    EndQuiet(refused ? "refused" : enraged ? "enraged" : "the rune wore off");
                    return;
                }
            }
            bool near = player != null && !player.InCombat && !Npc.InCombat
                        && Vector3.Distance(player.transform.position, Npc.transform.position) < ApproachRange;
            // A quieted NPC stays frozen even with the player far off or in combat.
            bool shouldFreeze = talking || near || Quieted;

            // won over: he leaves for his home camp
            if (!talking && Candidate.Rallied && !ralliedBefore && (Peaceful || Quieted))
            {
                // left keeps RallyWorld.Leave to a single call even though this check runs every
                // tick.
                if (!left)
                {
                    left = true;
                    RallyWorld.Log($"{Candidate.Id} leaves for the {Candidate.HomeCamp} camp");
                    RallyWorld.Leave(Candidate, Npc);
                    return;
                }
            }

            // Skipped while quieted, because EndQuiet handles the enraged case then.
            if (!talking && Candidate.Hostile && !Quieted)
            {
                TurnHostile(player);
                return;
            }

            if (shouldFreeze && !Frozen) Freeze(player);
            else if (!shouldFreeze && Frozen) Unfreeze();
            if (Frozen)
            {
                // Repeated every tick because the agent or animator can start moving him again
                // while the AI is off.
                HoldStill(player);
            }

            // outside a talk he keeps turning towards the player
            if (Frozen && !talking && player != null) Face(player);
        }

        private void Freeze(Character player)
        {
            Frozen = true;
            if (Npc.CharacterControl is CharacterAI ai)
            {
                ai.SetNPCActive(false);      // body and animator stand still
                ai.StopMovement();
                ai.enabled = false;
            }
            Face(player);
        }

        private void Face(Character player)
        {
            var to = player.transform.position - Npc.transform.position;
            to.y = 0f;
            // Below 0.1 m apart LookRotation would get an almost zero vector; the turn is skipped.
            if (to.sqrMagnitude > 0.01f)
                Npc.transform.rotation = Quaternion.Slerp(Npc.transform.rotation,
                                                          Quaternion.LookRotation(to.normalized), 0.5f);
        }

        private void HoldStill(Character player)
        {
            var agent = Npc.GetComponent<NavMeshAgent>();
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                agent.isStopped = true;
                agent.velocity  = Vector3.zero;
            }
            if (Npc.Animator != null)
            {
                Npc.Animator.SetFloat("moveForward", 0f);
                Npc.Animator.SetFloat("moveSide", 0f);
            }
        }

        private void Unfreeze()
        {
            // Mirrors Freeze in reverse: the agent is released first, then the AI is turned back
            // on.
            Frozen = false;
            var agent = Npc.GetComponent<NavMeshAgent>();
            if (agent != null && agent.enabled && agent.isOnNavMesh) agent.isStopped = false;
            if (Npc.CharacterControl is CharacterAI ai)
            {
                ai.enabled = true;
                ai.SetNPCActive(true);
            }
        }

        // Struck while peaceful: the talk is gone, his old targets and the armed AI are back,
        // and the hostile event is recorded once
        public void TurnHostile(Character striker)
        {
            // Runs once; a later strike finds Peaceful false and returns.
            if (!Peaceful) return;
            Peaceful = false;
            if (Frozen) Unfreeze();
            var rig = Npc.transform.Find("ImmCov_TalkRig");
            if (rig != null) Destroy(rig.gameObject);
            talk = null;
            Npc.TargetingSystem.TargetableFactions = originalTargets;
            // The event is added only if missing, so repeated strikes never stack its count.
            if (!CovenantEvents.Has(Candidate.HostileEvent)) CovenantEvents.Add(Candidate.HostileEvent, 1);

            // Without a striker the old targets come back but no lock or combat switch is forced.
            if (Npc.CharacterControl is CharacterAI ai && striker != null)
            {
                Npc.TargetingSystem.SetLockingPoint(striker.LockingPoint);
                SwitchTo<AISCombat>(ai);
            }
            RallyWorld.Log($"{Candidate.Id} struck by {striker?.Name}: hostile for good");
        }
    }
}
