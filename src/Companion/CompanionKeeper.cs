/*
 * Drives one companion NPC in half-second ticks on the master client, or when not in a room: a
 * standing branch keeps him following, assisting the player, leashed and regenerating, while a
 * downed branch runs the rescue clock and the player's tending. Every frame UpdateAnchor moves a
 * hidden anchor object, which ApplyFollow hands to his wander states as their follow target unless
 * FollowOverride is set. The downed flag and health fraction are written into CompanionState, so a
 * later Configure restores them. For a keeper with Kneels set, KneelsInstead leads to kneeling
 * (Fall, KeepKneeling, Rise) in place of death, and Revive ends either kind of downing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace ImmaculateCovenant.Companion
{
    // The Immaculate fights at the player's side: same factions, and the player's own target.
    // Downing is recoverable: he stays down until the player tends to him (bandages or a life
    // potion, close by, ~3 s). Left without care for too long, he is lost.
    internal class CompanionKeeper : MonoBehaviour
    {
        public Character Npc;
        /// <summary>
        /// Read by Configure on the first tick and written on every tick afterwards.
        /// </summary>
        public CompanionState State = FiCompanion.State;
        /// <summary>
        /// When set, Fall replaces death, both on arrival in Configure and through KneelsInstead.
        /// </summary>
        public bool Kneels;
        /// <summary>
        /// True while kneeling; Down treats it like IsDead.
        /// </summary>
        private bool fallen;
        /// <summary>
        /// Seconds between logic ticks, and also what rescueProgress gains per tick: 3 s of tending
        /// takes 6 ticks in range.
        /// </summary>
        private const float Tick = 0.5f;
        private const float LeashRange = 20f; // break off beyond this from the player
        /// <summary>
        /// Beyond this, and not fighting, he is teleported back behind the player.
        /// </summary>
        private const float CatchUpRange = 35f;
        /// <summary>
        /// Fraction of max health healed per calm tick: 1% every 0.5 s, so healing from empty to
        /// full takes 50 s. Also the size of drop that counts as a hit.
        /// </summary>
        private const float RegenPerTick = 0.01f;
        /// <summary>
        /// Seconds since the last fight or hit before regen starts.
        /// </summary>
        private const float CalmBeforeRegen = 5f;
        private const float RescueRange = 2.5f;
        private const float RescueSeconds = 3f;
        /// <summary>
        /// Fraction of max health he gets back when revived.
        /// </summary>
        private const float ReviveHealth = 0.5f;
        /// <summary>
        /// Seconds he may stay down before the companion is lost.
        /// </summary>
        internal static float RescueWindow = 60f;
        internal static readonly int[] RescueItems = { 4400010, 4300010 }; // Bandages, Life Potion
        /// <summary>
        /// Created lazily by UpdateAnchor and destroyed in OnDestroy.
        /// </summary>
        private Transform anchor;
        /// <summary>
        /// Last frame's player position, for estimating the player's velocity.
        /// </summary>
        private Vector3 lastOwnerPosition;
        /// <summary>
        /// False until the anchor has been placed once; while false, the anchor is placed at the
        /// ideal point.
        /// </summary>
        private bool anchored;
        private Vector3 approachDirection;
        /// <summary>
        /// -1 means no recent approach by the player.
        /// </summary>
        private float lastApproach = -1f;
        /// <summary>
        /// Starts far in the past so regen is not held back at the start.
        /// </summary>
        private float lastFight = -999f;
        /// <summary>
        /// -1 marks that no health sample has been taken yet.
        /// </summary>
        private float lastHealth = -1f;
        /// <summary>
        /// If unset, the hold distance falls back to 3; any value is raised to at least 0.5.
        /// </summary>
        internal static ConfigEntry<float> HoldDistance;
        internal static ConfigEntry<float> PushGap;
        /// <summary>
        /// When set, he follows this, and WhileStanding skips assisting, leashing, regen and the
        /// health record.
        /// </summary>
        internal Transform FollowOverride;
        /// <summary>
        /// Handed to each wander state by ApplyFollow.
        /// </summary>
        private static readonly UnityEngine.Vector2[] SpeedAtRanges =
            { new UnityEngine.Vector2(0f, 0f), new UnityEngine.Vector2(3f, 0f), new UnityEngine.Vector2(10f, 0.5f) };
        /// <summary>
        /// Local offset from the player, turned to world space with the player's rotation; used for
        /// the anchor's ideal point, or directly as the wander offset when there is no anchor.
        /// </summary>
        private static readonly Vector3 FollowOffset = new Vector3(-0.7f, -1.0f, -0.2f);
        private float next;
        private float nextFactions;
        /// <summary>
        /// Cleared by Revive so the next tick reconfigures.
        /// </summary>
        private bool configured;
        private float rescueProgress;
        private bool announcedDown;
        private float downSince;
        private bool warnedNoItem;
        /// <summary>
        /// Base of every target set RefreshFactions builds.
        /// </summary>
        private static readonly Character.Factions[] Aggressive =
        {
            Character.Factions.Bandits, Character.Factions.Monsters,
            Character.Factions.Necromancer, Character.Factions.WaterPirates, Character.Factions.Animals,
        };

        /// <summary>
        /// Dead, or kneeling after Fall.
        /// </summary>
        public bool Down => Npc != null && (Npc.IsDead || fallen);
        /// <summary>
        /// In a combat AI state, or holding a lock on a living character.
        /// </summary>
        public bool Fighting
        {
            get
            {
                if (Npc == null) return false;
                var ai = Ai;
                if (ai != null && ai.CurrentAiState is AISCombat) return true;
                var target = Npc.TargetingSystem?.LockedCharacter;
                return target != null && target.Alive;
            }
        }

        public static CompanionKeeper Of(Character c) => c == null ? null : c.GetComponent<CompanionKeeper>();

        /// <summary>
        /// May be null, and then a tick does nothing.
        /// </summary>
        private Character Owner => CharacterManager.Instance?.GetFirstLocalCharacter();
        /// <summary>
        /// Null when his control is not a CharacterAI.
        /// </summary>
        private CharacterAI Ai => Npc.CharacterControl as CharacterAI;
        private void Log(string s) => Plugin.Log.LogMessage("[Companion] " + s);

        private void Update()
        {
            // Only the master client runs this, or a game not in a room.
            if (Npc == null || PhotonNetwork.isNonMasterClientInRoom) return;
            // Runs every frame, ahead of the tick check, because the velocity estimate uses each
            // frame's movement.
            UpdateAnchor();
            if (Time.time < next) return;
            next = Time.time + Tick;
            var owner = Owner;
            if (owner == null) return;
            // A failing tick is logged and the next one is put off by 5 s, not retried every 0.5
            // s.
            try
            {
                if (!configured) Configure(owner);
                if (Down) WhileDown(owner);
                else WhileStanding(owner);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("[Companion] tick failed: " + ex);
                next = Time.time + 5f;
            }
        }

        private void Configure(Character owner)
        {
            // Set first, so if anything below throws, Configure is not run again on each tick.
            configured = true;
            // Joins the player's faction before the target set is built.
            Npc.ChangeFaction(Character.Factions.Player, false);
            RefreshFactions(owner);
            var stats = Npc.Stats;
            if (State.Downed)
            {
                // He was down when the player left: he comes back down.
                if (Kneels) Fall();
                else { stats?.SetHealth(0); Npc.Die(Vector3.zero, true); }
                Log("arrived downed: carried over from the previous area");
            }
            else if (stats != null && stats.ActiveMaxHealth > 0)
                stats.SetHealth(Mathf.Max(1f, stats.ActiveMaxHealth * State.HealthRatio));
            var ai = Ai;
            Log($"configured: faction {Npc.Faction}, targets [{string.Join(",", Npc.TargetingSystem.TargetableFactions)}], " +
                "AI states [" + (ai?.AiStates == null ? "none" : string.Join(", ", ai.AiStates.Select(s => s.GetType().Name + ":" + s.name))) + "], " +
                $"health {stats?.CurrentHealth:0}/{stats?.ActiveMaxHealth:0}");
        }

        private void WhileStanding(Character owner)
        {
            // Standing clears the down bookkeeping, so the next downing is announced and timed
            // afresh.
            rescueProgress = 0f;
            announcedDown = false;
            State.Downed = false;
            if (Time.time >= nextFactions)
            {
                nextFactions = Time.time + 5f;
                RefreshFactions(owner);
            }
            ApplyFollow(owner);
            if (FollowOverride != null) return;
            Assist(owner);
            var gap = Vector3.Distance(Npc.transform.position, owner.transform.position);
            // Past 20 m he drops his fight; the teleport below needs 35 m and no fight.
            if (gap > LeashRange) BreakOff();
            if (gap > CatchUpRange && !Fighting)
            {
                // Left far behind without a fight: set him back on his feet at the player's side.
                var spot = FiCompanion.FootLevel(Npc, owner.transform.position - owner.transform.forward * 2f);
                Npc.Teleport(spot, owner.transform.rotation);
            }
            // Regen: only out of combat, and only after a true lull. Damage he takes resets
            // a short clock.
            var stats = Npc.Stats;
            if (stats != null)
            {
                // A drop larger than one regen step since the last tick counts as a hit: with 200
                // max health, losing more than 2 HP restarts the calm clock.
                if (lastHealth >= 0 && stats.CurrentHealth < lastHealth - stats.ActiveMaxHealth * RegenPerTick) lastFight = Time.time;
                lastHealth = stats.CurrentHealth;
            }
            if (Fighting || owner.InCombat) lastFight = Time.time;
            if (stats != null && Time.time - lastFight >= CalmBeforeRegen &&
                stats.CurrentHealth < stats.ActiveMaxHealth)
                stats.AffectHealth(stats.ActiveMaxHealth * RegenPerTick);
            // Kept in State so the next Configure can restore it.
            if (stats != null && stats.ActiveMaxHealth > 0)
                State.HealthRatio = Mathf.Clamp01(stats.CurrentHealth / stats.ActiveMaxHealth);
        }

        // The player's foes, whatever their factions.
        private void RefreshFactions(Character owner)
        {
            var live = new HashSet<Character.Factions>(Aggressive);
            // Adds the factions of anyone engaged with the player or with him, skipping inactive
            // objects, the Player faction and NONE.
            foreach (var source in owner.EngagedCharacters.Concat(Npc.EngagedCharacters))
                if (source != null && source.gameObject.activeInHierarchy &&
                    source.Faction != Character.Factions.Player && source.Faction != Character.Factions.NONE)
                    live.Add(source.Faction);
            var ts = Npc.TargetingSystem;
            // Sorted so the comparison does not depend on order; the targeting array is only
            // replaced when the set really changed.
            var set = live.OrderBy(f => f).ToArray();
            if (ts.TargetableFactions == null || !ts.TargetableFactions.SequenceEqual(set)) ts.TargetableFactions = set;
        }

        // The anchor is the point the wander AI follows: the ideal spot beside the player,
        // reset only once he has drifted beyond the hold distance, or pushed aside when the
        // player walks into him.
        private void UpdateAnchor()
        {
            var owner = Owner;
            // Nothing is moved while he is down.
            if (owner == null || Down) return;
            if (anchor == null) anchor = new GameObject("ImmCov_FollowAnchor").transform;
            var ownerPosition = owner.transform.position;
            var ownerVelocity = Time.deltaTime > 0f ? (ownerPosition - lastOwnerPosition) / Time.deltaTime : Vector3.zero;
            lastOwnerPosition = ownerPosition;
            ownerVelocity.y = 0f;

            var npcPosition = Npc.transform.position;
            var fromOwner = npcPosition - ownerPosition;
            fromOwner.y = 0f;

            var idealPoint = ownerPosition + owner.transform.TransformVector(FollowOffset);
            var hold = HoldDistance != null ? Mathf.Max(0.5f, HoldDistance.Value) : 3f;
            var ownerRadius = owner.CharacterController != null ? owner.CharacterController.radius : 0.4f;
            var npcRadius = Npc.CharacterController != null ? Npc.CharacterController.radius : 0.7f;
            // Gap between the two capsules' edges: 1.2 m apart with radii 0.4 and 0.7 leaves 0.1.
            var gap = fromOwner.magnitude - ownerRadius - npcRadius;
            var push = PushGap != null ? PushGap.Value : 0.1f;
            // The player counts as approaching when moving faster than 0.5 m/s and within 60° of
            // the line toward him (dot above 0.5).
            if (ownerVelocity.magnitude > 0.5f && Vector3.Dot(ownerVelocity.normalized, fromOwner.normalized) > 0.5f)
            {
                lastApproach = Time.time;
                approachDirection = ownerVelocity.normalized;
            }
            // He only steps aside when touching within the push gap and the approach was seen in
            // the last 0.5 s.
            if (gap < push && Time.time - lastApproach < 0.5f)
            {
                // The player is walking into him: he steps aside.
                lastApproach = -1f;
                // Moves the anchor 2 m from him, along the blend of "away from the player" and the
                // player's walking direction.
                anchor.position = Npc.transform.position + (fromOwner.normalized + approachDirection).normalized * 2f;
                anchored = true;
                return;
            }
            // The anchor only moves once he is farther than the hold distance, so he doesn't
            // shuffle at every small step of the player.
            if (!anchored || fromOwner.magnitude > hold)
            {
                anchor.position = idealPoint;
                anchored = true;
            }
        }

        private void OnDestroy()
        {
            // The anchor is its own GameObject, so it has to be destroyed along with him.
            if (anchor != null) Destroy(anchor.gameObject);
        }

        private void ApplyFollow(Character owner)
        {
            // Re-acquired every tick on purpose.
            foreach (var w in Npc.GetComponentsInChildren<AISWander>(true))
            {
                if (!w.enabled) w.enabled = true;
                w.m_wanderType = AISWander.WanderType.Follow;
                // Order of choice: FollowOverride, then the anchor, then the player himself.
                w.FollowTransform = FollowOverride != null ? FollowOverride
                    : anchor != null ? anchor : owner.transform;
                w.FollowMaxRange = -1f;
                // The anchor already includes the offset, so he follows it with none.
                w.FollowOffset = anchor != null || FollowOverride != null ? Vector3.zero : FollowOffset;
                w.RefreshTime = 0.25f;
                w.SpeedAtRanges = SpeedAtRanges;
                w.AutoFollowPlayer = false;
            }
        }

        private void Assist(Character owner)
        {
            var ai = Ai;
            var ts = ai?.TargetingSystem;
            // Does not take over an ongoing fight or a lock on a living target.
            if (ts == null || ai.IsFighting || (ts.LockedCharacter != null && ts.LockedCharacter.Alive)) return;
            var engaged = owner.TargetingSystem?.LockedCharacter;
            // Prefers the player's locked target; otherwise the engaged foe nearest the player.
            if (!IsFoe(engaged, owner))
                engaged = owner.EngagedCharacters.Where(c => IsFoe(c, owner))
                    .OrderBy(c => Vector3.Distance(c.transform.position, owner.transform.position)).FirstOrDefault();
            if (engaged == null) return;
            // Locks first, then switches to the first combat state found.
            ts.SetLockingPoint(engaged.LockingPoint);
            var states = ai.AiStates;
            for (int i = 0; states != null && i < states.Length; i++)
                if (states[i] is AISCombat)
                {
                    ai.SwitchAiState(i);
                    Log($"assists the player against '{engaged.Name}' ({engaged.name}, faction {engaged.Faction}, at {engaged.transform.position}, " +
                        $"player's target: {owner.TargetingSystem?.LockedCharacter == engaged})");
                    return;
                }
        }

        /// <summary>
        /// A foe is alive, not him, lockable, active, of a targetable faction, and within leash
        /// range of the player.
        /// </summary>
        private bool IsFoe(Character c, Character owner) =>
            c != null && c.Alive && c != Npc && c.LockingPoint != null && c.gameObject.activeInHierarchy &&
            Npc.TargetingSystem.IsTargetable(c) && Vector3.Distance(c.transform.position, owner.transform.position) <= LeashRange;

        private void BreakOff()
        {
            var ai = Ai;
            if (ai == null) return;
            var ts = ai.TargetingSystem;
            // Nothing to undo when he is neither fighting nor locked.
            if (!ai.IsFighting && (ts == null || ts.LockedCharacter == null)) return;
            ts?.ReleaseTarget();
            var states = ai.AiStates;
            // Returns to the first wander state found.
            for (int i = 0; states != null && i < states.Length; i++)
                if (states[i] is AISWander) { ai.SwitchAiState(i); return; }
        }

        // --- Downed: recoverable until the owner tends to him. ---

        private void WhileDown(Character owner)
        {
            State.Downed = true;
            // Matches ReviveHealth, so a Configure after revival restores half health.
            State.HealthRatio = 0.5f;
            // The notice is shown once per downing, and the rescue window starts then.
            if (!announcedDown)
            {
                announcedDown = true;
                downSince = Time.time;
                owner.CharacterUI?.ShowInfoNotification("The Immaculate is down. Dress his wounds before it is too late.");
                Log("down");
            }
            // Kneeling is forced again on each tick.
            if (fallen) KeepKneeling();
            // After the window the companion is lost, and no tending is checked.
            if (Time.time - downSince > RescueWindow)
            {
                Log($"not tended within {RescueWindow:0} s");
                State.Lose("left without care");
                return;
            }
            // First item the player holds, in list order; 0 if none.
            var item = RescueItems.FirstOrDefault(id => owner.Inventory.ItemCount(id) > 0);
            var near = owner.Alive && Vector3.Distance(owner.transform.position, Npc.transform.position) <= RescueRange;
            // In range without an item he is warned once, and no progress is counted.
            if (near && item == 0)
            {
                if (!warnedNoItem) { warnedNoItem = true; owner.CharacterUI?.ShowInfoNotification("You need Bandages or a Life Potion to tend to him."); }
                near = false;
            }
            // Stepping away resets progress; in combat it takes twice as long, 12 ticks instead of
            // 6.
            rescueProgress = near ? rescueProgress + Tick : 0f;
            if (rescueProgress >= (owner.InCombat ? RescueSeconds * 2 : RescueSeconds))
            {
                // Uses up one of the item found above.
                owner.Inventory.RemoveItem(item, 1);
                Log($"tended with item {item}");
                Revive();
            }
        }

        // --- Fall / rise: he kneels until the player helps him up. ---

        internal void Fall()
        {
            // Calling again while kneeling does nothing.
            if (fallen) return;
            fallen = true;
            // Invincible at 1 HP, with targets cleared and AI switched off, so nothing further can
            // kill him and he does not fight on.
            Npc.Invincible = true;
            Npc.Stats?.SetHealth(1f);
            Npc.TargetingSystem?.ReleaseTarget();
            Npc.TargetingSystem.TargetableFactions = new Character.Factions[0];
            Npc.ForceCancel(true, true);
            var ai = Npc.CharacterControl as CharacterAI;
            if (ai != null) { ai.SetNPCActive(false); ai.StopMovement(); ai.enabled = false; }
            KeepKneeling();
            Log("falls to his knees");
        }

        /// <summary>
        /// Stops the nav agent and movement animation, then starts the Help cast again if it is not
        /// running.
        /// </summary>
        private void KeepKneeling()
        {
            var agent = Npc.GetComponent<NavMeshAgent>();
            if (agent != null && agent.enabled && agent.isOnNavMesh)
            {
                agent.isStopped = true;
                agent.velocity = Vector3.zero;
            }
            var animator = Npc.Animator;
            if (animator != null)
            {
                animator.SetFloat("moveForward", 0f);
                animator.SetFloat("moveSide", 0f);
            }
            if (!Npc.IsCasting)
                Npc.CastSpell(Character.SpellCastType.Help, Npc.gameObject, Character.SpellCastModifier.Immobilized, 1, -1f);
        }

        /// <summary>
        /// Undoes Fall, except for the target set, which the Configure after Revive rebuilds.
        /// </summary>
        private void Rise()
        {
            fallen = false;
            Npc.Invincible = false;
            Npc.ForceCancel(true, true);
            var ai = Npc.CharacterControl as CharacterAI;
            if (ai != null) { ai.enabled = true; ai.SetNPCActive(true); }
            var agent = Npc.GetComponent<NavMeshAgent>();
            if (agent != null && agent.enabled && agent.isOnNavMesh)
                agent.isStopped = false;
        }

        /// <summary>
        /// True when the keeper took the fall by kneeling instead.
        /// </summary>
        internal static bool KneelsInstead(Character c)
        {
            var keeper = Of(c);
            if (keeper == null || !keeper.Kneels) return false;
            keeper.Fall();
            return true;
        }

        private void Revive()
        {
            rescueProgress = 0f;
            // A kneeling companion only needs to rise; a dead one is resurrected over the network,
            // or locally if the RPC throws.
            if (fallen) Rise();
            else
            {
                try
                {
                    Npc.photonView.RPC("SendResurrect", PhotonTargets.All, new object[] { true, "", true });
                }
                catch (Exception ex)
                {
                    Log("SendResurrect failed (" + ex.Message + "), Resurrect instead");
                    Npc.Resurrect(null, true);
                }
            }
            var stats = Npc.Stats;
            if (stats != null && stats.ActiveMaxHealth > 0)
                stats.SetHealth(stats.ActiveMaxHealth * ReviveHealth);
            State.Downed = false;
            announcedDown = false;
            warnedNoItem = false;
            // The next tick reruns Configure, which restores the faction and target set cleared
            // while down.
            configured = false;
            Log("revived by the player");
        }

        // A character without Visuals has no cloth to cancel.
        [HarmonyPatch(typeof(Character), "CancelClothMotion")]
        private static class NoVisualsNoCloth
        {
            /// <summary>
            /// Returning false skips the original method when the character has no Visuals.
            /// </summary>
            private static bool Prefix(Character __instance) => __instance.Visuals != null;
        }
    }
}
