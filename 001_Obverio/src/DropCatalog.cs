using System.Text.Json;

/// <summary>
/// A monster's drop list: an item id, the chance it drops, and how many. The count is a
/// minimum and maximum, so a monster can drop several items. The list is in monsters.json.
/// </summary>
public record DropEntry(string ItemId, float Chance, int MinCount = 1, int MaxCount = 1, int Plus = 0, int PlusMax = 0, int? MaxAbove = null, int? MaxBelow = null)
{
    /// <summary>The "+N" the dropped item carries: <see cref="Plus"/> for a fixed value, or, when
    /// <see cref="PlusMax"/> is set above it, a roll between the two per drop. Both are clamped
    /// to 0-9.</summary>
    public int RollPlus(IRandom rng)
    {
        // Plus and PlusMax come from the data file unchecked, so both are clamped before use; a
        // PlusMax of 12 rolls as if it were 9, and a negative Plus acts as 0.
        var lo = System.Math.Clamp(Plus, 0, ItemInfo.MaxPlus);
        var hi = System.Math.Clamp(PlusMax, 0, ItemInfo.MaxPlus);
        // A PlusMax at or below Plus means a fixed "+N", so the roll only happens when the range
        // is wider than one value.
        return hi > lo ? rng.Range(lo, hi) : lo;
    }
}

/// <summary>An item that exists in the game.</summary>
public static class ItemDatabase
{
    public const string PotionHp = "potion_hp";
    public const string PotionSp = "potion_sp";
    private const string GearPrefix = "gear:";
    /// <summary>
    /// Keyed by item id; a later record with the same id in items.json, or a Replace call,
    /// overwrites the earlier one.
    /// </summary>
    private static readonly Dictionary<string, ItemInfo> Items = [];
    /// <summary>
    /// Only items with a class and a tier above 0 are registered here, so
    /// gear:&lt;slot&gt;:&lt;tier&gt; placeholders never resolve to classless items.
    /// </summary>
    private static readonly Dictionary<(ClassId Class, ItemSlot Slot, int Tier), string> Gear = [];
    /// <summary>Old item ids a client may still point at after a display rename (stored items,
    /// potions). The definitions and the shop already use the new id; the connection still
    /// sends the old one.</summary>
    private static readonly Dictionary<string, string> RenamedIds = new()
    {
        ["lang_book_green"] = "lang_book_yellow",
        ["lang_pro_book_green"] = "lang_pro_book_yellow",
    };
    static ItemDatabase()
    {
        // items.json holds every item. An item with a class and a tier above 0 also goes into
        // the gear map that gear:<slot>:<tier> placeholders resolve through.
        foreach (var dto in DataFiles.Read<ItemsFile>("items.json").Items)
        {
            // Items and Gear are filled once in the static constructor, so a bad items.json fails
            // on first use of ItemDatabase.
            var info = DataConvert.ToInfo(dto);
            Items[info.Id] = info;
            if (dto.Tier > 0 && info.Class is ClassId cls)
                Gear[(cls, info.Slot, dto.Tier)] = info.Id;
        }
    }
    public static IEnumerable<ItemInfo> All => Items.Values;

    /// <summary>Swaps in an edited item record under its id.</summary>
    public static void Replace(ItemInfo info)
    {
        Items[info.Id] = info;
    }

    /// <summary>
    /// Tries the id as given first and falls back to the renamed id only when that misses, so an
    /// old id that reappears as a live item resolves to itself.
    /// </summary>
    public static ItemInfo? Get(string id)
        => id != null && (Items.TryGetValue(id, out var info)
            || (RenamedIds.TryGetValue(id, out var current) && Items.TryGetValue(current, out info)))
            ? info : null;

    /// <summary>The current name of an item a client sent, even one given under an old
    /// name; one id stays both the DataTable lookup key and the stored save id.</summary>
    public static string CurrentId(string? id)
        => id != null && RenamedIds.TryGetValue(id, out var current) ? current : id!;

    /// <summary>The item with the given DataTable no, or null.</summary>
    public static ItemInfo? ByNo(int no) => no > 0 ? Items.Values.FirstOrDefault(i => i.No == no) : null;

    /// <summary>The gear a class uses for a slot at this tier. Null when there is no such item.</summary>
    public static ItemInfo? GearFor(ClassId classId, ItemSlot slot, int tier)
        => Gear.TryGetValue((classId, slot, tier), out var id) ? Get(id) : null;

