// Stand-in for the game: a character's targeting (which factions it fights, which character it is locked on); not the real library.
using System;
using UnityEngine;

public class TargetingSystem : MonoBehaviour
{
    public Character.Factions[] TargetableFactions = new Character.Factions[0];
    public LockingPoint m_lockingPoint;

    public Character LockedCharacter => m_lockingPoint ? m_lockingPoint.OwnerCharacter : null;
    public void SetLockingPoint(LockingPoint _point) => m_lockingPoint = _point;
    public void ReleaseTarget() => m_lockingPoint = null;
    public bool IsTargetable(Character.Factions _faction) => TargetableFactions != null && Array.IndexOf(TargetableFactions, _faction) >= 0;
    public bool IsTargetable(Character _char) => _char && IsTargetable(_char.Faction);
}

/// <summary>The point on a character that others lock on.</summary>
public class LockingPoint : MonoBehaviour
{
    public Character OwnerCharacter => OwnerOf(transform);

    internal static Character OwnerOf(Transform _t)
    {
        for (var t = _t; t; t = t.parent) if (t.GetComponent<Character>() is { } c) return c;
        return null;
    }
}

/// <summary>Marks a collider of a character's body that weapons hit.</summary>
public class Hitbox : MonoBehaviour
{
    public Character OwnerChar => LockingPoint.OwnerOf(transform);
}

/// <summary>The body's look; rendering does nothing here. Its cloth keeps where it was last settled.</summary>
public class CharacterVisuals : MonoBehaviour
{
    public Vector3? m_clothSettledAt;
}
