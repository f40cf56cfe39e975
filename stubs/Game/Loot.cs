// Stand-in for the game: loot tables (Dropable with guaranteed and random drops) and loot on death; not the real library.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

/// <summary>A loot table: every drop component on it or under it adds to the container.</summary>
public class Dropable : MonoBehaviour
{
    public void GenerateContents(ItemContainer _container)
    {
        foreach (var d in GetComponentsInChildren<ItemDropper>(true)) d.GenerateDrop(_container);
    }
}

public abstract class ItemDropper : MonoBehaviour
{
    public Vector2 m_silverDrop;

    public virtual void GenerateDrop(ItemContainer _container)
    {
        if (!_container) return;
        if (m_silverDrop.y > 0f) _container.AddSilver(Random.Range(Mathf.RoundToInt(m_silverDrop.x), Mathf.RoundToInt(m_silverDrop.y) + 1));
    }

    protected static void Drop(ItemContainer _container, BasicItemDrop _drop)
    {
        int count = Random.Range(_drop.MinDropCount, Math.Max(_drop.MinDropCount, _drop.MaxDropCount) + 1);
        var id = _drop.DroppedItem ? _drop.DroppedItem.ItemID : _drop.ItemID;
        foreach (var item in ItemManager.Instance.GenerateItems(id, count)) _container.AddItem(item);
    }
}

/// <summary>Each of its drops, between its min and max count.</summary>
public class GuaranteedDrop : ItemDropper
{
    public List<BasicItemDrop> m_itemDrops = new List<BasicItemDrop>();

    public override void GenerateDrop(ItemContainer _container)
    {
        base.GenerateDrop(_container);
        if (_container) foreach (var d in m_itemDrops.Where(d => d != null)) Drop(_container, d);
    }
}

/// <summary>Between MinNumberOfDrops and MaxNumberOfDrops draws, each weighted by DropChance against m_emptyDropChance.</summary>
public class DropTable : ItemDropper
{
    public int MinNumberOfDrops = 1, MaxNumberOfDrops = 1;
    public int m_emptyDropChance;
    public List<ItemDropChance> m_itemDrops = new List<ItemDropChance>();

    public override void GenerateDrop(ItemContainer _container)
    {
        base.GenerateDrop(_container);
        var drops = m_itemDrops.Where(d => d != null && d.DropChance > 0).ToList();
        int total = drops.Sum(d => d.DropChance) + Math.Max(0, m_emptyDropChance);
        for (int n = Random.Range(MinNumberOfDrops, Math.Max(MinNumberOfDrops, MaxNumberOfDrops) + 1); _container && total > 0 && n > 0; n--)
        {
            int roll = Random.Range(0, total);
            var pick = drops.FirstOrDefault(d => (roll -= d.DropChance) < 0);
            if (pick != null) Drop(_container, pick);
        }
    }
}

[Serializable]
public class BasicItemDrop
{
    public int ItemID;
    public Item ItemRef;
    public int MinDropCount = 1, MaxDropCount = 1;
    public Item DroppedItem => ItemRef ? ItemRef : ResourcesPrefabManager.Instance.GetItemPrefab(ItemID);
}

[Serializable]
public class ItemDropChance : BasicItemDrop
{
    public int DropChance = 1;
}

[Serializable]
public class DropInstance
{
    public Dropable Dropper;
    public bool Instantiated;
}

/// <summary>When its character dies, its loot tables fill the character's pouch, once.</summary>
public class LootableOnDeath : MonoBehaviour
{
    public DropInstance[] LootDrops = new DropInstance[0];
    public Dropable[] m_lootDroppers;
    public bool m_lootable = true;
    public bool m_lootGenerated;

    void Update()
    {
        var c = GetComponent<Character>();
        if (!m_lootGenerated && m_lootable && c && c.IsDead) OnDeath(c);
    }

    public void OnDeath(Character _character)
    {
        m_lootGenerated = true;
        var droppers = m_lootDroppers != null && m_lootDroppers.Any(d => d) ? m_lootDroppers
            : (LootDrops ?? new DropInstance[0]).Where(d => d != null && d.Dropper).Select(d => ItemManager.Instance.GetSharedDropable(d.Dropper)).ToArray();
        foreach (var d in droppers.Where(d => d)) d.GenerateContents(_character.Inventory.Pouch);
        foreach (var d in LootDrops ?? new DropInstance[0]) if (d != null) d.Instantiated = true;
    }
}
