// Rolls the drops of one monster kill into a LootDrop list:
//   1) gold (double-gold chance)
//   2) each of the <drops> by its chance, gated by the recipients' level window
//   3) on comet kills, a skill book bundle and a pouch roll.

namespace Obverio.Shared.Combat;

/// <summary>
/// A gate with default bounds at source level 30 allows players 21 to 45, since the monster may be
/// up to 9 levels above the player and up to 15 below.
/// </summary>
public sealed record LootGate(int SourceLevel, int? MaxAbove = null, int? MaxBelow = null, int MinPlayerLevel = 0)
{
    public bool Allows(int playerLevel) => playerLevel >= MinPlayerLevel && LootRules.InWindow(SourceLevel, playerLevel, MaxAbove, MaxBelow);
}

public static class LootRules
{
    public const float DefaultDropFactor = 0.1f;  // Drop rate adjustment
    public const float DefaultGoldFactor = 1f;    // Gold penalty adjustment
    public const int LevelAbove = 9, LevelBelow = 15;
    public const float BookChance = 0.8f;
    public const float BookChanceDoubleDrop = 1f;
    public const float DoubleDropBoost = 2f;
    public const int RollMax = 100;

    public const string StonePouchItemId = "rune_pouch";
    public const float PouchChance = 0.6f;

    /// <summary>
    /// A null bound falls back to LevelAbove or LevelBelow.
    /// </summary>
    public static bool InWindow(int monsterLevel, int playerLevel, int? above = null, int? below = null)
        => monsterLevel - playerLevel <= (above ?? LevelAbove) && playerLevel - monsterLevel <= (below ?? LevelBelow);

    public static bool IsBook(string itemId) => itemId == "gear:skillbook" || itemId == "skillbook_bundle" || SkillLevels.ItemFor(itemId) is not null;
    /// <summary>
    /// A boost at or above DoubleDropBoost makes the comet pouch and book rolls certain.
    /// </summary>
    public static float CometPouchChance(float boostFactor) => boostFactor >= DoubleDropBoost ? 1f : PouchChance;
    public static float CometBookChance(float boostFactor) => boostFactor >= DoubleDropBoost ? 1f : BookChance;

    // One winner among participants; the tied best rolls are re-rolled for up to 20 rounds.
    // A single participant returns 0 without a roll.
    public static (int winner, int[] rolls) RollOff(int participants, IRandom rng)
    {
        // The array has at least one slot, so 0 or 1 participants get winner 0 with a roll of 0.
        var rolls = new int[Math.Max(1, participants)];
        if (participants <= 1) return (0, rolls);
        var tied = Enumerable.Range(0, participants).ToList();
        // Only tied players re-roll each round, and a tie left after 20 rounds goes to the lowest
        // index.
        for (var round = 0; round < 20 && tied.Count > 1; round++)
        {
            foreach (var index in tied) rolls[index] = rng.Range(1, RollMax);
            var best = tied.Max(index => rolls[index]);
            tied = tied.Where(index => rolls[index] == best).ToList();
        }
        return (tied[0], rolls);
    }

