/*
 * Keeps a pickaxe's mastery level and its progress points packed in the worn weapon's charge
 * value. Level 3 with 42 points is stored as 3 * 10_000_000 + 42 = 30_000_042. AddPoint and
 * Upgrade unpack, check limits and write back through Equipment.SetCharge, so both act only on a
 * pickaxe in the weapon slot.
 */
namespace Obverio.Shared;

/// <summary>Spitzhackenstufe + Punkte zur naechsten Stufe im Charge-Feld der getragenen Waffe
/// (Aufteilung: Stufe*Factor+Punkte).</summary>
public static class PickaxeMastery
{
    public const long Factor = 10_000_000;

    public static bool IsPickaxe(string itemId) => ItemDatabase.Get(itemId)?.Kind == WeaponKind.Pickaxe;
    /// <summary>
    /// Zero or negative charge means level 0; higher quotients are capped at the maximum level.
    /// </summary>
    public static int Level(long charge) => charge <= 0 ? 0 : Math.Clamp((int)(charge / Factor), 0, Mining.MaxPickLevel);
    public static long Points(long charge) => charge <= 0 ? 0 : charge % Factor;
    /// <summary>
    /// Points are clamped to 0..Factor-1 so they never spill into the level part.
    /// </summary>
    public static long Pack(int level, long points) => level * Factor + Math.Clamp(points, 0L, Factor - 1);
    /// <summary>Punkte fuer eine volle Spitzhacke der Stufe; auf der Hoechststufe 0.</summary>
    public static long MaxPoints(int level) => level >= Mining.MaxPickLevel ? 0 : Mining.PickLevel(level).Points;
    public static bool IsFull(long charge)
    {
        int level = Level(charge);
        // At the maximum level a pickaxe never counts as full.
        return level < Mining.MaxPickLevel && Points(charge) >= MaxPoints(level);
    }
    public static EquippedItem? Worn(Equipment equipment)
    {
        var item = equipment.GetItem(ItemSlot.Weapon);
        return item is not null && IsPickaxe(item.Id) ? item : null;
    }
    public static bool AddPoint(Equipment equipment)
    {
        var item = Worn(equipment);
        if (item == null) return false;
        int level = Level(item.Charge);
        long points = Points(item.Charge);
        // Returns false, without writing, when the pickaxe is at the top level or already full.
        if (level >= Mining.MaxPickLevel || points >= MaxPoints(level)) return false;
        equipment.SetCharge(ItemSlot.Weapon, Pack(level, points + 1));
        return true;
    }
    public static PickUpgradeResult Upgrade(Equipment equipment, IRandom rng, out int newLevel)
    {
        newLevel = 0;
        var item = Worn(equipment);
        if (item == null) return PickUpgradeResult.NoPickaxe;
        int level = Level(item.Charge);
        newLevel = level;
        // newLevel is set to the current level before this return, so callers see it for every
        // result except NoPickaxe, which leaves 0.
        if (level >= Mining.MaxPickLevel) return PickUpgradeResult.MaxLevel;
        long points = Points(item.Charge);
        if (points < MaxPoints(level)) return PickUpgradeResult.NotFull;
        // Next() times 100 is compared with UpgradeChance as a percentage.
        if (rng.Next() * 100 < Mining.PickLevel(level).UpgradeChance)
        {
            newLevel = level + 1;
            equipment.SetCharge(ItemSlot.Weapon, Pack(newLevel, 0));
            return PickUpgradeResult.Success;
        }
        // On failure the loss is rounded up: 200 max points at 25 percent loss removes 50, leaving
        // 150; Pack stops the result below zero.
        equipment.SetCharge(ItemSlot.Weapon, Pack(level, points - (long)Math.Ceiling(MaxPoints(level) * Mining.File.FailPointLoss / 100f)));
        return PickUpgradeResult.Failed;
    }
    /// <summary>
    /// Success and Failed fall to the default branch and give an empty code.
    /// </summary>
    public static string Code(PickUpgradeResult result) => result switch
    {
        PickUpgradeResult.NoPickaxe => "pick_none",
        PickUpgradeResult.NotFull => "pick_not_full",
        PickUpgradeResult.MaxLevel => "pick_max",
        _ => ""
    };
}
