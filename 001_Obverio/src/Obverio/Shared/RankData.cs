/*
 * Reads rank settings from ranks.json, clamps each value into a fixed range, and applies them as
 * rank rules. Points map to a tier, which sets the drop bonus, the seconds needed per time point
 * and whether item loss applies. RankLimiter caps how many kill and time points a caller can grant
 * per hour. SplitPenalty spreads a penalty evenly, and RollLoss removes inventory and equipped
 * items for characters in a negative tier.
 */
namespace Obverio.Shared;

/// <summary>
/// Rows with Tier 0 are extra ranks looked up by Id. Nonzero rows are point tiers: MinPoints is a
/// lower bound for positive tiers and an upper bound for negative ones.
/// </summary>
public sealed class RankTierDto
{
    public int Tier { get; set; }
    public string Id { get; set; } = "";
    public string NameKey { get; set; } = "";
    public string Color { get; set; } = "";
    public int MinPoints { get; set; }
    public int DropPercent { get; set; }
    public int LossAnyChance { get; set; }
    public int LossAnyMin { get; set; }
    public int LossAnyMax { get; set; }
    public int LossWornChance { get; set; }
    public int LossWornCount { get; set; }
}

public sealed class RankFile
{
    public bool Enabled { get; set; } = true;
    public int MaxPoints { get; set; } = 12000;
    public int MinPoints { get; set; } = -12000;
    public int KillPoints { get; set; } = 1;
    public int BossKillPoints { get; set; } = 10;
    public int LowMonsterGap { get; set; } = 10;
    public int PositiveSecondsPerPoint { get; set; } = 120;
    public int NegativeSecondsPerPoint { get; set; } = 10;
    public int MaxKillPointsPerHour { get; set; } = 300;
    public int MaxTimePointsPerHour { get; set; } = 400;
    public int TradeSeconds { get; set; } = 60;
    public int KillPenalty { get; set; } = 800;
    public bool LossEnabled { get; set; } = false;
    public int LossMinLevel { get; set; } = 50;
    public string ProtectItem { get; set; } = "rank_protect_ring";
    public List<RankTierDto> Ranks { get; set; } = new();
}

public static class RankConfig
{
    /// <summary>
    /// Derived from _data, so Reload and Override must also clear this cache, or an old tier list
    /// would outlive the data it came from.
    /// </summary>
    private static RankFile _data;
    private static List<RankTierDto> _pointTiers;
    private static RankFile Data => _data ??= DataFiles.Read<RankFile>("ranks.json");
    public static void Reload() { _data = null; _pointTiers = null; }
    public static void Override(RankFile data) { _data = data; _pointTiers = null; }
    public static bool Enabled => Data.Enabled;
    public static int MaxPoints => Math.Clamp(Data.MaxPoints, 0, 1000000);
    public static int MinPoints => Math.Clamp(Data.MinPoints, -1000000, 0);
    public static int KillPoints => Math.Clamp(Data.KillPoints, 0, 1000);
    public static int BossKillPoints => Math.Clamp(Data.BossKillPoints, 0, 10000);
    public static int LowMonsterGap => Math.Clamp(Data.LowMonsterGap, 0, 200);
    public static int PositiveSecondsPerPoint => Math.Clamp(Data.PositiveSecondsPerPoint, 1, 86400);
    public static int NegativeSecondsPerPoint => Math.Clamp(Data.NegativeSecondsPerPoint, 1, 86400);
    public static int MaxKillPointsPerHour => Math.Clamp(Data.MaxKillPointsPerHour, 0, 100000);
    public static int MaxTimePointsPerHour => Math.Clamp(Data.MaxTimePointsPerHour, 0, 100000);
    public static int TradeSeconds => Math.Clamp(Data.TradeSeconds, 0, 3600);
    public static int KillPenalty => Math.Clamp(Data.KillPenalty, 0, 1000000);
    public static bool LossEnabled => Data.LossEnabled;
    public static int LossMinLevel => Math.Clamp(Data.LossMinLevel, 1, ExpTable.MaxLevel);
    public static string ProtectItem => Data.ProtectItem?.Trim() ?? "";
    /// <summary>
    /// A missing Ranks list reads as empty, so tier lookups return null instead of throwing.
    /// </summary>
    public static IReadOnlyList<RankTierDto> Rows => Data.Ranks ?? new();
    public static IReadOnlyList<RankTierDto> PointTiers => _pointTiers ??= Rows.Where(r => r != null && r.Tier != 0).ToList();
    public static RankTierDto Extra(string id) => string.IsNullOrEmpty(id) ? null : Rows.FirstOrDefault(r => r != null && r.Tier == 0 && r.Id == id);
}

