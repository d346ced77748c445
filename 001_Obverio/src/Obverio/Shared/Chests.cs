namespace Obverio.Shared;

/// <summary>
/// Eine Zeile der Truhentabelle: welcher Gegenstand, in welcher Menge und mit welchem Gewicht er aus
/// welcher Truhe kommt. Die Wahrscheinlichkeit ist das Gewicht geteilt durch die Summe aller Gewichte
/// derselben Truhe; ein Null- oder negatives Gewicht nimmt die Zeile aus der Auswahl.
/// </summary>
public sealed class ChestEntryDto
{
    public string Id { get; set; } = "";
    public string Chest { get; set; } = "";
    public string Item { get; set; } = "";
    /// <summary>
    /// Min and Max may be given in either order; the draw swaps them.
    /// </summary>
    public int Min { get; set; } = 1;
    public int Max { get; set; } = 1;
    /// <summary>
    /// Zero or negative weight removes the row from the pool.
    /// </summary>
    public int Weight { get; set; } = 1;
}

/// <summary>chests.json: die Truhentabelle.</summary>
public sealed class ChestFile
{
    public List<ChestEntryDto> Entries { get; set; } = new();
}

/// <summary>
/// Die Truhenmechanik auf einem Inventar. Die Tabelle liegt in <c>chests.json</c>, und die Gewichte
/// entscheiden die Ziehung.
/// <para/>
/// Wer die Truhe oeffnet, verliert sie und gegebenenfalls den Schluessel. Passt der Gewinn nicht in das
/// Inventar, bekommt er beide zurueck.
/// </summary>
public static class ChestRules
{
    private static ChestFile? _file;
    /// <summary>
    /// Read lazily on first use and cached; Reset with no argument clears the cache so the next
    /// access reads the file again.
    /// </summary>
    private static ChestFile Data => _file ??= DataFiles.Read<ChestFile>("chests.json");

    /// <summary>Setzt die Tabelle, etwa fuer Tests; ohne Argument wird sie neu gelesen.</summary>
    public static void Reset(ChestFile? file = null) => _file = file;

    public static bool IsChest(ItemInfo? info) => info is { Use: ItemUse.Chest };

    /// <summary>Ein Truhenschluessel.</summary>
    public static bool IsKey(ItemInfo? info) => info is { Use: ItemUse.ChestKey };

    /// <summary>Eine Truhe, die einen Schluessel braucht.</summary>
    public static bool NeedsKey(ItemInfo? info) => info is { Use: ItemUse.Chest, UseAmount: > 0 };

    /// <summary>Die ziehbaren Zeilen einer Truhe.</summary>
    public static IReadOnlyList<ChestEntryDto> Pool(string chestId) => Data.Entries
        .Where(e => e.Chest == chestId && e.Weight > 0 && ItemDatabase.Get(e.Item) != null)
        .ToList();

    /// <summary>Die unverschlossene Art: klicken genuegt.</summary>
    /// <param name="chestIndex">Das Inventarfeld der Truhe.</param>
    public static ChestOpenResult OpenPlain(Inventory inventory, int chestIndex, IRandom rng,
                                            out string? itemId, out int count)
    {
        itemId = null;
        count = 0;
        var chest = Stack(inventory, chestIndex);
        var info = ItemDatabase.Get(chest?.ItemId);
        if (!IsChest(info)) return ChestOpenResult.NotChest;
        if (NeedsKey(info)) return ChestOpenResult.NeedsKey;
        return Open(inventory, chestIndex, -1, info!.Id, rng, out itemId, out count);
    }

    /// <summary>Die versperrte Art: Schluessel auf die Truhe verbraucht beide.</summary>
    public static ChestOpenResult OpenWithKey(Inventory inventory, int keyIndex, int chestIndex,
                                              IRandom rng, out string? itemId, out int count)
    {
        itemId = null;
        count = 0;
        // For a slot below 180 that belongs to another slot's item, the target is moved to that
        // owning slot.
        if (chestIndex >= 0 && chestIndex < Inventory.Size && inventory.OwnerOf(chestIndex) is var owner and >= 0)
            chestIndex = owner;
        // Key and chest on the same slot are refused.
        if (!IsKey(ItemDatabase.Get(Stack(inventory, keyIndex)?.ItemId)) || keyIndex == chestIndex)
            return ChestOpenResult.NoKey;
        var chest = ItemDatabase.Get(Stack(inventory, chestIndex)?.ItemId);
        if (!IsChest(chest)) return ChestOpenResult.NotChest;
        // A chest that needs no key cannot be opened with one; it reports the wrong-target code.
        if (!NeedsKey(chest)) return ChestOpenResult.NotChest;
        return Open(inventory, chestIndex, keyIndex, chest!.Id, rng, out itemId, out count);
    }

    private static ChestOpenResult Open(Inventory inventory, int chestIndex, int keyIndex, string chestId,
                                        IRandom rng, out string? itemId, out int count)
    {
        itemId = null;
        count = 0;
        var pool = Pool(chestId);
        var total = pool.Sum(e => e.Weight);
        if (total <= 0) return ChestOpenResult.Empty;

        // Draws 1..total; subtracting weights in order picks a row, e.g. weights 3 and 1 with pick
        // 4 gives the second row.
        var pick = rng.Range(1, total);
        var entry = pool[0];
        foreach (var e in pool) { pick -= e.Weight; if (pick <= 0) { entry = e; break; } }

        // At least one item is always granted, even if the row's range allows zero.
        var amount = Math.Max(1, rng.Range(Math.Min(entry.Min, entry.Max), Math.Max(entry.Min, entry.Max)));
        // The key id is read before removal, since the slot may be empty afterwards.
        var keyId = keyIndex >= 0 ? inventory[keyIndex].ItemId : null;
        // Schluessel und Truhe sind beide verbraucht; der Gewinn passt nur, wenn ihm ihr Platz bleibt.
        inventory.RemoveOne(chestIndex);
        if (keyIndex >= 0) inventory.RemoveOne(keyIndex);
        var left = inventory.Add(entry.Item, amount);
        if (left > 0)
        {
            // Only the part that fit is taken back, since Add returned the amount that did not
            // fit.
            inventory.RemoveItems(entry.Item, amount - left);
            // The chest and key are returned and nothing is granted.
            inventory.Add(chestId, 1);
            // Passt der Gewinn nicht, kommen Truhe und Schluessel zurueck.
            if (keyId != null) inventory.Add(keyId, 1);
            return ChestOpenResult.Full;
        }

        itemId = entry.Item;
        count = amount;
        return ChestOpenResult.Ok;
    }

    /// <summary>Der Fehlertext, der bei einem Fehlschlag auf den Klienten geht.</summary>
    public static string Code(ChestOpenResult result) => result switch
    {
        ChestOpenResult.NeedsKey => "chest_needs_key",
        ChestOpenResult.NoKey => "chest_wrong_target",
        ChestOpenResult.NotChest => "chest_wrong_target",
        ChestOpenResult.Empty => "chest_empty",
        ChestOpenResult.Full => "inventory_full",
        _ => "",
    };

    /// <summary>
    /// Slots outside 0..179 read as empty.
    /// </summary>
    private static ItemStack? Stack(Inventory inventory, int index) =>
        index < 0 || index >= Inventory.Size ? null : inventory[index];
}
