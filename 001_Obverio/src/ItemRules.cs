
/// <summary>Why an inventory item could not be put on.</summary>
public enum EquipResult
{
    Ok,
    NotFound,
    WrongClass,
    NeedLevel,
    /// <summary>The item it would swap off has nowhere to go.</summary>
    NoRoom,
}

/// <summary>What may happen to items in a bag or on a character.</summary>
public static class ItemRules
{
    /// <summary>The seconds every potion shares.</summary>
    public const float PotionCooldown = 1f;

    /// <summary>The shared cooldown's id.</summary>
    public const string PotionCooldownId = "potion";

    /// <summary>Puts the item at bag slot index on, swapping whatever that slot held into the
    /// same slot. NoRoom (nothing moved) when that old item fits nowhere else in the bag.</summary>
    public static EquipResult Equip(Inventory inventory, Equipment equipment, CharacterStats stats,
        ClassId classId, int index)
    {
        var stack = inventory[index];
        var info = ItemDatabase.Get(stack?.ItemId);
        if (info == null || info.Slot == ItemSlot.None) return EquipResult.NotFound;
        if (!info.UsableBy(classId)) return EquipResult.WrongClass;
        // The stack's own "+N" raises the minimum level, so read it before swapping.
        if (!ExpTable.MeetsMinLevel(stats.Level, info.MinLevelAt(stack!.Plus))) return EquipResult.NeedLevel;

        var previous = equipment.GetItem(info.Slot);
        var plus = stack.Plus;
        var bonuses = stack.Bonuses;
        var charge = stack.Charge;
        var previousInfo = previous == null ? null : ItemDatabase.Get(previous.Id);
        // A duplicate of the old item may already sit somewhere else in the bag (or be an
        // occupied overlap): AddCopy would then merge, or reject, instead of filling the
        // fresh empty cell this handler's callers watch, which lets the same bag item be
        // poured onto a slot repeatedly. So take the stack first and compare.
        inventory.Take(index);
        var cellsBefore = previous == null ? 0 : inventory.CountOf(previous.Id);
        // Only when the old item cannot take the freed cell does it go elsewhere in the bag; if
        // that fails too, the equip is undone.
        if (previous != null && !inventory.Fits(index, previousInfo) && !inventory.AddCopy(previous.ToStack()))
        {
            // The taken stack goes back to its own cell, so a failed equip leaves the bag as it
            // was.
            inventory.Set(index, stack); // nothing moved: the item stays where it was
            return EquipResult.NoRoom;
        }
        // The old item is placed in the freed cell only if the cell is still empty and no copy was
        // merged elsewhere, so it is never placed twice.
        if (previous != null && inventory[index] == null && inventory.CountOf(previous.Id) == cellsBefore
            && inventory.Fits(index, previousInfo))
            inventory.Set(index, previous.ToStack());
        // Everything the stack carried goes on the equipment slot: the "+N", the bonuses
        // and the charge.
        equipment.Set(info.Slot, info.Id, plus, bonuses, charge);
        return EquipResult.Ok;
    }

    /// <summary>Puts a worn item back into the first free slot. full reports a bag with no
    /// room; an empty slot also returns false.</summary>
    public static bool Unequip(Inventory inventory, Equipment equipment, ItemSlot slot, out bool full)
    {
        full = false;
        var worn = equipment.GetItem(slot);
        if (worn == null) return false;
        // The worn item stays on only when the bag has no room, so nothing is lost.
        if (!inventory.AddCopy(worn.ToStack())) { full = true; return false; }
        equipment.Set(slot, null);
        return true;
    }

    /// <summary>Drinks the potion at bag slot index; true when it took, with drunk set to
    /// the item.</summary>
    public static bool Drink(Inventory inventory, CharacterStats stats, CooldownTracker cooldowns,
        int index, out ItemInfo? drunk, PotionRegen? regen = null)
    {
        drunk = null;
        var info = ItemDatabase.Get(inventory[index]?.ItemId);
        // Any potion on cooldown is refused before its effect is checked, so drinking a different
        // potion does not get round the shared cooldown.
        if (info == null || info.Use == ItemUse.None
            || cooldowns.Remaining(PotionCooldownId) > 0) return false;

        // A potion whose stat is already full falls through to return false, so it is neither used
        // up nor starts the cooldown.
        if (info.Use == ItemUse.HealHp && stats.Hp < stats.MaxHp) stats.Heal(info.UseAmount);
        else if (info.Use == ItemUse.RestoreSp && stats.Sp < stats.MaxSp) stats.RestoreSp(info.UseAmount);
        else if (regen != null && info.Use == ItemUse.RegenHp && stats.Hp < stats.MaxHp)
            regen.Start(true, info.UseAmount, info.RegenSeconds);
        else if (regen != null && info.Use == ItemUse.RegenSp && stats.Sp < stats.MaxSp)
            regen.Start(false, info.UseAmount, info.RegenSeconds);
        else return false;

        // The potion is removed and the cooldown started only after an effect was applied.
        inventory.RemoveOne(index);
        // Every potion shares one cooldown.
        cooldowns.Start(PotionCooldownId, PotionCooldown);
        drunk = info;
        return true;
    }
}
