// Stand-in for the game: a character's vitals and stats; not the real library.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>A value with stacks by source: (base + raw stacks) * (1 + modifier stacks), refreshed by Update.</summary>
[Serializable]
public class Stat
{
    float m_baseValue, m_currentValue;
    Dictionary<string, float> m_rawStacks = new Dictionary<string, float>(), m_modifierStacks = new Dictionary<string, float>();
    public Stat(float _baseValue) { m_baseValue = _baseValue; Update(); }
    public float BaseValue { get => m_baseValue; set { m_baseValue = value; Update(); } }
    public float CurrentValue => m_currentValue;
    public void AddStack(StatStack _stack, bool _modifier) => (_modifier ? m_modifierStacks : m_rawStacks)[_stack.SourceID] = _stack.Value;
    public void Update() => m_currentValue = (m_baseValue + m_rawStacks.Values.Sum()) * (1f + m_modifierStacks.Values.Sum());
}

[Serializable]
public class StatStack
{
    public string SourceID;
    public float Value;
    public StatStack(string _sourceID, float _value) { SourceID = _sourceID; Value = _value; }
}

public class CharacterStats : MonoBehaviour
{
    public Stat m_maxHealthStat = new Stat(100f), m_maxStamina = new Stat(100f), m_maxManaStat = new Stat(0f), m_impactResistance = new Stat(0f);
    /// <summary>Damage multiplier per damage type, in DamageType.Types order (0 is physical); 1 is no bonus, bonuses stack onto it.</summary>
    public Stat[] m_damageTypesModifier = Enumerable.Range(0, 6).Select(_ => new Stat(1f)).ToArray();
    public float m_health = 100f, m_stamina = 100f, m_mana;
    public float m_burntHealth, m_burntStamina, m_burntMana;
    public float HealthRegen;
    public int ManaPoint;
    public List<Tag> m_statusImmunities = new List<Tag>();
    public Dictionary<string, float> m_statusBuildUpModifiers = new Dictionary<string, float>();

    Character Owner => GetComponent<Character>();
    public float MaxHealth => m_maxHealthStat.CurrentValue;
    public float ActiveMaxHealth => Mathf.Max(0f, MaxHealth - m_burntHealth);
    public float CurrentHealth => Mathf.Min(m_health, ActiveMaxHealth);
    public float BurntHealth => m_burntHealth;
    public float CurrentStamina => Mathf.Min(m_stamina, m_maxStamina.CurrentValue - m_burntStamina);
    public float CurrentMana => Mathf.Min(m_mana, m_maxManaStat.CurrentValue - m_burntMana);

    public void SetHealth(float _health) => m_health = Mathf.Clamp(_health, 0f, ActiveMaxHealth);
    public void SetMana(float _mana) => m_mana = Mathf.Clamp(_mana, 0f, m_maxManaStat.CurrentValue - m_burntMana);

    /// <summary>Heals, or hurts through ReceiveDamage when negative.</summary>
    public void AffectHealth(float _quantity)
    {
        if (_quantity < 0f) ReceiveDamage(-_quantity);
        else SetHealth(CurrentHealth + _quantity);
    }

    /// <summary>Loses health unless invincible or dead; at 0 the character dies.</summary>
    public void ReceiveDamage(float _damage)
    {
        var c = Owner;
        if (c && (c.Invincible || c.IsDead)) return;
        m_health = Mathf.Max(0f, CurrentHealth - _damage);
        if (m_health <= 0f && c) c.Die(Vector3.zero);
    }

    public float GetImpactResistance() => m_impactResistance.CurrentValue;
    public bool HasStatusImmunity(IEnumerable<Tag> _tags) => _tags != null && _tags.Any(t => m_statusImmunities.Any(i => i.TagName == t.TagName));
    public float GetStatusBuildUpModifier(string _statusIdentifier) => m_statusBuildUpModifiers.TryGetValue(_statusIdentifier ?? "", out var v) ? v : 0f;
}

public class PlayerCharacterStats : CharacterStats
{
    /// <summary>0 to 1000.</summary>
    public float m_corruptionLevel;
    public float Corruption => m_corruptionLevel;
    public float CorruptionRatio => m_corruptionLevel / 1000f;
    public void AffectCorruptionLevel(float _value, bool _ratio) => m_corruptionLevel = Mathf.Clamp(m_corruptionLevel + (_ratio ? _value * 1000f : _value), 0f, 1000f);
}
