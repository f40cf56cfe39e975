// Stand-in for the game: equipment, bags and weapons (swings, hits, imbues); not the real library.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Equipment : Item
{
    public EquipmentSlot.EquipmentSlotIDs EquipSlot { get; set; }
    public List<int> ActiveEnchantmentIDs { get; set; } = new List<int>();
    public EquipmentSlot m_parentSlot;
    public override bool IsEquipped => m_parentSlot && m_parentSlot.EquippedItem == this;
}

public class Bag : Equipment
{
    public ItemContainer Container => GetComponentInChildren<ItemContainer>(true);
}

/// <summary>An imbue on a weapon: the preset and the time it has left.</summary>
public class ImbueStack
{
    public ImbueEffectPreset ImbuedEffectPrefab;
    public float RemainingLifespan;
}

public class Weapon : Equipment
{
    public enum WeaponSlot { MainHand, OffHand }
    public float BaseDamage { get; set; } = 10f;
    public float Impact { get; set; } = 10f;
    public float Reach { get; set; } = 2f;
    public List<ImbueStack> m_imbueStack = new List<ImbueStack>();
    public float m_hitWindow;
    public readonly List<Character> m_alreadyHit = new List<Character>();

    public bool Imbued => m_imbueStack.Count > 0;
    public ImbueStack FirstImbue => m_imbueStack.FirstOrDefault();

    /// <summary>A new imbue replaces the weapon's current one.</summary>
    public void AddImbueEffect(ImbueEffectPreset _effect, float _duration)
    {
        if (!_effect) return;
        m_imbueStack.Clear();
        m_imbueStack.Add(new ImbueStack { ImbuedEffectPrefab = _effect, RemainingLifespan = _duration });
    }

    /// <summary>A swing starts: for the next half second, what it reaches is hit once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HitStarted(int _attackID)
    {
        m_hitWindow = 0.5f;
        m_alreadyHit.Clear();
    }

    /// <summary>A contact: a character's hitbox other than the owner's takes the damage and the hit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HasHit(RaycastHit _hit, Vector3 _dir)
    {
        var target = _hit.collider ? _hit.collider.GetComponent<Hitbox>()?.OwnerChar : null;
        if (!target || target == OwnerCharacter || target.IsDead || m_alreadyHit.Contains(target)) return;
        m_alreadyHit.Add(target);
        float mult = OwnerCharacter && OwnerCharacter.Stats ? OwnerCharacter.Stats.m_damageTypesModifier[0].CurrentValue : 0f;
        if (!target.Invincible && target.Stats) target.Stats.ReceiveDamage(BaseDamage * (mult > 0f ? mult : 1f));
        target.ReceiveHit(this, Impact, _dir, _hit.point, 0f, 0f, OwnerCharacter, 0f);
        if (Imbued && FirstImbue.ImbuedEffectPrefab)
            foreach (var effect in FirstImbue.ImbuedEffectPrefab.GetComponentsInChildren<Effect>(true)) effect.Activate(target, OwnerCharacter);
    }

    protected virtual void Update()
    {
        for (int i = m_imbueStack.Count - 1; i >= 0; i--)
            if ((m_imbueStack[i].RemainingLifespan -= Time.deltaTime) <= 0f) m_imbueStack.RemoveAt(i);
        if (m_hitWindow > 0f) { m_hitWindow -= Time.deltaTime; DetectHits(); }
    }

    protected virtual void DetectHits() { }
}

/// <summary>Hits what is in reach in front of the owner while a swing lasts.</summary>
public class MeleeWeapon : Weapon
{
    protected override void DetectHits()
    {
        var owner = OwnerCharacter;
        if (!owner) return;
        var from = owner.transform.position + Vector3.up;
        var centre = from + owner.transform.forward * (Reach * 0.5f);
        foreach (var col in Physics.OverlapSphere(centre, Reach * 0.5f))
        {
            var box = col.GetComponent<Hitbox>();
            if (!box || box.OwnerChar == owner) continue;
            var point = col.bounds.center;
            HasHit(new RaycastHit { collider = col, point = point, distance = Vector3.Distance(from, point) }, owner.transform.forward);
        }
    }
}