public sealed class RankLimiter
{
    /// <summary>
    /// The window is fixed, not sliding: it opens at the first Take after the previous hour has
    /// passed and resets both counters together.
    /// </summary>
    public const double WindowSeconds = 3600;
    /// <summary>
    /// Starting at negative infinity makes the first Take always open a new window.
    /// </summary>
    private double _start = double.NegativeInfinity;
    private int _kills;
    private int _time;
    /// <summary>
    /// Kill and time points share one window but keep separate budgets. With limit 300 and 290 kill
    /// points already used, a request for 25 grants 10, and later requests grant 0 until the window
    /// resets. A non-positive amount returns 0 without touching the window.
    /// </summary>
    public int Take(bool fromKill, int amount, int limit, double now)
    {
        if (amount <= 0) return 0;
        if (now - _start >= WindowSeconds) { _start = now; _kills = 0; _time = 0; }
        int used = fromKill ? _kills : _time;
        int grant = Math.Clamp(limit - used, 0, amount);
        if (fromKill) _kills += grant; else _time += grant;
        return grant;
    }
}

public static class RankRules
{
    public sealed record LossResult(List<string> Lost, bool Protected)
    {
        public static readonly LossResult None = new(new List<string>(), false);
    }

    /// <summary>
    /// For positive points, returns the highest positive tier whose threshold has been reached. For
    /// negative points, returns the most negative tier whose threshold is at or below them.
    /// Example: with tiers 1 at 100 and 2 at 500, 600 points gives tier 2 and 50 points gives null.
    /// Rows whose MinPoints sign doesn't match their Tier sign are ignored.
    /// </summary>
    public static RankTierDto TierOf(int points)
    {
        if (!RankConfig.Enabled || points == 0) return null;
        if (points > 0)
        {
            return RankConfig.PointTiers.Where(t => t.Tier > 0 && t.MinPoints > 0 && points >= t.MinPoints)
                .OrderByDescending(t => t.Tier).FirstOrDefault();
        }
        return RankConfig.PointTiers.Where(t => t.Tier < 0 && t.MinPoints < 0 && points <= t.MinPoints)
            .OrderBy(t => t.Tier).FirstOrDefault();
    }

    /// <summary>
    /// The sign comes from the tier, not from the raw points, so points short of the first negative
    /// threshold count as neutral.
    /// </summary>
    public static int SignOf(int points) => Math.Sign(TierOf(points)?.Tier ?? 0);
    public static bool IsNegative(int points) => SignOf(points) < 0;

    public static float DropFactor(int points)
    {
        var tier = TierOf(points);
        // Only positive tiers raise drops; a DropPercent of 25 gives 1.25, and any other case
        // gives 1.
        return tier is { Tier: > 0 } ? 1f + Math.Clamp(tier.DropPercent, 0, 100) / 100f : 1f;
    }

    public static int KillPoints(MonsterInfo monster, int playerLevel)
    {
        if (!RankConfig.Enabled || monster == null) return 0;
        int gap = RankConfig.LowMonsterGap;
        // Example: with gap 10, a level 40 monster gives a level 50 player nothing, because 40 <=
        // 50 - 10.
        if (gap > 0 && monster.Level <= playerLevel - gap) return 0;
        return monster.IsBoss ? RankConfig.BossKillPoints : RankConfig.KillPoints;
    }

    public static int SecondsPerPoint(int points)
        => IsNegative(points) ? RankConfig.NegativeSecondsPerPoint : RankConfig.PositiveSecondsPerPoint;

