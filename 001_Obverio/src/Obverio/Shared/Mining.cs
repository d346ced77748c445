
namespace Obverio.Shared;

/// <summary>What one roll on the vein did: "" when there is nothing to say.</summary>
public readonly record struct MineAttempt(
    MineOutcome Outcome, string Ore = "", int Amount = 0, bool Point = false);

/// <summary>Per-hit rules of mining: the pickaxe is measured by the work it
/// comes through. A point of mastery is gained even on a miss - hitting the
/// stone is the learning.</summary>
public static class MiningRules
{
    public static MineBegin Begin(int heroLevel, Equipment equipment)
    {
        // The level check comes first, so a low hero is told about the level even with no pickaxe.
        if (heroLevel < Mining.MinLevel) return MineBegin.LowLevel;
        // Only a pickaxe worn counts.
        if (PickaxeMastery.Worn(equipment) == null) return MineBegin.NoPickaxe;
        return MineBegin.Ok;
    }

    /// <summary>The chance the current hit would land, as the block beside the
    /// vein draws it. Only a pickaxe worn counts.</summary>
    public static float ChanceFor(MiningBook book, Equipment equipment)
    {
        var pickaxe = PickaxeMastery.Worn(equipment);
        // Without a pickaxe the pickaxe level counts as zero, and the chance rests on rank alone.
        return Mining.Chance(book.Rank, pickaxe == null ? 0 : PickaxeMastery.Level(pickaxe.Charge));
    }

    public static MineAttempt Resolve(
        MiningBook book, Equipment equipment, Inventory inventory, VeinDto? vein, IRandom rng)
    {
        // No pickaxe worn: no mastery point either - the hit did not go down
        // against the stone.
        if (PickaxeMastery.Worn(equipment) == null) return new MineAttempt(MineOutcome.NoPickaxe);
        var chance = ChanceFor(book, equipment);
        // The point is added before the roll, so a miss teaches as much as a hit.
        var point = PickaxeMastery.AddPoint(equipment);
        // The roll is on a 0..100 scale against the chance; with a chance of 30, a draw of 0.25
        // lands and 0.31 misses. A missing vein is a miss, but the mastery point is still counted.
        if (vein == null || rng.Next() * 100f >= chance) return new MineAttempt(MineOutcome.Miss, Point: point);

        // At least one ore per strike, even if the file asks for zero or less.
        var want = Math.Max(1, Mining.File.OreAmount);
        // Add returns what did not fit: with 3 wanted and room for 1, left is 2.
        var left = inventory.Add(vein.Ore, want);
        if (left > 0)
        {
            // The strike goes in whole or not at all: what did fit of it is
            // taken back out.
            if (left < want) inventory.RemoveItems(vein.Ore, want - left);
            return new MineAttempt(MineOutcome.Full, Point: point);
        }
        // Only a strike that fit whole reports the ore and amount.
        return new MineAttempt(MineOutcome.Ore, vein.Ore, want, point);
    }

    /// <summary>The message key of a refused start: "" when the hit may go
    /// down against the stone.</summary>
    public static string Code(MineBegin result) => result switch
    {
        MineBegin.LowLevel => "mine_level",
        MineBegin.NoPickaxe => "mine_no_pickaxe",
        _ => ""
    };
}