    /// <summary>Resolves a skill book or gear placeholder without a known class (e.g. building a
    /// monster's loot): a random book for the skill book placeholder, and for gear the item of a
    /// random class that has one. Null when nothing fits.</summary>
    public static string? ResolveAny(string id, IRandom rng)
    {
        // The skill book placeholder is checked before the null test and the gear prefix, so it
        // never goes through the slot and tier parsing.
        if (id == "gear:skillbook") return SkillLevels.RandomBook(rng);
        if (id == null || !id.StartsWith(GearPrefix, StringComparison.Ordinal)) return id;
        var parts = id.Split(':');
        // The shape must be exactly gear:<slot>:<tier>; a malformed placeholder yields null
        // instead of passing through as an item id.
        if (parts.Length != 3 || !Enum.TryParse<ItemSlot>(parts[1], true, out var slot)
            || !int.TryParse(parts[2], out var tier)) return null;
        // Classes without an item for this slot and tier are left out, so the pick is spread only
        // over classes that can really receive one.
        var candidates = Enum.GetValues<ClassId>().Select(c => GearFor(c, slot, tier)?.Id).Where(found => found != null).ToList();
        // Math.Min guards an rng.Next() that returns 1.0: with 3 candidates, 1.0 * 3 gives 3,
        // which is clamped to index 2.
        return candidates.Count == 0 ? null : candidates[Math.Min(candidates.Count - 1, (int)(rng.Next() * candidates.Count))];
    }
    /// <summary>
    /// An item id as it stands, or a gear placeholder resolved for the class.
    /// Null means this class has no such item.
    /// </summary>
    public static string? Resolve(string id, ClassId classId)
    {
        // Plain ids pass through unchanged, whether or not they name an existing item.
        if (id == null || !id.StartsWith(GearPrefix, StringComparison.Ordinal)) return id;
        var parts = id.Split(':');
        if (parts.Length != 3 || !Enum.TryParse<ItemSlot>(parts[1], true, out var slot)
            || !int.TryParse(parts[2], out var tier)) return null;
        return GearFor(classId, slot, tier)?.Id;
    }
}

/// <summary>What may leave a player's bag and what dropping one does.</summary>
public static class ItemDropRules
{
    /// <summary>How far from the player a dropped item lands. The server computes the spot,
    /// so a client cannot place items elsewhere.</summary>
    public const float DropDistance = 1f;

    /// <summary>Why the item at this bag slot resists dropping, or null when it may go.
    /// Resolves the item's owning slot first: a big item's second cell is a usable slot
    /// whose stack belongs to the first cell.</summary>
    public static string? Check(Inventory inventory, int index)
    {
        // 180 is the bag's cell count used across these rules; out-of-range slots read as empty
        // instead of throwing.
        if (index < 0 || index >= Inventory.Size) return "drop_empty";
        // Resolves an overlap cell to the cell that owns the stack, so dropping a big item's
        // second cell drops the whole item.
        var owner = inventory.OwnerOf(index);
        var stack = owner >= 0 ? inventory[owner] : null;
        if (stack == null || ItemDatabase.Get(stack.ItemId) is not { } info) return "drop_empty";
        if (info.NoTrade) return "drop_no_trade";
        // A stack that still holds a charge cannot be dropped.
        return stack.Charge > 0 ? "drop_charged" : null;
    }

    /// <summary>The stack at bag slot index (resolved to its owner, as Check does), removed
    /// from the inventory as a drop; null when Check refuses it.</summary>
    public static LootDrop? Take(Inventory inventory, int index)
    {
        if (Check(inventory, index) != null) return null;
        // Takes from the owner cell, matching what Check validated, not from the raw index.
        var taken = inventory.Take(inventory.OwnerOf(index));
        // Bonuses are copied into a new list so the drop does not share a list with the removed
        // stack.
        var bonuses = taken.Bonuses is { Count: > 0 } ? new List<ItemBonus>(taken.Bonuses) : null;
        return new LootDrop(taken.ItemId, taken.Count, bonuses, taken.Plus);
    }

    /// <summary>
    /// Where a dropped item lands: <see cref="DropDistance"/> from the player, set by the yaw.
    /// </summary>
    public static (float X, float Z) Spot(float x, float z, float yaw) => (
        x - MathF.Sin(yaw) * DropDistance,
        z - MathF.Cos(yaw) * DropDistance);
}
