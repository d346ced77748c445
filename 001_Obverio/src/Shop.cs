/// <summary>
/// The pure rules of buying and selling at a dealer. Stock is data; what a
/// specific shop sells is tuning, authored in shop.json ("shops" per location,
/// or the general "stock"). Kept apart from the NPC and the
/// inventory it acts on, so these can be tested without a world.
/// </summary>

/// <summary>What a dealer sells: the location's department list when a name is
/// given (an unknown name sells nothing), else the general stock list.
/// Order follows the data, so the window reads the way its author arranged it.</summary>
public static class ShopRules
{
    /// <summary>Item ids a shop sells. The general list, when the file asks for
    /// class gear, also gets each class's tier 1-2 gear appended, de-duplicated.</summary>
    public static List<string> Stock(string shop = "")
    {
        // The file is read on every call, so an edit to shop.json shows up in the next listing.
        var file = DataFiles.Read<ShopFile>("shop.json");
        if (!string.IsNullOrEmpty(shop))
            return file.Shops.TryGetValue(shop, out var dept) ? dept.Stock.ToList() : new List<string>();
        var result = file.Stock.ToList();
        // Class gear is appended after the authored list, so the authored order comes first in the
        // window.
        if (file.ClassGear)
            foreach (ClassId classId in Enum.GetValues<ClassId>())
                foreach (ItemSlot slot in new[] { ItemSlot.Weapon, ItemSlot.Armor, ItemSlot.Helmet, ItemSlot.Shield })
                    for (int tier = 1; tier <= 2; tier++)
                    {
                        var info = ItemDatabase.GearFor(classId, slot, tier);
                        // An id the file already lists, or that two classes share, appears only
                        // once.
                        if (info is not null && !result.Contains(info.Id))
                            result.Add(info.Id);
                    }
        return result;
    }

    /// <summary>Buys one purchase's amount of an item. A pack (Amount on the item)
    /// is either taken in full or refused: a part-filled pack spends its gold and
    /// hands over items nobody signed for.</summary>
    public static BuyResult Buy(Inventory inventory, string itemId, string shop = "")
    {
        var info = ItemDatabase.Get(itemId);
        // An item is for sale only when it is both known and in this shop's stock. Buying by id at
        // the wrong dealer is refused.
        if (info is null || !Stock(shop).Contains(itemId))
            return BuyResult.NotForSale;
        int amount = info.BuyAmount;
        long cost = info.ShopCost;
        // Affordability is checked before placement, and gold is spent only after the whole pack
        // fits.
        if (inventory.Gold < cost)
            return BuyResult.NoGold;
        // Add returns how many of the amount found no place. Example: a pack of 20 with 15 places
        // gives 5.
        int unplaced = inventory.Add(itemId, amount);
        if (unplaced > 0)
        {
            // Bought into existing stacks of the same item: the pack was not going
            // to fit no matter what, so undo the partial placement.
            int placed = amount - unplaced;
            // Only the placed part is removed, so the inventory ends as it began and no gold is
            // spent.
            if (placed > 0)
                inventory.RemoveItems(itemId, placed);
            return BuyResult.Full;
        }
        inventory.TrySpendGold(cost);
        return BuyResult.Ok;
    }

    /// <summary>Sells the whole stack at an inventory or bank index for the item's
    /// SellPrice each, returning what was sold and what it paid. False when there
    /// is nothing sellable there.</summary>
    public static bool Sell(Inventory inventory, int index, out ItemInfo? info, out int count, out long gold)
    {
        info = null; count = 0; gold = 0;
        // An index outside 0-179 is treated as empty rather than read.
        var stack = index >= 0 && index < Inventory.Size ? inventory[index] : null;
        info = stack is not null ? ItemDatabase.Get(stack.ItemId) : null;
        if (info is null)
            return false;
        count = stack!.Count;
        // The price is widened to long before multiplying, so a large stack times a high price
        // cannot overflow int.
        gold = (long)info.SellPrice * stack.Count;
        inventory.Take(index);
        inventory.AddGold(gold);
        return true;
    }
}

