// Stand-in for the game: makes items from their prefabs, finds them by UID, destroys them; keeps shared loot tables; not the real library.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ItemManager
{
    public static ItemManager Instance { get; } = new ItemManager();

    readonly Dictionary<Dropable, Dropable> m_sharedDropables = new Dictionary<Dropable, Dropable>();
    GameObject m_holder;

    /// <summary>A live copy of the item's prefab with a new UID; null for an unknown id.</summary>
    public Item GenerateItemNetwork(int _itemID)
    {
        var prefab = ResourcesPrefabManager.Instance.GetItemPrefab(_itemID);
        if (!prefab) return null;
        var item = Object.Instantiate(prefab);
        item.name = prefab.name;
        item.UID = UID.Generate().ToString();
        item.gameObject.SetActive(true);
        return item;
    }

    /// <summary>That quantity of the item: one stack when stackable, else one copy each.</summary>
    public List<Item> GenerateItems(int _itemID, int _quantity)
    {
        var items = new List<Item>();
        var prefab = ResourcesPrefabManager.Instance.GetItemPrefab(_itemID);
        for (int n = !prefab || _quantity <= 0 ? 0 : prefab.IsStackable ? 1 : _quantity; n > 0; n--)
        {
            var item = GenerateItemNetwork(_itemID);
            if (item.IsStackable) item.RemainingAmount = _quantity;
            items.Add(item);
        }
        return items;
    }

    public Item GetItem(string _itemUID) => string.IsNullOrEmpty(_itemUID) ? null : Resources.FindObjectsOfTypeAll<Item>().FirstOrDefault(i => i.UID == _itemUID);

    public void DestroyItem(string _itemUID) => DestroyItem(GetItem(_itemUID));

    /// <summary>Out of its container, slot or knowledge at once; the object goes at the end of the frame.</summary>
    public void DestroyItem(Item _item)
    {
        if (!_item) return;
        _item.ParentContainer?.RemoveItem(_item);
        if (_item is Equipment e) CharacterEquipment.Unequip(e);
        foreach (var k in Resources.FindObjectsOfTypeAll<CharacterKnowledge>()) k.RemoveItem(_item);
        _item.UID = null;
        Object.Destroy(_item.gameObject);
    }

    /// <summary>One inactive copy of a loot table per original, kept across scene loads.</summary>
    public Dropable GetSharedDropable(Dropable _dropable)
    {
        if (!_dropable) return null;
        if (m_sharedDropables.TryGetValue(_dropable, out var shared) && shared) return shared;
        if (!m_holder)
        {
            m_holder = new GameObject("SharedDropables");
            m_holder.SetActive(false);
            Object.DontDestroyOnLoad(m_holder);
        }
        shared = Object.Instantiate(_dropable, m_holder.transform);
        shared.name = _dropable.name;
        return m_sharedDropables[_dropable] = shared;
    }
}
