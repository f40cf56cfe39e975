using System.Collections;
using System.Linq;
using NodeCanvas.DialogueTrees;
using UnityEngine;

namespace ImmaculateCovenant.Rally
{
    /// <summary>
    /// The Butcher's rally trial. The player has to stay in combat near him
    /// without wounding him; striking him resets the count. Once enough time
    /// has passed, the third rune cast on him opens the conversation.
    /// </summary>
    class ButcherTrial : MonoBehaviour
    {
        public const float CombatTimeNeeded = 60f;
        public const int CastsNeeded = 3;
        public const string TooThick = "The leash is too thick on this one.";

        const float Range = 25f;

        public RallyCandidate Candidate;
        public Character Npc;

        /// <summary>
        /// Resets only when he loses health within a second of a hit from a player-owned character.
        /// Damage from anyone else does not reset it.
        /// </summary>
        public float CombatTime;
        public int Casts;
        float lastHealth;

        // His targetable factions, put back if the conversation does not rally him.
        Character.Factions[] targets;
        /// <summary>
        /// Set again once the conversation is played, so the two-second grace counts from then.
        /// </summary>
        float talkStarted;

        public bool Talking { get; private set; }

        internal DialogueTreeExt Tree { get; private set; }

        static void Log(string s) => RallyWorld.Log($"[butcher] {s}");

        public void Init(RallyCandidate candidate, Character npc)
        {
            Candidate = candidate;
            Npc = npc;
            lastHealth = npc.Stats.CurrentHealth;
            // Kept so Finish can put them back if he is not rallied.
            targets = Npc.TargetingSystem.TargetableFactions;
            // He only targets the player during the trial.
            npc.TargetingSystem.TargetableFactions = new[] { Character.Factions.Player };
            Log($"trial ready at {npc.transform.position}");
        }

        void Update()
        {
            if (Npc == null) return;
            var player = CharacterManager.Instance.GetFirstLocalCharacter();

            if (Talking)
            {
                HoldStill();
                // The conversation is over once no dialogue is in progress,
                // but not before it has had two seconds to start.
                if (player != null && player.CharacterUI != null && player.CharacterUI.IsDialogueInProgress) return;
                // Before the dialogue UI reports progress, the check above would end the talk at
                // once.
                if (Time.time <= talkStarted + 2f) return;
                Finish();
                return;
            }

            // He bleeds from a player's hit: the count starts again.
            float hp = Npc.Stats.CurrentHealth;
            // The 0.01 margin ignores tiny changes. lastHealth follows every frame, heals
            // included, so only a drop counts.
            if (hp < lastHealth - 0.01f && Time.time - lastPlayerHit < 1f)
            {
                if (CombatTime > 0f) Log($"he bled after {CombatTime:0.0} s: the count starts again");
                CombatTime = 0f;
            }
            lastHealth = hp;

            // Counts only within 25 units while the player is in combat or he is locked on the
            // player.
            if (player != null && Vector3.Distance(player.transform.position, Npc.transform.position) < Range
                && (player.InCombat || Npc.TargetingSystem.LockedCharacter == player))
                CombatTime += Time.deltaTime;
        }

        /// <summary>Called when a rune is cast on him.</summary>
        /// <returns>The line to show when the trial is not passed yet, or null.</returns>
        public string OnRune()
        {
            if (Talking) return null;
            // Casts add up and are never reset: after three early casts, the first cast once 60 s
            // are reached opens the talk.
            Casts++;
            Log($"rune {Casts}, {CombatTime:0.0} s without blood");
            if (Casts >= CastsNeeded && CombatTime >= CombatTimeNeeded) { StartCoroutine(Talk()); return null; }
            return TooThick;
        }

        /// <summary>Stills him, makes him untouchable and unaggressive, turns him
        /// to the player and starts his conversation.</summary>
        IEnumerator Talk()
        {
            Talking = true;
            talkStarted = Time.time;
            Npc.Invincible = true;
            Npc.TargetingSystem.TargetableFactions = new Character.Factions[0];
            Npc.TargetingSystem.ReleaseTarget();
            if (Npc.CharacterControl is CharacterAI brain)
            {
                brain.SetNPCActive(false);
                brain.StopMovement();
                brain.enabled = false;
            }
            // Cancels whatever action he was in, so he stands still for the talk.
            Npc.ForceCancel(true, true);
            var player = CharacterManager.Instance.GetFirstLocalCharacter();
            if (player != null)
            {
                var toP = player.transform.position - Npc.transform.position; toP.y = 0;
                if (toP.sqrMagnitude > 0.01f) Npc.transform.rotation = Quaternion.LookRotation(toP.normalized);
            }
            // Gives the cancel and the turn a second to settle before the conversation.
            yield return new WaitForSeconds(1);

            Tree = RallyDialogue.BuildButcher(Candidate);
            bool started = Companion.CompanionTalk.PlayFrom(Npc, Candidate.Speaker, Tree);
            Log($"what sort of game is this: conversation {(started ? "started" : "NOT started")}");
            talkStarted = Time.time;
        }

        void HoldStill()
        {
            var agent = Npc.GetComponent<UnityEngine.AI.NavMeshAgent>();
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                agent.isStopped = true;
                agent.velocity = Vector3.zero;
            }
            if (Npc.Animator != null)
            {
                Npc.Animator.SetFloat("moveForward", 0f);
                Npc.Animator.SetFloat("moveSide", 0f);
            }
        }

        void Finish()
        {
            Talking = false;
            if (Candidate.Rallied)
            {
                Log($"he joins the Covenant: off to the Antique Plateau camp");
                // Once rallied his body here is switched off. The component stays, but it is
                // inactive along with him.
                Npc.gameObject.SetActive(false);
                return;
            }

            Npc.Invincible = false;
            Npc.TargetingSystem.TargetableFactions = targets;
            if (Npc.GetComponent<UnityEngine.AI.NavMeshAgent>() is { enabled: true, isOnNavMesh: true } agent)
                agent.isStopped = false;
            if (Npc.CharacterControl is CharacterAI brain) { brain.enabled = true; brain.SetNPCActive(true); }
            Log($"no rally: the fight goes on");
            // This trial ends: for good after a refusal; a talk left without an answer gets a fresh one.
            Destroy(this);
        }

        /// <summary>
        /// Starts far in the past, so no hit counts before the first real one.
        /// </summary>
        float lastPlayerHit = -99f;

        /// <summary>Records when a player's hit reached him, so his bleeding resets the count.</summary>
        [HarmonyLib.HarmonyPatch(typeof(Character), "OnReceiveHit")]
        static class Hurt
        {
            static void Prefix(Character __instance, Character _dealerChar)
            {
                var trial = __instance.GetComponent<ButcherTrial>();
                // Only hits whose dealer has a player system count.
                if (trial != null && _dealerChar != null && _dealerChar.OwnerPlayerSys != null)
                    trial.lastPlayerHit = Time.time;
            }
        }
    }
}
