namespace ImmaculateCovenant.Camp;

/// <summary>An item a fetch errand asks for, and how many.</summary>
internal sealed class Wanted
{
    /// <summary>
    /// The item number looked up in the prefab table; it is not checked here.
    /// </summary>
    public readonly int ItemID;
    public readonly int Quantity;

    public Wanted(int itemID, int quantity)
    {
        ItemID = itemID;
        // Text drops the number when this is 1, so it should be at least 1 for the ask to read
        // right.
        Quantity = quantity;
    }

    /// <summary>The item's name, or its number if it has none.</summary>
    public string Name => ResourcesPrefabManager.Instance.GetItemPrefab(ItemID)?.Name
        ?? $"item {ItemID}";

    /// <summary>How the ask reads out: a number and the thing, or just the thing.</summary>
    public string Text => Quantity == 1 ? Name : $"{Quantity} {Name}";
}
