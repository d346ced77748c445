using System;

/// <summary>
/// Experience jars: the absorb/discharge gauge, pure and shared.
///
/// Use toggles Active; kills then feed it (Divert) up to its capacity; discharging
/// is Use again with a full gauge — it gives the EXP back in ONE lump and breaks
/// the jar. No timers anywhere.
///
/// The capacity rides on the item's UseAmount column, one jar per instance (the
/// Charge is the fill level).
/// </summary>
public static class ExpJarRules
{
    /// <summary>Share of a kill's EXP a jar takes.</summary>
    public const int SharePercent = 10;

    /// <summary>What one jar holds, 0 if it is not one.</summary>
    public static long Capacity(ItemInfo info) =>
        info is { Use: ItemUse.ExpJar } ? Math.Max(0, info.UseAmount) : 0;

    /// <summary>
    /// A stack that is not a jar has capacity 0, so it counts as full whenever its Charge is not
    /// negative.
    /// </summary>
    public static bool IsFull(ItemStack stack) =>
        stack != null && stack.Charge >= Capacity(ItemDatabase.Get(stack.ItemId));

    /// <summary>
    /// Routes part of an earned experience into the first active jar with room
    /// and returns what the player keeps.
    ///
    /// Nothing is taken when there is no jar, when every jar is full (the player
    /// stops storing and keeps all of it) or when its use is off. Exactly one jar
    /// per kill, so two jars in the bag never drain twice as fast.
    /// </summary>
    public static long Divert(Inventory inventory, long exp)
    {
        // Zero or negative experience passes through untouched.
        if (exp <= 0) return exp;
        // Slots are scanned in index order, and the first active jar with room takes the share.
        for (int i = 0; i < Inventory.Size; i++)
        {
            var stack = inventory[i];
            if (stack is not { Active: true }) continue;
            long capacity = Capacity(ItemDatabase.Get(stack.ItemId));
            if (capacity <= 0 || stack.Charge >= capacity) continue;

            // Example: exp 250 gives 25, or only 10 if the jar has 10 left. Integer division makes
            // any exp below 10 give 0.
            long share = Math.Min(exp * SharePercent / 100, capacity - stack.Charge);
            // A zero share ends the scan, so later jars are not tried.
            if (share <= 0) return exp;
            stack.Charge += share;
            // A jar that just reached its size turns itself off.
            if (stack.Charge >= capacity) stack.Active = false;
            inventory.Set(i, stack);
            return exp - share;
        }
        return exp;
    }

    /// <summary>
    /// The Use menu's single entry. Returns the new state for the toast and, when
    /// the jar was emptied on a full gauge, the EXP it gave.
    /// </summary>
    public static ExpJarResult Use(Inventory inventory, CharacterStats stats,
        int index, out long gained)
    {
        gained = 0;
        var stack = index >= 0 && index < Inventory.Size ? inventory[index] : null;
        long capacity = Capacity(ItemDatabase.Get(stack?.ItemId));
        if (stack == null || capacity <= 0) return ExpJarResult.NotJar;

        // A FULL gauge drains whether it was active or off — the one gesture
        // that hands the whole charge back as experience.
        if (stack.Charge >= capacity)
        {
            // At the top level the refusal keeps both the jar and its charge.
            if (ExpTable.IsMaxLevel(stats.Level))
                return ExpJarResult.MaxLevel; // refused: the jar would be lost for nothing

            gained = stack.Charge;            // 1:1 — the item never scales anything
            inventory.RemoveOne(index);       // the jar is broken
            stats.AddExp(gained);
            return ExpJarResult.Drained;
        }

        // A jar that is not full only toggles. Jars that are off are skipped by Divert.
        stack.Active = !stack.Active;
        inventory.Set(index, stack);
        return stack.Active ? ExpJarResult.Activated : ExpJarResult.Deactivated;
    }

    public static string Code(ExpJarResult result) => result switch
    {
        ExpJarResult.Activated => "jar_on",
        ExpJarResult.Deactivated => "jar_off",
        ExpJarResult.Drained => "jar_drained",
        ExpJarResult.MaxLevel => "jar_max_level",
        _ => ""
    };
}
