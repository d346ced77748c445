using System;
using System.Collections.Generic;
using System.Linq;

// The jewels, as data: sockets, refining and the bonuses the gems give.
public static class SocketRules
{
    /// <summary>
    /// The ceiling for natural plus refined sockets on one piece.
    /// </summary>
    public const int MaxTotal = 3;
    public const string AddId = "socket_add";      // the sockets a refiner made, a real bonus
    public const string GemPrefix = "gem.";        // "gem.ruby": a jewel, and what it did

    // What a refiner accepts.
    public static bool CanRefine(ItemSlot slot) => slot switch
    {
        ItemSlot.Weapon or ItemSlot.Helmet or ItemSlot.Armor
        or ItemSlot.Shield or ItemSlot.Boots => true,
        _ => false,
    };

    public static bool IsGem(ItemInfo info) => info?.Use is ItemUse.Gem or ItemUse.GemArmor or ItemUse.GemOre;

    // A jewel fits a weapon, an armor gem fits armor, and an ore fits any refinable piece.
    public static bool Fits(ItemInfo gem, ItemSlot slot) => gem?.Use switch
    {
        ItemUse.Gem => slot == ItemSlot.Weapon,
        ItemUse.GemArmor => slot == ItemSlot.Armor,
        ItemUse.GemOre => CanRefine(slot),
        _ => false,
    };

    /// <summary>
    /// Socket entries are held among the ordinary bonuses and told apart only by id; AddId is
    /// matched exactly, gems by prefix.
    /// </summary>
    public static bool IsSocketEntry(ItemBonus bonus)
        => bonus.Id == AddId || bonus.Id.StartsWith(GemPrefix, StringComparison.Ordinal);

    // What the name of the item counts as: every bonus but that of the sockets themselves.
    public static IEnumerable<ItemBonus> Rolled(IReadOnlyList<ItemBonus> bonuses)
        => bonuses == null ? Enumerable.Empty<ItemBonus>() : bonuses.Where(b => !IsSocketEntry(b));

    public static int RolledCount(IReadOnlyList<ItemBonus> bonuses) => Rolled(bonuses).Count();

    // The sockets a refiner made, never more than three in all with the natural ones.
    public static int Added(ItemInfo info, IReadOnlyList<ItemBonus> bonuses)
    {
        if (info == null || bonuses == null || !CanRefine(info.Slot)) return 0;
        // Each refine appends one AddId entry, so the count of those entries is the number of
        // refines.
        int made = bonuses.Count(b => b.Id == AddId);
        // Refines past the ceiling are ignored: a piece with 2 natural sockets and 3 AddId entries
        // counts 1 added.
        return Math.Clamp(made, 0, Math.Max(0, MaxTotal - info.Sockets));
    }

    public static int Total(ItemInfo info, IReadOnlyList<ItemBonus> bonuses)
        => info == null ? 0 : Math.Max(0, info.Sockets) + Added(info, bonuses);

    // The gems the bonuses reference, capped by the sockets the piece really has.
    public static IReadOnlyList<string> Gems(ItemInfo info, IReadOnlyList<ItemBonus> bonuses)
    {
        if (info == null || bonuses == null) return Array.Empty<string>();
        // Gems are taken in bonus order; entries beyond the socket total are dropped, so extra gem
        // entries never add to the bonus.
        return bonuses
            .Where(b => b.Id.StartsWith(GemPrefix, StringComparison.Ordinal))
            .Select(b => b.Id[GemPrefix.Length..])
            .Take(Total(info, bonuses))
            .ToList();
    }

    public static int Free(ItemInfo info, IReadOnlyList<ItemBonus> bonuses)
        => Math.Max(0, Total(info, bonuses) - Gems(info, bonuses).Count);

    // The effect of the gems on a stat bonus key: the sum of everything the fitting gems give.
    public static float GemBonus(ItemInfo info, IReadOnlyList<ItemBonus> bonuses, string bonusId)
    {
        float value = 0;
        foreach (string id in Gems(info, bonuses))
        {
            var gem = ItemDatabase.Get(id);
            // A gem that no longer fits the piece's slot is still listed but gives nothing.
            if (gem != null && IsGem(gem) && Fits(gem, info.Slot) && gem.Gem == bonusId) value += gem.UseAmount;
        }
        return value;
    }