    // sourceLevel/recipientLevels: drops are gated by the level window of the recipients.
    public static List<LootDrop> Roll(MonsterInfo info, float doubleGoldChance, float doubleDropChance, IRandom rng, float dropFactor = 1f, float chanceScale = 1f, int sourceLevel = 0, IReadOnlyList<int>? recipientLevels = null, bool comet = false, bool global = false)
    {
        var drops = new List<LootDrop>();
        // The clamp means scale can only lower gold and drop chances, so gold 80 at scale 0.5
        // becomes 40.
        var scale = Math.Clamp(chanceScale, 0f, 1f);  // Scales gold and percentage drops.
        var gold = rng.Range(info.GoldMin, info.GoldMax);
        gold = scale < 1f ? (int)MathF.Round(gold * scale) : gold;
        // GoldFactor applies only to non-comet kills.
        if (!comet && GoldFactor != 1f) gold = (int)MathF.Round(gold * GoldFactor);
        drops.Add(new LootDrop(null, CombatRules.Chance(doubleGoldChance, rng) ? gold * 2 : gold));
        // ChanceOf caps the chance at 1 before the scale is applied, so each chance stays within 0
        // to 1.
        var catalog = info.Drops.Select(drop => (drop, chance: ChanceOf(drop, comet, dropFactor) * scale, minPlayerLevel: 0)).ToList();
        // Global rules ignore scale and the DropFactor property: the chance is rule.Chance times
        // dropFactor (at least 1), capped at 1.
        if (global && recipientLevels is not null) catalog.AddRange(GlobalLoot.Active.Select(rule => (new DropEntry(rule.Item, rule.Chance, rule.Min, rule.Max, 0, 0, rule.MaxAbove, rule.MaxBelow), Math.Min(1f, rule.Chance * Math.Max(1f, dropFactor)), rule.MinLevel)));
        foreach (var (drop, chance, minPlayerLevel) in catalog)
        {
            LootGate? gate = null;
            // Without a positive source level and recipient levels, no gate is made and every
            // entry gets rolled.
            if (sourceLevel > 0 && recipientLevels is not null)
            {
                gate = new LootGate(sourceLevel, drop.MaxAbove, drop.MaxBelow, minPlayerLevel);
                if (!recipientLevels.Any(gate.Allows)) continue;
            }
            // A roll at or above the chance skips the entry.
            if (rng.Next() >= chance) continue;
            var itemId = ItemDatabase.ResolveAny(drop.ItemId, rng);
            if (itemId is null) continue;
            var count = rng.Range(drop.MinCount, drop.MaxCount);
            var dropMultiplier = CombatRules.Chance(doubleDropChance, rng) ? 2 : 1;
            var item = ItemDatabase.Get(itemId);
            // Items with a slot become single drops, each with its own bonus and plus rolls, so
            // count 2 doubled gives four drops.
            if (item is not null && item.Slot is not ItemSlot.None)
                for (var i = 0; i < dropMultiplier * count; i++) drops.Add(new LootDrop(itemId, 1, ItemBonusDatabase.Roll(item.Slot, rng), drop.RollPlus(rng), gate));
            else
                drops.Add(new LootDrop(itemId, count * dropMultiplier, null, 0, gate));
        }
        // The comet book and the pouch use the default level window, not the bounds of a drop
        // entry.
        if (comet && sourceLevel > 0 && recipientLevels is not null && CometGuaranteedBook(sourceLevel, recipientLevels, dropFactor, rng) is { } book) drops.Add(book);
        var pouchGate = new LootGate(sourceLevel, MinPlayerLevel: 0);
        if (comet && sourceLevel > 0 && recipientLevels is not null && ItemDatabase.Get(StonePouchItemId) is not null && recipientLevels.Any(pouchGate.Allows) && rng.Next() < CometPouchChance(dropFactor))
            drops.Add(new LootDrop(StonePouchItemId, 1, null, 0, pouchGate));
        return drops;
    }

    public static float DropFactor { get; set; } = DefaultDropFactor;
    public static float GoldFactor { get; set; } = DefaultGoldFactor;

    private static float ChanceOf(DropEntry drop, bool comet, float dropFactor)
        => Math.Min(1f, drop.Chance * DropFactor * Math.Max(1f, dropFactor));  // <drop_factor> raises only the percentage roll.

    private static LootDrop? CometGuaranteedBook(int sourceLevel, IReadOnlyList<int> recipientLevels, float dropFactor, IRandom rng)
    {
        var gate = new LootGate(sourceLevel);
        // Returns null when no recipient fits the window or the roll fails, and a missing bundle
        // item also yields null.
        if (!recipientLevels.Any(gate.Allows) || rng.Next() >= CometBookChance(dropFactor)) return null;
        return ItemDatabase.Get("skillbook_bundle") is null ? null : new LootDrop("skillbook_bundle", 1, null, 0, gate);
    }
}
