// Stand-in for the game: a merchant with its stock pouch, refreshed from its loot table, and trading; not the real library.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using NodeCanvas.Tasks.Actions;
using UnityEngine;

public class Merchant : MonoBehaviour
{
    public Transform m_merchantInventoryTablePrefab;
    public float m_inventoryRefreshRate = 72f;
    public MerchantPouch m_merchantPouch;
    public UID m_holderUID;

    public bool NonSavableInventory { get; set; }
    public Character Buyer { get; private set; }
    public UID HolderUID => m_holderUID;
    public ItemContainer MerchantPouch => m_merchantPouch;

    public void SetHolderUID(UID _uid) => m_holderUID = _uid;

    void Awake()
    {
        if (m_merchantPouch) return;
        var go = new GameObject("MerchantPouch");
        go.transform.SetParent(transform, false);
        m_merchantPouch = go.AddComponent<MerchantPouch>();
    }

    /// <summary>Once the refresh time is reached, the stock is thrown away and filled anew from the table.</summary>
    public void RefreshInventory()
    {
        var pouch = m_merchantPouch;
        if (!pouch || pouch.m_nextRefreshTime >= 0 && EnvironmentConditions.GameTime < pouch.m_nextRefreshTime) return;
        foreach (var item in pouch.GetContainedItems()) ItemManager.Instance.DestroyItem(item);
        pouch.RemoveAllSilver();
        if (m_merchantInventoryTablePrefab)
            foreach (var table in m_merchantInventoryTablePrefab.GetComponentsInChildren<Dropable>(true)) table.GenerateContents(pouch);
        pouch.m_nextRefreshTime = EnvironmentConditions.GameTime + m_inventoryRefreshRate;
    }

    public bool StartShopping(Character _customer, ShopDialogueAction _shopAction)
    {
        if (!_customer || !m_merchantPouch) return false;
        RefreshInventory();
        Buyer = _customer;
        return true;
    }

    public void QuitShop() => Buyer = null;

    /// <summary>The buyer's basket: what he buys (from the stall) and sells (from his pouch), each at its value per unit.
    /// Refused when either side lacks the silver.</summary>
    public bool Transaction(IEnumerable<Item> _bought, IEnumerable<Item> _sold)
    {
        var buyer = Buyer ? Buyer.Inventory : null;
        var bought = (_bought ?? new Item[0]).Where(i => i && i.ParentContainer == m_merchantPouch).ToList();
        var sold = (_sold ?? new Item[0]).Where(i => i && buyer && i.ParentContainer == buyer.Pouch).ToList();
        int cost = bought.Sum(i => i.Value * i.QuantityInStack), gain = sold.Sum(i => i.Value * i.QuantityInStack);
        bool ok = buyer && buyer.Pouch.ContainedSilver + gain >= cost && m_merchantPouch.ContainedSilver + cost >= gain;
        if (ok)
        {
            foreach (var i in bought) buyer.Pouch.AddItem(i);
            foreach (var i in sold) m_merchantPouch.AddItem(i);
            buyer.Pouch.AddSilver(gain - cost);
            m_merchantPouch.AddSilver(cost - gain);
        }
        OnReceiveTransactionResult(ok);
        return ok;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnReceiveTransactionResult(bool _accepted) { }
}
