using System;

/// <summary>
/// Teleport scrolls: a blank scroll is marked with the current position, a marked
/// scroll takes the player back there. The position is packed into the item's Charge.
/// </summary>
public static class TeleportScrollRules
{
    public const string BlankId = "teleport_scroll";
    public const string MarkedId = "teleport_scroll_marked";

    /// <summary>Offset that keeps packed coordinates (in tenths of a metre) positive.</summary>
    private const int Bias = 500000;

    /// <summary>22 bits per packed coordinate.</summary>
    private const long Mask = 0x3FFFFF;

    /// <summary>Scrolls are marked and used only on levels 1 and 2.</summary>
    public static bool AllowedLevel(int level) => level is 1 or 2;

    /// <summary>
    /// Layout: kingdom from bit 52, level in bits 46 to 51, x in bits 22 to 43, z in bits 0 to 21.
    /// Level must fit in 0 to 63 and kingdom in 0 to 7 to read back. Example: x 12.34 packs as 123
    /// + 500000 = 500123.
    /// </summary>
    public static long Pack(KingdomId kingdom, int level, float x, float z) =>
        ((long)kingdom << 52)
        | ((long)level << 46)
        | ((((long)Math.Round(x * 10f) + Bias) & Mask) << 22)
        | (((long)Math.Round(z * 10f) + Bias) & Mask);

    public static bool Unpack(long packed, out KingdomId kingdom, out int level, out float x, out float z)
    {
        kingdom = (KingdomId)(int)((packed >> 52) & 7);
        level = (int)((packed >> 46) & 63);
        x = (((packed >> 22) & Mask) - Bias) / 10f;
        z = ((packed & Mask) - Bias) / 10f;
        // A zero value, a level of 0 or an undefined kingdom all read as invalid.
        return packed > 0 && level > 0 && Enum.IsDefined(kingdom);
    }

    /// <summary>Turns the blank scroll at <paramref name="index"/> into a marked one.</summary>
    public static string Mark(Inventory inventory, int index, KingdomId kingdom, int level, float x, float z)
    {
        var stack = index >= 0 && index < Inventory.Size ? inventory[index] : null;
        var info = ItemDatabase.Get(stack?.ItemId);
        if (info is not { Use: ItemUse.TeleportScroll }) return "teleport_not_scroll";
        if (!AllowedLevel(level)) return "teleport_not_here";
        if (ItemDatabase.Get(MarkedId) == null) return "teleport_not_scroll";

        // The blank is removed before the marked copy is added. If the add fails, a blank of the
        // same id is given back.
        inventory.RemoveOne(index);
        var marked = new ItemStack(MarkedId, 1, 0, null) { Charge = Pack(kingdom, level, x, z) };
        if (!inventory.AddCopy(marked))
        {
            // No room: give the blank scroll back.
            inventory.Add(stack.ItemId, 1);
            return "inventory_full";
        }
        return "teleport_saved";
    }

    /// <summary>
    /// Consumes the marked scroll at <paramref name="index"/> and returns the saved
    /// position; an empty code means success.
    /// </summary>
    public static string Use(Inventory inventory, int index, KingdomId kingdom, int currentLevel,
        out int level, out float x, out float z)
    {
        level = 0;
        x = 0f;
        z = 0f;
        var stack = index >= 0 && index < Inventory.Size ? inventory[index] : null;
        var info = ItemDatabase.Get(stack?.ItemId);
        if (info is not { Use: ItemUse.TeleportScrollMarked }) return "teleport_not_scroll";
        if (!AllowedLevel(currentLevel)) return "teleport_not_here";
        // A scroll marked in another kingdom is refused.
        if (!Unpack(stack.Charge, out var saved, out level, out x, out z) || saved != kingdom
            || !AllowedLevel(level))
            return "teleport_invalid";

        // The scroll is consumed only after every check passes.
        inventory.RemoveOne(index);
        return "";
    }
}
