
/// <summary>A shared look at an item: the item, its "+N", its bonuses and the name of the
/// character who linked it.</summary>
public sealed class ItemLink
{
    /// <summary>The linked item's id.</summary>
    public string ItemId { get; set; } = "";
    /// <summary>The "+N" the linked stack carried (clamped to 0-9).</summary>
    public int Plus { get; set; }
    /// <summary>The item's bonuses as the text the save keeps for them.</summary>
    public List<string> Bonuses { get; set; } = [];
    /// <summary>The linking character's name, or empty for none.</summary>
    public string Owner { get; set; } = "";
}

/// <summary>How an item link is made and checked.</summary>
public static class ItemLinkRules
{
    /// <summary>The first bag slot holding a lens item, or -1.</summary>
    public static int FindLens(Inventory inventory)
    {
        // Scans in slot order, so the lowest-numbered lens is the one used.
        for (var index = 0; index < Inventory.Size; index++)
        {
            var info = ItemDatabase.Get(inventory[index]?.ItemId);
            if (info != null && info.Use == ItemUse.Inspect) return index;
        }
        return -1;
    }

    /// <summary>
    /// Links a piece of the player's own gear, worn or in the bag: the lens stack shrinks by
    /// the lens item's UseAmount. owner is the linking character's name (carried on the link).
    /// </summary>
    public static LinkResult Make(Inventory inventory, Equipment equipment, bool equipped, ItemSlot slot, int index,
        string owner, out ItemLink? link)
    {
        link = null;
        var lens = FindLens(inventory);
        if (lens < 0) return LinkResult.NoLens;
        string id;
        int plus;
        IReadOnlyList<ItemBonus>? bonuses;
        if (equipped)
        {
            var piece = equipment.GetItem(slot);
            if (piece == null) return LinkResult.NotGear;
            id = piece.Id;
            plus = piece.Plus;
            bonuses = piece.Bonuses;
        }
        else
        {
            // An out-of-range bag index is treated as an empty slot instead of indexing past the
            // bag.
            var bagOwner = index >= 0 && index < Inventory.Size ? inventory.OwnerOf(index) : -1;
            if (bagOwner < 0) return LinkResult.NotGear;
            var stack = inventory[bagOwner]!;
            id = stack.ItemId;
            plus = stack.Plus;
            bonuses = stack.Bonuses;
        }
        // Only gear links: an item with an equipment slot.
        var info = ItemDatabase.Get(id);
        if (info == null || info.Slot == ItemSlot.None) return LinkResult.NotGear;
        link = new ItemLink
        {
            ItemId = id,
            Plus = Math.Clamp(plus, 0, ItemInfo.MaxPlus),
            Bonuses = BonusSave.ToText(bonuses),
            Owner = owner ?? "",
        };
        // The use count is read before any lens is removed, since consuming the last one would
        // empty that slot.
        var uses = ItemDatabase.Get(inventory[lens]!.ItemId)!.UseAmount;
        for (var used = 0; used < uses; used++)
        {
            // The lens is searched again on every use, so a cost larger than the first stack draws
            // from the next lens stack; if lenses run out mid-way the link is still made.
            lens = FindLens(inventory);
            if (lens >= 0) inventory.RemoveOne(lens);
        }
        return LinkResult.Ok;
    }

    /// <summary>
    /// Rebuilds a received link: same item and "+N", only bonuses the item's slot actually
    /// offers (capped at MaxBonuses), valid socket entries, and an Owner name of at most 32 chars.
    /// </summary>
    public static ItemLink? Clean(ItemLink? link)
    {
        if (link == null) return null;
        var info = ItemDatabase.Get(link.ItemId);
        if (info == null || info.Slot == ItemSlot.None) return null;
        // Bonuses the item's slot does not offer are dropped before the MaxBonuses cap, so invalid
        // entries cannot push out valid ones.
        var bonuses = BonusSave.FromText(link.Bonuses ?? [])
            .Where(b => ItemBonusDatabase.Find(info.Slot, b.Id) != null)
            .Take(ItemBonusDatabase.MaxBonuses)
            .ToList();
        // Added sockets and socketed gems are kept apart from the slot bonuses: a gem entry
        // stays only when it names a known gem item.
        var sockets = BonusSave.FromText(link.Bonuses ?? [])
            .Where(b => b.Id == "socket_add"
                || (b.Id.StartsWith("gem.", StringComparison.Ordinal)
                    && ItemDatabase.Get(b.Id["gem.".Length..]) is { } gem && SocketRules.IsGem(gem)))
            .Take(12)
            .ToList();
        // Sockets go after the slot bonuses and are capped separately at 12, so a link holds at
        // most MaxBonuses plus 12 entries.
        bonuses.AddRange(sockets);
        var clean = new ItemLink
        {
            ItemId = info.Id,
            Plus = Math.Clamp(link.Plus, 0, ItemInfo.MaxPlus),
            Bonuses = BonusSave.ToText(bonuses),
        };
        // Owner is capped at 32 characters; a null owner becomes an empty name.
        clean.Owner = (link.Owner ?? "").Length > 32 ? link.Owner![..32] : link.Owner ?? "";
        return clean;
    }

    /// <summary>The text key for a failure result.</summary>
    public static string Code(LinkResult result) => result switch
    {
        LinkResult.NoLens => "link_no_lens",
        LinkResult.NotGear => "link_not_gear",
        _ => "",
    };
}
