namespace Obverio.Shared;

/// <summary>
/// The staff /item command. Without a plus level it hands over the plain item row; with
/// one it forges each copy through Inventory.AddExact carrying that upgrade level.
/// </summary>
public static class AdminItemCommand
{
    /// Upper bound for a parsed count.
    public const int MaxCount = 99;

    /// Upper bound for a count of gear, which occupies one slot per copy.
    public const int MaxGearCount = 10;

    /// Accepts "/item <name|no> [count] [+lv]"; count and plus level may follow the item in
    /// any order.
    public static bool TryParse(string[] args, out ItemInfo? info, out int count, out int plus)
    {
        info = null; count = 1; plus = 0;
        if (args.Length == 0) return false;
        // A purely numeric argument is always looked up by number, never by name.
        info = int.TryParse(args[0], out int no) ? ItemDatabase.ByNo(no) : ItemDatabase.Get(args[0]);
        if (info == null) return false;
        for (int i = 1; i < args.Length; i++)
        {
            // A plus level outside 0 to 9 is clamped, not rejected; an argument that parses as
            // neither is ignored.
            if (args[i].StartsWith('+') && int.TryParse(args[i].AsSpan(1), out int lv))
                plus = Math.Clamp(lv, 0, ItemInfo.MaxPlus);
            else if (int.TryParse(args[i], out int n))
                count = Math.Clamp(n, 1, MaxCount);
        }
        // Gear counts are capped lower because each copy needs its own slot.
        if (info.Slot == ItemSlot.None) plus = 0;   // a plus level on a non-gear item is meaningless
        else count = Math.Min(count, MaxGearCount);
        return true;
    }

    /// Returns how many copies did not fit. Without a plus level the item takes the normal
    /// id-only path; upgraded copies are forged one at a time.
    public static int Give(Inventory inventory, ItemInfo info, int count, int plus)
    {
        // A plus level of zero uses the plain add path with the whole count at once.
        if (plus <= 0) return inventory.Add(info.Id, count);
        int left = count;
        while (left > 0 && inventory.AddExact(info.Id, plus)) left--;
        return left;
    }
}
