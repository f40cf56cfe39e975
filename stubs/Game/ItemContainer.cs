// Stand-in for the game: items that hold items and silver (pouches, bags, a merchant's stock); not the real library.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ItemContainer : Item
{
    public List<Item> m_containedItems = new List<Item>();
    public int m_containedSilver;

    public int ContainedSilver => m_containedSilver;
    public List<Item> GetContainedItems() => m_containedItems.Where(i => i).ToList();
    public int ItemStackCount(int _itemID) => GetContainedItems().Where(i => i.ItemID == _itemID).Sum(i => i.QuantityInStack);

    /// <summary>Puts the item in; a stackable one joins a stack of the same id already here.</summary>
    public void AddItem(Item _item)
    {
        if (!_item || m_containedItems.Contains(_item)) return;
        _item.ParentContainer?.RemoveItem(_item);
        var stack = _item.IsStackable ? GetContainedItems().FirstOrDefault(i => i.ItemID == _item.ItemID && i.IsStackable) : null;
        if (stack)
        {
            stack.RemainingAmount += _item.RemainingAmount;
            _item.ParentContainer = null;
            DestroyImmediate(_item.gameObject);
            return;
        }
        m_containedItems.Add(_item);
        _item.ParentContainer = this;
        _item.OwnerCharacter = OwnerCharacter;
        _item.transform.SetParent(transform, false);
    }

    public void RemoveItem(Item _item)
    {
        if (!m_containedItems.Remove(_item) || !_item) return;
        _item.ParentContainer = null;
        _item.transform.SetParent(null, true);
    }

    /// <summary>Takes up to that quantity of the id out, splitting stacks; returns how many were taken.</summary>
    public int RemoveItemQuantity(int _itemID, int _quantity)
    {
        int taken = 0;
        foreach (var item in GetContainedItems().Where(i => i.ItemID == _itemID))
        {
            if (taken >= _quantity) break;
            int take = System.Math.Min(item.QuantityInStack, _quantity - taken);
            taken += take;
            if (item.IsStackable && item.RemainingAmount > take) item.RemainingAmount -= take;
            else ItemManager.Instance.DestroyItem(item);
        }
        return taken;
    }

    public void AddSilver(int _amount) => m_containedSilver = Mathf.Max(0, m_containedSilver + _amount);
    public void RemoveAllSilver() => m_containedSilver = 0;
}

public class Pouch : ItemContainer { }

/// <summary>A merchant's stock; m_nextRefreshTime is the game hour from which it may be filled anew (-1: at once).</summary>
public class MerchantPouch : Pouch
{
    public double m_nextRefreshTime = -1;
}
