// Stand-in for the game: a character (player or NPC) and its state; not the real library.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : Photon.MonoBehaviour
{
    public enum Factions { NONE, Player, Bandits, Monsters, Animals, Hyenas, Necromancer, WaterPirates }
    public enum Gender { Male, Female }
    public enum SpellCastType { Help }
    public enum SpellCastModifier { Immobilized }

    public string m_uid;
    public new string m_name;
    public string m_nameLocKey;
    public Factions m_faction;
    public bool m_isDead, m_isCasting, m_sheathed = true;
    public bool m_isLocalPlayer;
    public Component m_dialogueInteraction;
    InteractionTriggerBase m_pressedInteraction;

    public UID UID => new UID(m_uid);
    public string Name => string.IsNullOrEmpty(m_name) ? LocalizationManager.Instance.GetLoc(m_nameLocKey) : m_name;
    public Factions Faction => m_faction;
    public bool IsDead => m_isDead;
    public bool Alive => !m_isDead;
    public bool IsCasting => m_isCasting;
    public bool Sheathed => m_sheathed;
    public bool Invincible { get; set; }
    public bool NoFall { get; set; }
    public bool QuestStatusImmunity { get; set; }
    public bool IsLocalPlayer => m_isLocalPlayer;
    public bool IsAI => CharacterControl is CharacterAI;
    public PlayerSystem OwnerPlayerSys => GetComponent<PlayerSystem>();
    public CharAIDisable CharAIDisable { get; set; }
    public CharacterUI CharacterUI { get; set; }
    public CharacterStats Stats => GetComponent<CharacterStats>();
    public PlayerCharacterStats PlayerStats => Stats as PlayerCharacterStats;
    public CharacterInventory Inventory => GetComponent<CharacterInventory>();
    public StatusEffectManager StatusEffectMngr => GetComponent<StatusEffectManager>();
    public TargetingSystem TargetingSystem => GetComponent<TargetingSystem>();
    public CharacterControl CharacterControl => GetComponent<CharacterControl>();
    public CharacterController CharacterController => GetComponent<CharacterController>();
    public Animator Animator => GetComponentInChildren<Animator>(true);
    public CharacterVisuals Visuals => GetComponentInChildren<CharacterVisuals>(true);
    public LockingPoint LockingPoint => GetComponentInChildren<LockingPoint>(true);
    public Weapon CurrentWeapon => Inventory?.Equipment?.GetEquippedItem(EquipmentSlot.EquipmentSlotIDs.RightHand) as Weapon;
    public bool Falling => !NoFall && CharacterController != null && !CharacterController.isGrounded;
    public float ItemDetectionSphereRadius = 2f;
    public Vector3 ItemDetectionSphereOffset = new Vector3(0f, 1f, 0.5f);

    /// <summary>Living characters locked on this one.</summary>
    public List<Character> EngagedCharacters => CharacterManager.Instance.Characters.Values
        .Where(c => c && c != this && c.Alive && c.gameObject.activeInHierarchy && c.TargetingSystem && c.TargetingSystem.LockedCharacter == this).ToList();
    public bool InCombat => Alive && EngagedCharacters.Count > 0;

    /// <summary>The nearest interaction in reach of the detection sphere, not one of this character's own.</summary>
    public InteractionTriggerBase Interactable
    {
        get
        {
            var at = transform.TransformPoint(ItemDetectionSphereOffset);
            return FindObjectsOfType<InteractionTriggerBase>()
                .Where(t => t.CanBeTriggered && !t.transform.IsChildOf(transform)
                    && Vector3.Distance(t.transform.position, at) <= (t.OverrideRange > 0f ? t.OverrideRange : ItemDetectionSphereRadius))
                .OrderBy(t => Vector3.Distance(t.transform.position, at)).FirstOrDefault();
        }
    }

    void Awake()
    {
        var manager = CharacterManager.Instance;
        if (string.IsNullOrEmpty(m_uid) || manager.GetCharacter(m_uid) is { } other && other != this) m_uid = UID.Generate().ToString();
        manager.Characters[m_uid] = this;
    }

    void OnDestroy()
    {
        var manager = CharacterManager.s_instance;
        if (!manager) return;
        if (m_uid != null && manager.Characters.TryGetValue(m_uid, out var c) && ReferenceEquals(c, this)) manager.Characters.Remove(m_uid);
        manager.PlayerCharacters.Remove(m_uid);
    }

    public void SetUID(UID _uid)
    {
        var manager = CharacterManager.Instance;
        bool registered = m_uid != null && manager.Characters.TryGetValue(m_uid, out var c) && ReferenceEquals(c, this);
        if (registered) manager.Characters.Remove(m_uid);
        int player = manager.PlayerCharacters.IndexOf(m_uid);
        m_uid = _uid.ToString();
        if (registered) manager.Characters[m_uid] = this;
        if (player >= 0) manager.PlayerCharacters[player] = m_uid;
    }

    public void ChangeFaction(Factions _newFaction, bool _checkAllies = true) => m_faction = _newFaction;

    public void Teleport(Vector3 _pos, Quaternion _rot)
    {
        var agent = GetComponent<UnityEngine.AI.NavMeshAgent>();
        if (agent && agent.enabled) agent.Warp(_pos); else transform.position = _pos;
        transform.rotation = _rot;
        CancelClothMotion();
    }

    /// <summary>Settles the cloth of the visuals after a jump in place; reaches the visuals unchecked.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CancelClothMotion() => Visuals.m_clothSettledAt = transform.position;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Die(Vector3 _hitVec, bool _loadedDead = false)
    {
        if (m_isDead) return;
        m_isDead = true;
        m_isCasting = false;
        if (Stats) Stats.SetHealth(0f);
        if (TargetingSystem) TargetingSystem.ReleaseTarget();
    }

    public void Resurrect(string _saveData, bool _resetHealth)
    {
        m_isDead = false;
        if (Stats) Stats.SetHealth(_resetHealth ? Stats.ActiveMaxHealth : Mathf.Max(1f, Stats.CurrentHealth));
    }

    /// <summary>Reached by RPC name.</summary>
    public void SendResurrect(bool _resetHealth, string _saveData, bool _sendToAll) => Resurrect(_saveData, _resetHealth);

    public void ReceiveHit(Object _damageSource, float _impact, Vector3 _hitDir, Vector3 _hitPoint, float _angle, float _angleDir, Character _dealerChar, float _knockBack)
    {
        if (!m_isDead) OnReceiveHit(_damageSource, _impact, _hitDir, _hitPoint, _angle, _angleDir, _dealerChar, _knockBack);
    }

    /// <summary>A struck AI locks on a targetable striker when it has no target.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnReceiveHit(Object _damageSource, float _impact, Vector3 _hitDir, Vector3 _hitPoint, float _angle, float _angleDir, Character _dealerChar, float _knockBack)
    {
        var ts = TargetingSystem;
        if (Invincible || !_dealerChar || !IsAI || !ts || ts.LockedCharacter) return;
        if (ts.IsTargetable(_dealerChar)) ts.SetLockingPoint(_dealerChar.LockingPoint);
    }

    public bool CastSpell(SpellCastType _type, GameObject _castObject, SpellCastModifier _modifier, int _sheatheRequired, float _mobileCastMoveMult)
    {
        if (m_isDead || m_isCasting) return false;
        m_isCasting = true;
        return true;
    }

    public void ForceCancel(bool _cancelSpell, bool _cancelAnim) => m_isCasting = false;

    public void SheatheInput() => m_sheathed = !m_sheathed;

    public void SetRagdollActive(bool _active)
    {
        foreach (var rb in GetComponentsInChildren<Rigidbody>(true)) rb.isKinematic = !_active;
    }

    public void SetCharacterActive(bool _active)
    {
        if (Animator) Animator.enabled = _active;
        if (CharacterController) CharacterController.enabled = _active;
        if (CharacterControl) CharacterControl.enabled = _active;
    }

    public void EquipmentInitDone() { }

    public void OnInteractButtonDown() => m_pressedInteraction = Interactable;

    public void OnInteractButtonUp()
    {
        var pressed = m_pressedInteraction;
        m_pressedInteraction = null;
        if (pressed && pressed == Interactable) pressed.TryActivateBasicAction(this);
    }
}

/// <summary>The player's controller: present on player characters only.</summary>
public class PlayerSystem : MonoBehaviour { }
