namespace Obverio.Shared;

/// <summary>
/// The bestiary's clock. One "hunt" day is a fixed 24 hours counted in Unix
/// time rather than in a dawn clock — the day edge is a number every device
/// and every restart agrees on without any phase field. The server clock is
/// authoritative; tests pin <see cref="BestiaryRules.Clock"/>.
/// </summary>
public static class BestiaryRules
{
    /// <summary>
    /// Fallback when the data file names no tiers: the game's prestige/badge
    /// language (`PRESTIGE_TIER_*`) already named these four.
    /// </summary>
    private static readonly TierDto[] DefaultTiers =
    [
        new() { Id = "Copper", NameKey = "PRESTIGE_TIER_COPPER", Order = 1 },
        new() { Id = "Silver", NameKey = "PRESTIGE_TIER_SILVER", Order = 2 },
        new() { Id = "Gold", NameKey = "PRESTIGE_TIER_GOLD", Order = 3 },
        new() { Id = "Platinum", NameKey = "PRESTIGE_TIER_PLATINUM", Order = 4 },
    ];

    /// <summary>The card item's id prefix: `card_` + monster id.</summary>
    public const string CardPrefix = "card_";

    /// <summary>
    /// Upper bound on bestiary points for one monster; the point arithmetic lives outside these
    /// rules, so only the limit is set here.
    /// </summary>
    public const int MaxPoints = 100_000_000;

    public const string CodeCardOk = "bestiary_card_ok";
    public const string CodeTeleportOk = "bestiary_teleport_ok";
    public const string CodeNoMonster = "bestiary_no_monster";

    /// <summary>
    /// Loaded lazily on first access; Reload nulls it and Override replaces it, so the next read
    /// sees the new file.
    /// </summary>
    private static BestiaryFile? _data;
    private static BestiaryFile Data => _data ??= DataFiles.Read<BestiaryFile>("bestiary.json");

    /// <summary>Re-read the file (hot design reload); the next access refills.</summary>
    public static void Reload() => _data = null;

    /// <summary>Tests/simulation pin their own file.</summary>
    public static void Override(BestiaryFile file) => _data = file;

    /// <summary>
    /// Unix time in <b>day</b> units, the hunt's clock. Replaceable so tests
    /// pin a day.
    /// </summary>
    public static Func<long>? Clock { get; set; }

    /// <summary>
    /// A file with no settings block gets the DTO defaults instead of null.
    /// </summary>
    public static BestiarySettingsDto Settings => Data.Settings ?? new();

    /// <summary>Tiers in their configured order (falls back to the four named ones).</summary>
    public static IReadOnlyList<TierDto> Tiers =>
        Data.Tiers.Count > 0 ? Data.Tiers.OrderBy(t => t.Order).ToList() : DefaultTiers;

    /// <summary>Today's hunt day: the pinned clock, or real time.</summary>
    public static long Today()
    {
        // Integer division floors to whole days, so the day edge is midnight UTC for every caller.
        // Example: 172800 seconds is day 2.
        return Clock?.Invoke() ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 86400;
    }

    /// <summary>The row that governs <paramref name="rank"/> (highest row not above it).</summary>
    public static BestiaryRankDto RowFor(int rank)
    {
        // Clamped first so an out-of-range rank still lands on a configured row.
        rank = MonsterRank.Clamp(rank);
        // With no row at or below the rank, an empty row for that rank is returned, so callers
        // never see null.
        return Data.Ranks.Where(r => r.Rank <= rank).OrderByDescending(r => r.Rank).FirstOrDefault()
               ?? new BestiaryRankDto { Rank = rank };
    }

    /// <summary>
    /// A null monster is treated as rank 1.
    /// </summary>
    public static BestiaryRankDto RowFor(MonsterInfo? info) => RowFor(info?.Rank ?? 1);

    /// <summary>Released monsters in encyclopedia order: number then id (the browser's base order).</summary>
    public static List<MonsterInfo> AllMonsters() =>
        MonsterData.All.Where(m => m.Released).OrderBy(m => m.No).ThenBy(m => m.Id, StringComparer.Ordinal).ToList();

    /// <summary>Stage for points — the unlock function both sides share.</summary>
    public static int Stage(int points, MonsterInfo info)
    {
        // Thresholds are checked from highest to lowest, so the first one met wins. They are
        // assumed to ascend in the data; if they do not, a stage can be skipped.
        var r = RowFor(info);
        return points >= r.TeleportKills ? 4
             : points >= r.DropKills ? 3
             : points >= r.PlaceKills ? 2
             : points >= r.ImageKills ? 1 : 0;
    }

