namespace Obverio.Shared;

/// <summary>
/// Who may pick up what the server drops. A creature's loot belongs to the player who landed the final blow
/// for 45 seconds; until then nobody else's pickup registers. Gold is split evenly across the members of the
/// owner's party.
/// </summary>
public static class LootOwnership
{
    public const float OwnerSeconds = 45f;

    /// <summary>Whether the owner's exclusivity still holds.</summary>
    public static bool IsReserved(string owner, float age) => !string.IsNullOrEmpty(owner) && age < OwnerSeconds;

    /// <summary>
    /// Example: at age 40 there are 5 seconds left; once expired or unowned, 0.
    /// </summary>
    public static float SecondsLeft(string owner, float age) => IsReserved(owner, age) ? OwnerSeconds - age : 0;

    /// <summary>
    /// Case-insensitive; two nulls count as equal.
    /// </summary>
    public static bool IsOwner(string owner, string picker) =>
        string.Equals(owner, picker, StringComparison.OrdinalIgnoreCase);

    public static LootPickup Check(string owner, float age, string picker, bool pickerInOwnerParty)
    {
        // Unowned or expired drops can be taken by anyone.
        if (!IsReserved(owner, age) || IsOwner(owner, picker))
            return LootPickup.Take;

        return pickerInOwnerParty ? LootPickup.ForOwner : LootPickup.NotYours;
    }

    /// <summary>Shares of a sum, first member taking the remainder so nothing is lost to rounding.</summary>
    public static int[] SplitGold(int amount, int members)
    {
        // A member count below 1 is treated as 1.
        members = Math.Max(1, members);
        var shares = new int[members];
        int each = amount / members;
        for (int i = 0; i < members; i++)
            shares[i] = each;
        // Example: 10 gold among 3 gives 4, 3, 3.
        shares[0] += amount - each * members;
        return shares;
    }

    /// <summary>
    /// Gives as much of the drop as fits. Returns what could not be carried, which the caller must leave on
    /// the ground.
    /// </summary>
    public static int Give(Inventory inventory, LootDrop drop)
    {
        if (drop.IsGold)
        {
            inventory.AddGold(drop.Count);
            return 0;
        }
        if (drop.IsUnique)
            return inventory.AddExact(drop.ItemId, drop.Plus, drop.Bonuses) ? 0 : 1;
        return inventory.Add(drop.ItemId, drop.Count);
    }
}