/// <summary>
/// The forge: paying materials and gold to raise a weapon or armor's forge
/// level, success rolls, and what a failure does. A pure rule over an
/// inventory, an equipment row and a random source is what lets the whole
/// ladder be unit tested without a world - and this one is worth the rigor,
/// because a wrong branch here burns someone's best sword.
/// </summary>
public static class ForgeRules
{
    /// <summary>
    /// The order of this list does not matter; it is only searched for membership.
    /// </summary>
    private static readonly ItemSlot[] Slots = { ItemSlot.Weapon, ItemSlot.Armor, ItemSlot.Helmet, ItemSlot.Boots, ItemSlot.Shield };

    /// <summary>True for items in a forgeable slot (weapon, armor, helmet, boots,
    /// shield), except rope and crossbow weapons.</summary>
    public static bool CanUpgrade(ItemInfo info) =>
        Array.IndexOf(Slots, info.Slot) >= 0
        && info.Kind is not WeaponKind.Rope and not WeaponKind.Crossbow;

    /// <summary>
    /// One attempt at forging the stack at an inventory index; an equipped item
    /// is refused. On success the result's plus is set; on failure the
    /// materials and gold are already spent and the item either holds its
    /// level (keepOnFail) or falls back one.
    /// </summary>
    public static UpgradeOutcome Upgrade(Inventory inventory, Equipment equipment, bool equipped, ItemSlot slot, int index, IRandom rng, out string? itemId, out int newPlus, int chanceBonus = 0, bool keepOnFail = false, bool consumeMaterial = true)
    {
        itemId = null;
        newPlus = 0;
        if (equipped)
            return UpgradeOutcome.Nothing;
        // An index outside 0-179 is treated as empty.
        var stack = index >= 0 && index < Inventory.Size ? inventory[index] : null;
        if (stack is null)
            return UpgradeOutcome.Nothing;
        itemId = stack.ItemId;
        int plus = stack.Plus;
        var info = ItemDatabase.Get(itemId);
        if (info is null || !CanUpgrade(info))
            return UpgradeOutcome.Nothing;
        newPlus = plus;
        int target = plus + 1;
        // A plus above 9 is never reached; an item at +9 reports MaxLevel before anything is
        // spent.
        if (target > ItemInfo.MaxPlus)
            return UpgradeOutcome.MaxLevel;
        // All materials are checked before any gold or material is taken, so a shortfall costs
        // nothing. Without consumeMaterial no material is asked or taken.
        foreach (var (materialId, amount) in consumeMaterial ? info.MaterialsFor(target) : [])
        {
            if (inventory.CountOf(materialId) < amount)
                return UpgradeOutcome.NoMaterial;
        }
        // Gold is spent before materials are removed. Having no gold therefore returns with the
        // materials untouched.
        if (!inventory.TrySpendGold(info.UpgradeCost(target)))
            return UpgradeOutcome.NoGold;
        foreach (var (materialId, amount) in consumeMaterial ? info.MaterialsFor(target) : [])
            inventory.RemoveItems(materialId, amount);
        // The roll runs from 1 to 100 and wins when it is at most the chance, capped at 100.
        // Example: a draw of 0.42 rolls 43, so it succeeds at a 43% chance. A negative bonus is
        // ignored.
        bool succeeded = 1 + (int)(rng.Next() * 100f) <= Math.Min(100, info.UpgradeChance(target) + Math.Max(0, chanceBonus));
        // On failure, the item keeps its plus with keepOnFail; otherwise it drops one but never
        // below 0.
        newPlus = succeeded ? target : keepOnFail ? plus : Math.Max(0, plus - 1);
        if (equipped)
            equipment.SetPlus(slot, newPlus);
        else
            inventory.SetPlus(index, newPlus);
        return succeeded ? UpgradeOutcome.Success : UpgradeOutcome.Failed;
    }
}
