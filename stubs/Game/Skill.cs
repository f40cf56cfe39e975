// Stand-in for the game: skills (activated, attack and passive) and how their effects fire; not the real library.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A learned skill; its effects sit on child transforms. Those under "HitEffects" reach the owner's locked target,
/// every other one the owner.</summary>
public class Skill : Item
{
    public float ManaCost { get; set; }
    public float Cooldown { get; set; }
    public float m_remainingCooldownTime;

    public bool InCooldown() => m_remainingCooldownTime > 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasAllRequirements(bool _tryingToActivate)
    {
        var owner = OwnerCharacter;
        if (!owner || owner.IsDead || InCooldown()) return false;
        var stats = owner.Stats;
        if (ManaCost > 0f && (!stats || stats.CurrentMana < ManaCost))
        {
            if (_tryingToActivate) owner.CharacterUI?.ShowInfoNotification("Not enough mana");
            return false;
        }
        return true;
    }

    /// <summary>Used from a quick slot: when its requirements hold, pays its costs, starts its cooldown and fires its effects.</summary>
    public bool TryQuickSlotUse()
    {
        if (!HasAllRequirements(true)) return false;
        var owner = OwnerCharacter;
        if (ManaCost > 0f) owner.Stats.SetMana(owner.Stats.CurrentMana - ManaCost);
        m_remainingCooldownTime = Cooldown;
        var target = owner.TargetingSystem ? owner.TargetingSystem.LockedCharacter : null;
        ActivateEffects(owner, target);
        return true;
    }

    public void ActivateEffects(Character _owner, Character _target)
    {
        foreach (var effect in GetComponentsInChildren<Effect>(true))
        {
            var to = effect.transform.name == "HitEffects" ? _target : _owner;
            if (to) effect.Activate(to, _owner);
        }
    }

    protected virtual void Update()
    {
        if (m_remainingCooldownTime > 0f) m_remainingCooldownTime -= Time.deltaTime;
    }
}

public class AttackSkill : Skill { }

/// <summary>Its effects take hold on its owner once it is learned; each lasting one ends with it.</summary>
public class PassiveSkill : Skill
{
    void Start()
    {
        var owner = OwnerCharacter ? OwnerCharacter : GetComponentInParent<Character>();
        if (owner) ActivateEffects(owner, null);
    }
}
