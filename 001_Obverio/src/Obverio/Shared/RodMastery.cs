/*
 * Keeps a rod's level and mastery points packed into one long charge and applies the rules that
 * add points and upgrade levels. Level and Points unpack a charge and Pack rebuilds it. RollPoint
 * changes the caller's charge by ref, while Upgrade reads the worn weapon and writes the new
 * charge back through SetCharge.
 */
namespace Obverio.Shared;

// Rod mastery, pure so the rules are testable.
// One equipped rod's charge carries everything: thousands hold the rod
// level (1..MaxRodLevel), the rest its mastery points.
public static class RodMastery
{
    /// <summary>
    /// Example: charge 3042 reads as level 3 with 42 points. Points stay separate from the level
    /// only while they are below 1000.
    /// </summary>
    const long Factor = 1000L;

    public static bool IsRod(string itemId)
        => ItemDatabase.Get(itemId)?.Kind == WeaponKind.Rod;

    // A starter rod's level comes from its data, other rods begin at 1.
    public static int StartLevel(string itemId)
        => System.Math.Clamp(FishingData.Rod(itemId)?.StartLevel ?? 1, 1, FishingData.MaxRodLevel);

    // Charge 0 is an untouched item, which reads as the rod's start level.
    public static int Level(string itemId, long charge)
        => charge <= 0 ? StartLevel(itemId)
            : System.Math.Clamp((int)(charge / Factor), 1, FishingData.MaxRodLevel);
    public static int Points(long charge) => charge <= 0 ? 0 : (int)(charge % Factor);
    /// <summary>
    /// Negative points are packed as 0.
    /// </summary>
    public static long Pack(int level, int points) => level * Factor + System.Math.Max(0, points);
    public static int MaxPoints(int level) => FishingData.Level(level).Points;
    public static bool IsFull(string itemId, long charge)
        => Points(charge) >= MaxPoints(Level(itemId, charge));

    public static EquippedItem? WornRod(Equipment equipment)
    {
        EquippedItem? item = equipment.GetItem(ItemSlot.Weapon);
        return item != null && IsRod(item.Id) ? item : null;
    }

    public static bool RollPoint(string itemId, ref long charge, IRandom rng)
    {
        int level = Level(itemId, charge);
        int points = Points(charge);
        // A full rod gains nothing and its charge is left unchanged.
        if (points >= MaxPoints(level)) return false;
        if (rng.Next() * 100f >= FishingData.Level(level).PointChance) return false;
        charge = Pack(level, points + 1);
        return true;
    }

    // Cooldowns are the caller's business.
    public static RodUpgradeResult Upgrade(Equipment equipment, IRandom rng, out int newLevel)
    {
        newLevel = 0;
        EquippedItem? item = WornRod(equipment);
        if (item == null) return RodUpgradeResult.NoRod;
        int level = Level(item.Id, item.Charge);
        newLevel = level;
        if (level >= FishingData.MaxRodLevel) return RodUpgradeResult.MaxLevel;
        int points = Points(item.Charge);
        // Points must reach the level's maximum before an upgrade roll happens, so a failed check
        // leaves the charge untouched.
        if (points < MaxPoints(level)) return RodUpgradeResult.NotFull;
        if (rng.Next() * 100f < FishingData.Level(level).UpgradeChance)
        {
            newLevel = level + 1;
            // A successful upgrade starts the new level at zero points.
            equipment.SetCharge(ItemSlot.Weapon, Pack(newLevel, 0));
            return RodUpgradeResult.Success;
        }
        // Example: 50 points with FailPointLoss 15 gives Ceiling(7.5) = 8, so the rod keeps its
        // level with 42 points.
        int loss = (int)System.Math.Ceiling(points * FishingData.File.FailPointLoss / 100f);
        equipment.SetCharge(ItemSlot.Weapon, Pack(level, points - loss));
        return RodUpgradeResult.Failed;
    }

    /// <summary>
    /// Success, Failed and any other value map to an empty string.
    /// </summary>
    public static string Code(RodUpgradeResult result) => result switch
    {
        RodUpgradeResult.NoRod => "rod_none",
        RodUpgradeResult.NotFull => "rod_not_full",
        RodUpgradeResult.MaxLevel => "rod_max",
        _ => ""
    };
}
