using System;
using System.Linq;

/// <summary>
/// The enchanting scrolls, pure. A scroll works on gear the player carries.
///
/// INVENTORY ONLY — no equipped variant.
/// </summary>
public static class EnchantRules
{
    public static bool IsTool(ItemInfo info) =>
        info?.Use is ItemUse.AddBonus or ItemUse.RerollBonuses;

    /// <summary>
    /// Applies the stack at <paramref name="toolIndex"/> to the item at
    /// <paramref name="targetIndex"/>, consuming one from the tool stack.
    ///
    /// Socket entries are never touched: they are kept as they are.
    /// </summary>
    public static EnchantResult Apply(Inventory inventory, int toolIndex, int targetIndex, IRandom rng)
    {
        // A container is never the target — the gear inside it is.
        if (targetIndex is >= 0 and < Inventory.Size
            && inventory.OwnerOf(targetIndex) is int owner and >= 0)
            targetIndex = owner;

        var tool = Stack(inventory, toolIndex);
        var toolInfo = ItemDatabase.Get(tool?.ItemId);
        // Compared after the container redirect above, so a scroll can never be applied to its own
        // slot.
        if (!IsTool(toolInfo) || targetIndex == toolIndex)
            return EnchantResult.NotTool;

        var targetStack = Stack(inventory, targetIndex);
        var info = ItemDatabase.Get(targetStack?.ItemId);
        // The target needs a slot whose bonus pool has entries. Anything else is refused before
        // the scroll is touched.
        if (info == null || info.Slot == ItemSlot.None
            || ItemBonusDatabase.SlotId(info.Slot) == null
            || ItemBonusDatabase.ForSlot(ItemBonusDatabase.SlotId(info.Slot)).Count == 0)
            return EnchantResult.NotGear;

        // Rolled bonuses and socket entries are split so that only the rolled ones are redrawn.
        // Sockets are appended back after them.
        var kept = SocketRules.Rolled(targetStack.Bonuses).ToList();
        var sockets = targetStack.Bonuses.Where(SocketRules.IsSocketEntry).ToList();

        System.Collections.Generic.List<ItemBonus> rolled;
        if (toolInfo.Use == ItemUse.RerollBonuses)
        {
            // Same count of bonuses, all drawn anew.
            if (kept.Count == 0) return EnchantResult.NoBonuses;
            rolled = ItemBonusDatabase.RollExact(info.Slot, kept.Count, rng);
        }
        else
        {
            // Keep what is there and add one new bonus. Full items stay untouched; the scroll is kept.
            if (kept.Count >= ItemBonusDatabase.MaxBonuses) return EnchantResult.Full;
            var extra = ItemBonusDatabase.RollExact(info.Slot, 1, rng,
                kept.Select(b => b.Id));
            // Ids already on the item are excluded from the draw, so an empty draw means the pool
            // is used up. The scroll is kept.
            if (extra.Count == 0) return EnchantResult.Full;
            rolled = kept.Concat(extra).ToList();
        }

        rolled.AddRange(sockets);

        // Charge and Active carry over from the original stack.
        inventory.Set(targetIndex, new ItemStack(targetStack.ItemId, targetStack.Count,
            targetStack.Plus, rolled) { Charge = targetStack.Charge, Active = targetStack.Active });
        // The scroll is spent only here, after the target is written. Every earlier return leaves
        // it in place.
        inventory.RemoveOne(toolIndex);
        return EnchantResult.Ok;
    }

    /// <summary>
    /// NotTool has no code of its own and maps to an empty string.
    /// </summary>
    public static string Code(EnchantResult result) => result switch
    {
        EnchantResult.Ok => "enchant_ok",
        EnchantResult.NotGear => "enchant_not_gear",
        EnchantResult.NoBonuses => "enchant_no_bonuses",
        EnchantResult.Full => "enchant_full",
        _ => ""
    };

    /// <summary>The carried stack at <paramref name="index"/>, null outside the carried slots.</summary>
    private static ItemStack Stack(Inventory inventory, int index) =>
        index is >= 0 and < Inventory.Size ? inventory[index] : null;
}