    // --- crafting, on top of the inventory ---
    public static SocketResult Insert(Inventory inventory, int toolIndex, int targetIndex)
    {
        var tool = Take(inventory, toolIndex, null, ref targetIndex, out var target, out var info, out var early);
        if (early != SocketResult.Ok) return early;
        // Take has already checked that the tool is a gem, so this only tests the slot.
        if (!Fits(ItemDatabase.Get(tool.ItemId), info.Slot)) return SocketResult.WrongGem;
        if (Free(info, target.Bonuses) <= 0) return SocketResult.NoFreeSocket;

        // The gem's item id is stored after the prefix, which is what Gems later strips off and
        // looks up.
        var bonuses = target.Bonuses.Append(new ItemBonus(GemPrefix + tool.ItemId, 0)).ToList();
        Replace(inventory, targetIndex, target, bonuses);
        // The target is replaced before the tool is removed, so a failed lookup never costs the
        // gem.
        inventory.RemoveOne(toolIndex);
        return SocketResult.Ok;
    }

    public static SocketResult Refine(Inventory inventory, int toolIndex, int targetIndex)
    {
        // The tool returned is not needed here; Take still checks that it is a refiner.
        Take(inventory, toolIndex, ItemUse.Refiner, ref targetIndex, out var target, out var info, out var early);
        if (early != SocketResult.Ok) return early;
        if (!CanRefine(info.Slot)) return SocketResult.NotRefinable;
        if (Total(info, target.Bonuses) >= MaxTotal) return SocketResult.MaxSockets;

        var bonuses = target.Bonuses.Append(new ItemBonus(AddId, 0)).ToList();
        Replace(inventory, targetIndex, target, bonuses);
        inventory.RemoveOne(toolIndex);
        return SocketResult.Ok;
    }

    static ItemStack Take(Inventory inventory, int toolIndex, ItemUse? use, ref int targetIndex,
                          out ItemStack target, out ItemInfo gear, out SocketResult early)
    {
        target = null;
        gear = null;
        early = SocketResult.Ok;
        // A tool index outside 0..179 yields no tool and so NotTool.
        var tool = toolIndex is >= 0 and < Inventory.Size ? inventory[toolIndex] : null;
        var toolInfo = ItemDatabase.Get(tool?.ItemId);
        if (toolInfo == null || (use.HasValue ? toolInfo.Use != use.Value : !IsGem(toolInfo)))
        {
            early = SocketResult.NotTool;
            return null;
        }
        if (targetIndex is >= 0 and < Inventory.Size) // a slot owned by another one points to its owner
        {
            // An index inside a multi-slot item is redirected to the slot holding the item, so the
            // bonuses land on the real stack.
            int owner = inventory.OwnerOf(targetIndex);
            if (owner >= 0) targetIndex = owner;
        }
        // The tool itself cannot be its own target.
        target = targetIndex is >= 0 and < Inventory.Size && targetIndex != toolIndex
            ? inventory[targetIndex] : null;
        gear = ItemDatabase.Get(target?.ItemId);
        // Only a single, equippable item takes sockets; a stack would share one set of bonuses.
        if (gear == null || gear.Slot == ItemSlot.None || target.Count != 1) early = SocketResult.NotGear;
        return tool;
    }

    /// <summary>
    /// A new stack is built with the new bonus list; charge and active state are carried over so
    /// refining does not reset them.
    /// </summary>
    static void Replace(Inventory inventory, int index, ItemStack target, List<ItemBonus> bonuses)
        => inventory.Set(index, new ItemStack(target.ItemId, target.Count, target.Plus, bonuses)
        {
            Charge = target.Charge,
            Active = target.Active,
        });

    public static string Code(SocketResult result) => result switch
    {
        SocketResult.Ok => "socket_ok",
        SocketResult.NotGear => "socket_not_gear",
        SocketResult.NoFreeSocket => "socket_none_free",
        SocketResult.NotRefinable => "refine_not_allowed",
        SocketResult.MaxSockets => "refine_max",
        SocketResult.WrongGem => "socket_wrong",
        _ => "",
    };
}
