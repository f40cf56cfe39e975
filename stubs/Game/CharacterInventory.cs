// Stand-in for the game: a character's inventory (pouch, equipment, bag, skill and quest knowledge, rewards); not the real library.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class CharacterInventory : MonoBehaviour
{
    public Pouch m_inventoryPouch;
    public CharacterEquipment m_characterEquipment;

    public Character Character => GetComponent<Character>();

    public ItemContainer Pouch
    {
        get
        {
            if (!m_inventoryPouch)
            {
                var go = new GameObject("Pouch");
                go.transform.SetParent(transform, false);
                m_inventoryPouch = go.AddComponent<Pouch>();
                m_inventoryPouch.OwnerCharacter = Character;
            }
            return m_inventoryPouch;
        }
    }

    public CharacterEquipment Equipment => m_characterEquipment ? m_characterEquipment : m_characterEquipment = GetComponent<CharacterEquipment>() ?? gameObject.AddComponent<CharacterEquipment>();
    public CharacterSkillKnowledge SkillKnowledge => GetComponent<CharacterSkillKnowledge>() ?? gameObject.AddComponent<CharacterSkillKnowledge>();
    public CharacterQuestKnowledge QuestKnowledge => GetComponent<CharacterQuestKnowledge>() ?? gameObject.AddComponent<CharacterQuestKnowledge>();
    public Bag EquippedBag => Equipment.GetEquippedItem(EquipmentSlot.EquipmentSlotIDs.Back) as Bag;
    public bool HasABag => EquippedBag;

    IEnumerable<ItemContainer> Containers => HasABag && EquippedBag.Container ? new[] { Pouch, EquippedBag.Container } : new[] { Pouch };

    public int ContainedSilver => Containers.Sum(c => c.ContainedSilver);

    /// <summary>Counts what is carried: pouch, bag and equipped items.</summary>
    public int ItemCount(int _itemID) => Containers.Sum(c => c.ItemStackCount(_itemID)) + Equipment.EquipmentSlots.Count(s => s.EquippedItem && s.EquippedItem.ItemID == _itemID);

    /// <summary>Takes that quantity away: from the pouch, then the bag, then the equipped items.</summary>
    public void RemoveItem(int _itemID, int _quantity)
    {
        int left = _quantity;
        foreach (var c in Containers.ToList()) left -= c.RemoveItemQuantity(_itemID, left);
        foreach (var slot in Equipment.EquipmentSlots)
            if (left > 0 && slot.EquippedItem && slot.EquippedItem.ItemID == _itemID) { ItemManager.Instance.DestroyItem(slot.EquippedItem); left--; }
    }

    /// <summary>New items in the pouch (equipped instead when asked and the slot is free).</summary>
    public void ReceiveItemReward(int _itemID, int _quantity, bool _tryToEquip = false)
    {
        foreach (var item in ItemManager.Instance.GenerateItems(_itemID, _quantity))
            if (_tryToEquip && item is Equipment e && !Equipment.GetEquippedItem(e.EquipSlot)) Equipment.EquipItem(e);
            else Pouch.AddItem(item);
    }

    public void ReceiveMoneyReward(int _amount) => Pouch.AddSilver(_amount);

    /// <summary>Learns the skill, unless it is known already.</summary>
    public void ReceiveSkillReward(int _skillID)
    {
        var knowledge = SkillKnowledge;
        if (knowledge.IsItemLearned(_skillID) || !ResourcesPrefabManager.Instance.GetItemPrefab(_skillID)) return;
        var skill = ItemManager.Instance.GenerateItemNetwork(_skillID);
        skill.OwnerCharacter = Character;
        knowledge.AddItem(skill);
    }

    public void UnequipItem(Equipment _item, bool _playAnim)
    {
        if (_item && _item.IsEquipped) { CharacterEquipment.Unequip(_item); Pouch.AddItem(_item); }
    }
}

public class EquipmentSlot : MonoBehaviour
{
    public enum EquipmentSlotIDs { Helmet, Chest, Foot, RightHand, LeftHand, Back, Quiver }
    public EquipmentSlotIDs SlotType;
    public Equipment EquippedItem;
}

/// <summary>One slot per slot id, each on a child of the character.</summary>
public class CharacterEquipment : MonoBehaviour
{
    public EquipmentSlot[] m_equipmentSlots;

    public EquipmentSlot[] EquipmentSlots
    {
        get
        {
            if (m_equipmentSlots == null || m_equipmentSlots.Length == 0)
                m_equipmentSlots = ((EquipmentSlot.EquipmentSlotIDs[])System.Enum.GetValues(typeof(EquipmentSlot.EquipmentSlotIDs))).Select(id =>
                {
                    var go = new GameObject("EquipmentSlot_" + id);
                    go.transform.SetParent(transform, false);
                    var slot = go.AddComponent<EquipmentSlot>();
                    slot.SlotType = id;
                    return slot;
                }).ToArray();
            return m_equipmentSlots;
        }
    }

    public EquipmentSlot GetSlot(EquipmentSlot.EquipmentSlotIDs _slotID) => EquipmentSlots.First(s => s.SlotType == _slotID);
    public Equipment GetEquippedItem(EquipmentSlot.EquipmentSlotIDs _slotID) { var e = GetSlot(_slotID).EquippedItem; return e ? e : null; }

    /// <summary>Equips the item in its slot; what the slot held goes to the pouch.</summary>
    public void EquipItem(Equipment _item)
    {
        if (!_item) return;
        var slot = GetSlot(_item.EquipSlot);
        var inventory = GetComponent<CharacterInventory>();
        if (slot.EquippedItem && slot.EquippedItem != _item) { var old = slot.EquippedItem; Unequip(old); inventory?.Pouch.AddItem(old); }
        _item.ParentContainer?.RemoveItem(_item);
        slot.EquippedItem = _item;
        _item.m_parentSlot = slot;
        _item.OwnerCharacter = GetComponent<Character>();
        _item.transform.SetParent(slot.transform, false);
    }

    public static void Unequip(Equipment _item)
    {
        if (!_item || !_item.m_parentSlot) return;
        if (_item.m_parentSlot.EquippedItem == _item) _item.m_parentSlot.EquippedItem = null;
        _item.m_parentSlot = null;
    }
}

public class CharacterQuestKnowledge : CharacterKnowledge
{
    /// <summary>Receives the quest (a new copy of its prefab) unless it is known already.</summary>
    public Quest ReceiveQuest(int _questID)
    {
        if (GetItemFromItemID(_questID) is Quest known) return known;
        var quest = ItemManager.Instance.GenerateItemNetwork(_questID) as Quest;
        if (quest) { quest.OwnerCharacter = GetComponent<Character>(); AddItem(quest); }
        return quest;
    }
}