    /// <summary>
    /// carry keeps leftover seconds between calls. With 120 seconds per point, a carry of 100 plus
    /// dt 50 gives 150, which returns 1 point and leaves 30. Calls that don't count leave carry
    /// untouched.
    /// </summary>
    public static int AccrueTime(ref double carry, double dt, int points, bool counts)
    {
        if (!RankConfig.Enabled || !counts || dt <= 0) return 0;
        carry += dt;
        int per = SecondsPerPoint(points);
        if (carry < per) return 0;
        int points_earned = (int)(carry / per);
        carry -= (double)points_earned * per;
        return points_earned;
    }

    /// <summary>
    /// The remainder goes one each to the first members: 800 over 3 gives 267, 267, 266. A member
    /// count below 1 is treated as 1.
    /// </summary>
    public static int[] SplitPenalty(int total, int members)
    {
        members = Math.Max(1, members);
        var each = new int[members];
        int baseShare = total / members;
        int rest = total - baseShare * members;
        for (int i = 0; i < members; i++) each[i] = baseShare + (i < rest ? 1 : 0);
        return each;
    }

    /// <summary>
    /// Checks run in order: loss enabled, level, then negative tier. The two chances are rolled
    /// independently. If a protect item is held, one is consumed and reported as the only loss with
    /// Protected set. Otherwise inventory losses come first, then equipment losses.
    /// </summary>
    public static LossResult RollLoss(CharacterSheet sheet, IRandom rng)
    {
        if (!RankConfig.LossEnabled || !RankConfig.Enabled) return LossResult.None;
        var stats = sheet.Stats;
        if (stats.Level < RankConfig.LossMinLevel) return LossResult.None;
        var tier = TierOf(stats.RankPoints);
        if (tier is not { Tier: < 0 }) return LossResult.None;

        bool any = CombatRules.Chance(Math.Clamp(tier.LossAnyChance, 0, 100), rng);
        bool worn = CombatRules.Chance(Math.Clamp(tier.LossWornChance, 0, 100), rng);
        if (!any && !worn) return LossResult.None;

        var lost = new List<string>();
        string protect = RankConfig.ProtectItem;
        if (protect.Length > 0 && sheet.Inventory.CountOf(protect) > 0)
        {
            sheet.Inventory.RemoveItems(protect, 1);
            lost.Add(protect);
            return new LossResult(lost, true);
        }

        if (any)
        {
            // The upper bound is raised to at least LossAnyMin, so swapped config values cannot
            // produce a reversed range.
            int count = rng.Range(Math.Max(0, tier.LossAnyMin), Math.Max(tier.LossAnyMin, tier.LossAnyMax));
            for (int i = 0; i < count; i++)
            {
                // Candidates are rebuilt on every pass so each pick sees the inventory as it is
                // after the previous removal.
                var candidates = new List<int>();
                for (int s = 0; s < Inventory.Size; s++)
                {
                    var st = sheet.Inventory[s];
                    if (st != null && Droppable(st.ItemId)) candidates.Add(s);
                }
                if (candidates.Count == 0) break;
                // Math.Min keeps the index in range even if Next returns exactly 1.
                int picked = candidates[Math.Min(candidates.Count - 1, (int)(rng.Next() * candidates.Count))];
                lost.Add(sheet.Inventory[picked].ItemId);
                sheet.Inventory.RemoveOne(picked);
            }
        }

        if (worn)
        {
            int count = Math.Max(0, tier.LossWornCount);
            for (int i = 0; i < count; i++)
            {
                var candidates = sheet.Equipment.All
                    .Where(p => Droppable(p.Value.Id)).Select(p => p.Key).OrderBy(k => k).ToList();
                if (candidates.Count == 0) break;
                var picked = candidates[Math.Min(candidates.Count - 1, (int)(rng.Next() * candidates.Count))];
                lost.Add(sheet.Equipment.Get(picked));
                sheet.Equipment.Set(picked, null);
            }
        }

        return new LossResult(lost, false);
    }

    /// <summary>
    /// Unknown item ids and NoTrade items can never be taken by RollLoss.
    /// </summary>
    private static bool Droppable(string itemId)
    {
        var def = ItemDatabase.Get(itemId);
        return def != null && !def.NoTrade;
    }
}
