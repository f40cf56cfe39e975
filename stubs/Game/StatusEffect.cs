// Stand-in for the game: status effects and the manager of a character's statuses; not the real library.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A status; prefabs are copied onto the affected character.</summary>
public class StatusEffect : MonoBehaviour
{
    public string IdentifierName;
    public string StatusName;
    public Sprite StatusIcon;
    public List<Tag> InheritedTags = new List<Tag>();
}

public class StatusEffectManager : MonoBehaviour
{
    public Character m_character;
    public List<StatusEffect> m_statuses = new List<StatusEffect>();

    public IEnumerable<StatusEffect> Statuses => m_statuses.Where(s => s);

    void Awake() => m_character = GetComponent<Character>();

    public bool HasStatusEffect(string _identifier) => Statuses.Any(s => s.IdentifierName == _identifier);

    public StatusEffect AddStatusEffect(StatusEffect _statusEffect, Character _dealer) => AddStatusEffect(_statusEffect, _dealer, null);

    /// <summary>Refused (null) for the dead and the immune; a status already borne is returned as it is, otherwise a copy is put on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(StatusEffect _statusEffect, Character _dealer, string[] _loadData)
    {
        if (!_statusEffect || !m_character || m_character.IsDead || m_character.QuestStatusImmunity) return null;
        if (m_character.Stats && m_character.Stats.HasStatusImmunity(_statusEffect.InheritedTags)) return null;
        var status = Statuses.FirstOrDefault(s => s.IdentifierName == _statusEffect.IdentifierName);
        if (!status)
        {
            status = Instantiate(_statusEffect, transform);
            status.name = _statusEffect.name;
            status.gameObject.SetActive(true);
            m_statuses.Add(status);
        }
        return status;
    }

    public void RemoveStatusWithIdentifierName(string _identifierName)
    {
        foreach (var s in Statuses.Where(s => s.IdentifierName == _identifierName).ToList())
        {
            m_statuses.Remove(s);
            Destroy(s.gameObject);
        }
    }
}

public class DamageType
{
    public enum Types { Physical, Ethereal, Decay, Electric, Frost, Fire }
    public float Damage;
    public Types Type;
}
