// Stand-in for the game: effects (what skills, imbues and items do to a character) and effect presets; not the real library.
using System.Linq;
using UnityEngine;

public abstract class Effect : MonoBehaviour
{
    public Character m_sourceCharacter;

    public void Activate(Character _affectedCharacter, Character _sourceCharacter)
    {
        m_sourceCharacter = _sourceCharacter;
        ActivateLocally(_affectedCharacter, null);
    }

    public abstract void ActivateLocally(Character _affectedCharacter, object[] _infos);
}

/// <summary>A stack on the stat named by its tag (MaxHealth, MaxStamina, MaxMana, ImpactResistance, or a damage type's
/// name for its damage modifier), taken off again when the effect goes.</summary>
public class AffectStat : Effect
{
    public Tag AffectedStat;
    public float Value;
    public bool IsModifier;
    public Stat m_affected;
    public string m_sourceID;

    public static Stat StatOf(CharacterStats _stats, string _tagName)
    {
        if (!_stats) return null;
        switch (_tagName)
        {
            case "MaxHealth": return _stats.m_maxHealthStat;
            case "MaxStamina": return _stats.m_maxStamina;
            case "MaxMana": return _stats.m_maxManaStat;
            case "ImpactResistance": return _stats.m_impactResistance;
        }
        int i = System.Array.IndexOf(System.Enum.GetNames(typeof(DamageType.Types)), (_tagName ?? "").Replace("DamageModifier", ""));
        return i >= 0 && i < _stats.m_damageTypesModifier.Length ? _stats.m_damageTypesModifier[i] : null;
    }

    public override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        var stat = StatOf(_affectedCharacter.Stats, AffectedStat.TagName);
        if (stat == null) return;
        m_sourceID ??= System.Guid.NewGuid().ToString();
        stat.AddStack(new StatStack(m_sourceID, Value), IsModifier);
        stat.Update();
        m_affected = stat;
    }

    void OnDestroy()
    {
        if (m_affected == null) return;
        m_affected.AddStack(new StatStack(m_sourceID, 0f), IsModifier);
        m_affected.Update();
    }
}

/// <summary>Raw quantities are on the 0-1000 scale, others in percent.</summary>
public class AffectCorruption : Effect
{
    public float AffectQuantity;
    public bool IsRaw;
    public override void ActivateLocally(Character _affectedCharacter, object[] _infos) =>
        _affectedCharacter.PlayerStats?.AffectCorruptionLevel(IsRaw ? AffectQuantity : AffectQuantity * 10f, false);
}

/// <summary>Burns health (positive) or restores burnt health (negative).</summary>
public class AffectBurntHealth : Effect
{
    public float AffectQuantity;
    public override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        var s = _affectedCharacter.Stats;
        if (!s) return;
        s.m_burntHealth = Mathf.Clamp(s.m_burntHealth + AffectQuantity, 0f, s.MaxHealth);
        s.SetHealth(s.m_health);
    }
}

public class AddStatusEffect : Effect
{
    public StatusEffect Status;
    public int BaseChancesToContract = 100;
    public override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        if (Status && _affectedCharacter.StatusEffectMngr && Random.Range(0, 100) < BaseChancesToContract)
            _affectedCharacter.StatusEffectMngr.AddStatusEffect(Status, m_sourceCharacter);
    }
}

public class ImbueWeapon : Effect
{
    public ImbueEffectPreset ImbuedEffect;
    public float Lifespan = 180f;
    public Weapon.WeaponSlot SlotToImbue;
    public override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        var slot = SlotToImbue == Weapon.WeaponSlot.MainHand ? EquipmentSlot.EquipmentSlotIDs.RightHand : EquipmentSlot.EquipmentSlotIDs.LeftHand;
        (_affectedCharacter.Inventory?.Equipment?.GetEquippedItem(slot) as Weapon)?.AddImbueEffect(ImbuedEffect, Lifespan);
    }
}

/// <summary>The extra damage of an imbue, dealt on each weapon hit.</summary>
public class WeaponDamage : Effect
{
    public DamageType.Types OverrideDType;
    public float WeaponDamageMult = 1f;
    public DamageType[] Damages = new DamageType[0];
    public override void ActivateLocally(Character _affectedCharacter, object[] _infos)
    {
        var weapon = m_sourceCharacter ? m_sourceCharacter.CurrentWeapon : null;
        float damage = Damages.Where(d => d != null).Sum(d => d.Damage) + (weapon ? weapon.BaseDamage * (WeaponDamageMult - 1f) : 0f);
        if (damage > 0f && _affectedCharacter.Stats && !_affectedCharacter.Invincible) _affectedCharacter.Stats.ReceiveDamage(damage);
    }
}

public class EffectPreset : MonoBehaviour
{
    public int PresetID { get; set; }
}

public class ImbueEffectPreset : EffectPreset
{
    public string Name { get; set; }
    public string Description { get; set; }
    public Sprite ImbueStatusIcon { get; set; }
    public Transform ImbueFX { get; set; }
}