    /// <summary>
    /// The next reward's threshold for those points (progress-bar fill and
    /// "kills to go" wording); the teleport threshold once the drop is unlocked.
    /// </summary>
    public static int NextGoal(int points, MonsterInfo info)
    {
        // Once the drop threshold is met this keeps returning the teleport threshold, even after
        // it has been passed.
        var r = RowFor(info);
        return points < r.ImageKills ? r.ImageKills
             : points < r.PlaceKills ? r.PlaceKills
             : points < r.DropKills ? r.DropKills
             : r.TeleportKills;
    }

    /// <summary>The tier id for a stage: "" for none, capped at the last tier.</summary>
    public static string TierOf(int stage) => stage <= 0 ? "" : Tiers[Math.Min(stage, Tiers.Count) - 1].Id;

    /// <summary>
    /// Does this kill count at all: the feature is on, the monster is released,
    /// not excluded, not summoned, and within `max_level_above`.
    /// </summary>
    public static bool Counts(MonsterInfo? info, int playerLevel, bool summoned)
    {
        // Summoned kills and unreleased monsters never count, whatever their level.
        if (!Settings.Enabled || info is null || summoned || !info.Released) return false;
        if (Data.Excluded.Contains(info.Id)) return false;
        int above = Settings.MaxLevelAbove;
        // A non-positive max_level_above turns the level check off. Example: with a cap of 10, a
        // level 40 player earns points from level 30 but not from level 29.
        return above <= 0 || playerLevel - info.Level <= above;
    }

    /// <summary>Does this kill reward a card: rank within the cap, every reward unlocked, and the kill count on the card cycle.</summary>
    public static bool CardDue(MonsterInfo? info, int kills, int points) =>
        Settings.Enabled
        && info is not null
        && info.Rank <= Settings.CardMaxRank
        && RowFor(info) is { CardEvery: > 0 } row
        && points >= row.TeleportKills
        && kills % row.CardEvery == 0;

    /// <summary>
    /// Must stay the inverse of MonsterOfCard: the prefix followed by the raw monster id.
    /// </summary>
    public static string CardId(string monsterId) => CardPrefix + monsterId;

    /// <summary>
    /// The prefix is matched ordinally; anything after it is looked up as a monster id.
    /// </summary>
    public static MonsterInfo? MonsterOfCard(string? itemId) =>
        itemId is not null && itemId.StartsWith(CardPrefix, StringComparison.Ordinal)
            ? MonsterData.Get(itemId[CardPrefix.Length..])
            : null;

    /// <summary>Spend one card: the monster gains points, the card leaves the bag.</summary>
    public static BestiaryResult UseCard(CharacterSheet sheet, int index)
    {
        if (!Settings.Enabled) return BestiaryResult.Off;
        // 180 is the bag size used throughout these rules; an index outside it is treated as an
        // empty slot.
        ItemStack? stack = index >= 0 && index < Inventory.Size ? sheet.Inventory[index] : null;
        if (stack is null || ItemDatabase.Get(stack.ItemId) is not { Use: ItemUse.BestiaryCard })
            return BestiaryResult.NotACard;
        var info = MonsterOfCard(stack.ItemId);
        if (info is null) return BestiaryResult.UnknownMonster;
        // Checked before the card is removed, so a refused card stays in the bag.
        if (info.Rank > Settings.CardMaxRank) return BestiaryResult.RankTooHigh;
        // The card leaves the bag before points are added; nothing between the two can fail.
        sheet.Inventory.RemoveOne(index);
        sheet.Bestiary.AddBonus(info.Id, Settings.CardPoints);
        return BestiaryResult.Ok;
    }

    /// <summary>
    /// Ok and unlisted results map to "", so callers send no message for them.
    /// </summary>
    public static string Code(BestiaryResult result) => result switch
    {
        BestiaryResult.Off => "bestiary_off",
        BestiaryResult.NotACard => "bestiary_not_card",
        BestiaryResult.UnknownMonster => "bestiary_unknown",
        BestiaryResult.RankTooHigh => "bestiary_rank",
        BestiaryResult.NotUnlocked => "bestiary_locked",
        BestiaryResult.UsedUp => "bestiary_used_up",
        BestiaryResult.Busy => "bestiary_busy",
        _ => string.Empty,
    };

    /// <summary>Server-side gate for the charm's teleport: returns <see cref="BestiaryResult.Ok"/> when it may run.</summary>
    public static BestiaryResult CheckTeleport(BestiaryBook book, MonsterInfo? info)
    {
        if (!Settings.Enabled) return BestiaryResult.Off;
        if (info is null) return BestiaryResult.UnknownMonster;
        if (Stage(book.Points(info.Id), info) < 4) return BestiaryResult.NotUnlocked;
        int cap = Settings.TeleportPerDay;
        // A daily cap of zero or less means unlimited teleports.
        return cap > 0 && book.UsedToday(Today()) >= cap ? BestiaryResult.UsedUp : BestiaryResult.Ok;
    }
}
