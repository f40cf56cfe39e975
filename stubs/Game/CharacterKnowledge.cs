// Stand-in for the game: a character's learned items (skills, quests); not the real library.
using System.Collections.Generic;
using UnityEngine;

public class CharacterKnowledge : MonoBehaviour
{
    public List<Item> m_learnedItems = new List<Item>();
    public bool IsItemLearned(int _itemID) => GetItemFromItemID(_itemID) != null;
    public Item GetItemFromItemID(int _itemID) => m_learnedItems.Find(i => i && i.ItemID == _itemID);
    public void AddItem(Item _item) { if (_item && !m_learnedItems.Contains(_item)) { m_learnedItems.Add(_item); _item.transform.SetParent(transform, false); } }
    public void RemoveItem(Item _item) => m_learnedItems.Remove(_item);
}

public class CharacterSkillKnowledge : CharacterKnowledge { }
