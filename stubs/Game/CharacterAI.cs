// Stand-in for the game: character control and the NPC AI (states, squads); the current state acts: a follower heads for what it follows, a fighter walks up to its target and swings; not the real library.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

/// <summary>What drives a character: the player's input or an AI.</summary>
public class CharacterControl : MonoBehaviour { }

public class CharacterAI : CharacterControl
{
    public AIRoot AIStatesPrefab;
    public int m_currentStateIndex;
    public bool m_npcActive = true;

    public AIState[] AiStates => AIStatesPrefab ? AIStatesPrefab.GetComponentsInChildren<AIState>(true) : new AIState[0];
    public AIState CurrentAiState { get { var s = AiStates; return m_currentStateIndex >= 0 && m_currentStateIndex < s.Length ? s[m_currentStateIndex] : null; } }
    public TargetingSystem TargetingSystem => GetComponent<TargetingSystem>();
    public bool IsFighting => CurrentAiState is AISCombat;

    public void SwitchAiState(int _index) => m_currentStateIndex = _index;
    public void SetNPCActive(bool _active) => m_npcActive = _active;

    /// <summary>Each frame the current state acts, while the NPC is active and alive.</summary>
    void Update()
    {
        var c = GetComponent<Character>();
        if (m_npcActive && c && c.Alive && CurrentAiState is { } state) state.UpdateState(this, c);
    }

    public void StopMovement()
    {
        var agent = GetComponent<NavMeshAgent>();
        if (agent && agent.enabled && agent.isOnNavMesh) agent.ResetPath();
    }
}

/// <summary>Holds an AI's states.</summary>
public class AIRoot : MonoBehaviour { }
public class AIState : MonoBehaviour
{
    internal virtual void UpdateState(CharacterAI _ai, Character _character) { }
}
public class AICondition : MonoBehaviour { }

/// <summary>Fighting: walks up to the locked target and swings its weapon at it whenever the last swing is over; with no
/// living target it goes back to wandering.</summary>
public class AISCombat : AIState
{
    public float AttackInterval = 1.5f;
    float m_nextSwing;
    int m_swings;

    internal override void UpdateState(CharacterAI _ai, Character _character)
    {
        var target = _ai.TargetingSystem ? _ai.TargetingSystem.LockedCharacter : null;
        if (!target || target.IsDead)
        {
            if (_ai.TargetingSystem) _ai.TargetingSystem.ReleaseTarget();
            int wander = System.Array.FindIndex(_ai.AiStates, s => s is AISWander);
            if (wander >= 0) _ai.SwitchAiState(wander);
            return;
        }
        var weapon = _character.CurrentWeapon;
        float reach = weapon ? weapon.Reach : 1f;
        var to = target.transform.position - _ai.transform.position;
        to.y = 0f;
        var agent = _ai.GetComponent<NavMeshAgent>();
        if (to.magnitude > reach)
        {
            if (agent && agent.isOnNavMesh) agent.SetDestination(target.transform.position - to.normalized * (reach * 0.8f));
            return;
        }
        if (to.magnitude > 0f) _ai.transform.rotation = Quaternion.LookRotation(to);
        if (!weapon || Time.time < m_nextSwing) return;
        m_nextSwing = Time.time + AttackInterval;
        weapon.HitStarted(++m_swings);
    }
}

public class AISWander : AIState
{
    public enum WanderType { Wander, Follow }
    public WanderType m_wanderType;
    public Transform FollowTransform;
    public float FollowMaxRange = -1f;
    public Vector3 FollowOffset;
    public float RefreshTime = 1f;
    public Vector2[] SpeedAtRanges = new Vector2[0];
    public bool AutoFollowPlayer;
    float m_nextRefresh;

    /// <summary>Following: every RefreshTime seconds, heads for the followed transform (FollowOffset in its frame).</summary>
    internal override void UpdateState(CharacterAI _ai, Character _character)
    {
        if (m_wanderType != WanderType.Follow || !FollowTransform || Time.time < m_nextRefresh) return;
        m_nextRefresh = Time.time + RefreshTime;
        var agent = _ai.GetComponent<NavMeshAgent>();
        if (agent && agent.isOnNavMesh) agent.SetDestination(FollowTransform.position + FollowTransform.rotation * FollowOffset);
    }
}

/// <summary>Switches an NPC's AI off at a distance from the players.</summary>
public class CharAIDisable : MonoBehaviour { }

/// <summary>A group of characters (its children) that the squad manager brings into play.</summary>
public class AISquad : MonoBehaviour
{
    /// <summary>Switches the squad on or off; switched on with a reset, its members stand again at full health.</summary>
    public void SetSquadActive(bool _active, bool _reset)
    {
        gameObject.SetActive(_active);
        if (!_active || !_reset) return;
        foreach (var c in GetComponentsInChildren<Character>(true))
            c.Resurrect(null, true);
    }
}

public class AISquadMember : MonoBehaviour
{
    public AISquad AISquad
    {
        get
        {
            for (var t = transform; t; t = t.parent) if (t.GetComponent<AISquad>() is { } s) return s;
            return null;
        }
    }
}

public class AISquadManager : MonoBehaviour
{
    static AISquadManager s_instance;
    public static AISquadManager Instance
    {
        get
        {
            if (!s_instance) { var go = new GameObject("AISquadManager"); DontDestroyOnLoad(go); s_instance = go.AddComponent<AISquadManager>(); }
            return s_instance;
        }
    }

    public List<AISquad> m_specialSquadInPlay = new List<AISquad>();

    /// <summary>Brings the squad into play 15 m ahead of the character.</summary>
    public void TryActivateCampingSquad(AISquad _squad, Character _character)
    {
        if (!_squad || !_character || m_specialSquadInPlay.Contains(_squad)) return;
        _squad.transform.position = _character.transform.position + _character.transform.forward * 15f;
        _squad.SetSquadActive(true, true);
        m_specialSquadInPlay.Add(_squad);
    }

    /// <summary>Sends the squad's state to the other players: offline there is nobody to send it to.</summary>
    public void SyncSquadInfo(AISquad _squad) { }
}
