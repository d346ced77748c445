using System.Text.RegularExpressions;

/// <summary>A group the item shop's entries sit under, in pos order.</summary>
public sealed class ItemShopTab
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int Pos { get; set; }
}

/// <summary>One sellable item: which item, how many, and what it costs.</summary>
public sealed class ItemShopEntry
{
    public int Id { get; set; }
    /// <summary>The item id.</summary>
    public string ItemId { get; set; } = "";
    public int Count { get; set; } = 1;
    public int Price { get; set; }
    public string Description { get; set; } = "";
    /// <summary>A live entry; off entries stay in the file but never reach the shop.</summary>
    public bool OnSale { get; set; } = true;
    /// <summary>The id of the ItemShopTab this entry sits under.</summary>
    public string Tab { get; set; } = "";
    public int Pos { get; set; }
}

/// <summary>The item shop's tab groups and item list.</summary>
public sealed class ItemShopCatalog
{
    public static ItemShopCatalog Current { get; set; } = new();

    public List<ItemShopTab> Tabs { get; set; } = [];
    public List<ItemShopEntry> Entries { get; set; } = [];

    public ItemShopEntry? Find(int id) => Entries.FirstOrDefault(e => e.Id == id);

    /// <summary>The browse a player sees: live entries with live items, tab order first (entries whose tab is no longer listed go last).</summary>
    public ItemShopCatalog ForPlayers()
    {
        var tabs = Tabs.OrderBy(t => t.Pos).ToList();
        var entries = Entries
            .Where(e => e.OnSale && ItemShopRules.ValidEntry(e))
            .OrderBy(e => { var index = tabs.FindIndex(t => t.Id == e.Tab); return index >= 0 ? index : int.MaxValue; })
            .ThenBy(e => e.Pos)
            .ToList();
        return new ItemShopCatalog { Tabs = tabs, Entries = entries };
    }
}

public enum ItemShopResult
{
    Ok,
    Unknown,
    NotOnSale,
    BadItem,
    NoRoom,
    BadPurchaseId,
}

public static class ItemShopRules
{
    /// <summary>A price past this could only be a typo in the file.</summary>
    public const int MaxPrice = 100_000;
    /// <summary>A stack of the shop's items never counts past this in an entry.</summary>
    public const int MaxCount = 999;
    /// <summary>A purchase id: 8 to 40 letters, digits or '-'.</summary>
    private static readonly Regex PurchaseIdPattern = new("^[A-Za-z0-9-]{8,40}$", RegexOptions.CultureInvariant);
    public static bool ValidPurchaseId(string id) => id != null && PurchaseIdPattern.IsMatch(id);

    /// <summary>A purchasable row: a known item, a count that is actually delivered, and a
    /// price inside the shop's ceiling, so a data file cannot sell nothing or at a price
    /// nobody can pay.</summary>
    public static bool ValidEntry(ItemShopEntry? entry)
        => entry != null && entry.Price is >= 1 and <= MaxPrice
        && entry.Count is >= 1 and <= MaxCount
        && ItemDatabase.Get(entry.ItemId) != null;

    /// <summary>The server's whole approval of a purchase: receipt well-formed, entry on sale,
    /// and every delivered item fits in the bag. Charging stays with the connection, so
    /// nothing is taken when this says no.</summary>
    public static ItemShopResult Check(ItemShopCatalog catalog, int entryId, string purchaseId, Inventory inventory, out ItemShopEntry? entry)
    {
        entry = catalog?.Find(entryId);
        // The purchase id is checked before the entry, so a bad receipt reports BadPurchaseId even
        // for an unknown entry.
        if (!ValidPurchaseId(purchaseId)) return ItemShopResult.BadPurchaseId;
        if (entry == null) return ItemShopResult.Unknown;
        if (!entry.OnSale) return ItemShopResult.NotOnSale;
        if (!ValidEntry(entry)) return ItemShopResult.BadItem;
        // Room is checked last, after the entry is known to be valid, so NoRoom always refers to a
        // sellable entry.
        return Fits(inventory, entry.ItemId, entry.Count) ? ItemShopResult.Ok : ItemShopResult.NoRoom;
    }

    /// <summary>Whether count more of itemId fits in the bag, simulated in a copy of its grid
    /// so the real bag stays untouched.</summary>
    public static bool Fits(Inventory inventory, string itemId, int count)
    {
        // UnlockedPages is copied so the scratch bag has the same usable room as the real one.
        var scratch = new Inventory { UnlockedPages = inventory.UnlockedPages };
        for (var i = 0; i < Inventory.Size; i++)
        {
            var stack = inventory[i];
            // Every stack is copied so adding into the scratch bag cannot change the real bag's
            // stacks.
            if (stack != null) scratch.Set(i, stack.Copy(stack.Count));
        }
        // Add returns the count left over; anything above 0 means part of the purchase would not
        // fit.
        return scratch.Add(itemId, count) == 0;
    }

    /// <summary>Gives the purchased count to the bag the way a pickup would; false
    /// (nothing changed) when it does not fit.</summary>
    public static bool Deliver(Inventory inventory, ItemShopEntry entry)
    {
        // Checked first so the delivery is all or nothing; a partial Add would leave the bag
        // changed while the caller treats it as failed.
        if (!Fits(inventory, entry.ItemId, entry.Count)) return false;
        inventory.Add(entry.ItemId, entry.Count);
        return true;
    }

    public static string ErrorCode(ItemShopResult result) => result switch
    {
        ItemShopResult.Unknown => "itemshop_unknown",
        ItemShopResult.NotOnSale => "itemshop_not_on_sale",
        ItemShopResult.BadItem => "itemshop_unknown",
        ItemShopResult.NoRoom => "inventory_full",
        ItemShopResult.BadPurchaseId => "itemshop_unknown",
        _ => "",
    };
}

/// <summary>The item shop's fulfilled receipts, kept in the save: one marker per receipt
/// that delivered.</summary>
public static class ItemShopDeliveries
{
    /// <summary>The most receipts kept; the oldest go first.</summary>
    public const int Max = 200;

    /// <summary>A remembered receipt is our own marker text, nothing else written that way.</summary>
    public static bool Valid(string reference)
        => !string.IsNullOrEmpty(reference) && reference.Length <= 120 && reference.StartsWith("obverio3d:shop:", StringComparison.Ordinal);

    public static void Remember(List<string> list, string reference)
    {
        // Duplicates are ignored, so remembering the same receipt twice still keeps one marker.
        if (!Valid(reference) || list.Contains(reference)) return;
        // New markers go to the end, so once the list passes Max the oldest at index 0 are dropped
        // first.
        list.Add(reference);
        while (list.Count > Max) list.RemoveAt(0);
    }
}
