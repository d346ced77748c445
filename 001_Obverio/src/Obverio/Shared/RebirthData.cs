/*
 * Loads rebirth settings from rebirth.json and clamps them to fixed ranges. Check applies those
 * settings to gate a rebirth, and Perform starts one through the character's stats. Respec
 * consumes a respec item to refund extra spent points. ScaleLoot and KeepDrop shrink loot for
 * characters whose loot factor is below 1, and Code turns results into message codes.
 */
namespace Obverio.Shared;

public sealed class RebirthFile
{
    public bool Enabled { get; set; } = true;
    public int MinLevel { get; set; } = 75;
    public int ResetLevel { get; set; } = 1;
    public int AttackPercent { get; set; } = 15;
    public int LifestealPercent { get; set; } = 5;
    public int DefensePercent { get; set; } = 5;
    public int BonusHp { get; set; } = 1000;
    public int AttackSpeedPercent { get; set; } = 5;
    public int CastSpeedPercent { get; set; } = 5;
    public string Rank { get; set; } = "rebirth";
    public int MalusUntilLevel { get; set; } = 75;
    public int ExpMalusPercent { get; set; } = 50;
    public int LootMalusPercent { get; set; } = 50;
    public int ExtraPointEveryLevels { get; set; } = 5;
    public int ExtraPointsPerStep { get; set; } = 1;
    public bool LevelStatPoints { get; set; } = false;
    public bool QuestRequired { get; set; } = false;
    public string QuestId { get; set; } = "rebirth_quest";
    public bool NpcRequired { get; set; } = false;
}

public static class RebirthConfig
{
    private static RebirthFile _data;
    private static RebirthFile Data => _data ??= DataFiles.Read<RebirthFile>("rebirth.json");
    public static void Reload() => _data = null;
    public static void Override(RebirthFile data) => _data = data;
    public static bool Enabled => Data.Enabled;
    public static int MinLevel => Math.Clamp(Data.MinLevel, 1, ExpTable.MaxLevel);
    /// <summary>
    /// Kept below MinLevel so that a rebirth always drops the character under the threshold:
    /// MinLevel 75 allows at most 74, and MinLevel 1 forces 0.
    /// </summary>
    public static int ResetLevel => Math.Clamp(Data.ResetLevel, 0, Math.Max(0, MinLevel - 1));
    public static int AttackPercent => Math.Clamp(Data.AttackPercent, 0, 1000);
    public static int LifestealPercent => Math.Clamp(Data.LifestealPercent, 0, 100);
    public static int DefensePercent => Math.Clamp(Data.DefensePercent, 0, 1000);
    public static int BonusHp => Math.Clamp(Data.BonusHp, 0, 1000000);
    public static int AttackSpeedPercent => Math.Clamp(Data.AttackSpeedPercent, 0, 100);
    public static int CastSpeedPercent => Math.Clamp(Data.CastSpeedPercent, 0, 100);
    /// <summary>
    /// A blank rank id falls back to "rebirth".
    /// </summary>
    public static string Rank => string.IsNullOrWhiteSpace(Data.Rank) ? "rebirth" : Data.Rank.Trim();
    public static int MalusUntilLevel => Math.Clamp(Data.MalusUntilLevel, 0, ExpTable.MaxLevel);
    public static int ExpMalusPercent => Math.Clamp(Data.ExpMalusPercent, 0, 100);
    public static int LootMalusPercent => Math.Clamp(Data.LootMalusPercent, 0, 100);
    public static int ExtraPointEveryLevels => Math.Clamp(Data.ExtraPointEveryLevels, 0, 100);
    public static int ExtraPointsPerStep => Math.Clamp(Data.ExtraPointsPerStep, 0, 100);
    public static bool LevelStatPoints => Data.LevelStatPoints;
    public static bool QuestRequired => Data.QuestRequired;
    public static string QuestId => Data.QuestId ?? "";
    public static bool NpcRequired => Data.NpcRequired;
}

public static class RebirthRules
{
    public const string CodeOk = "rebirth_ok";
    public const string CodeDisabled = "rebirth_disabled";
    public const string CodeTooLow = "rebirth_level";
    public const string CodeDone = "rebirth_done";
    public const string CodeQuest = "rebirth_quest";
    public const string CodeBusy = "rebirth_busy";
    public const string CodeRespecOk = "rebirth_respec_ok";
    public const string CodeNoItem = "rebirth_respec_item";
    public const string CodeNotReborn = "rebirth_respec_not";
    public const string CodeNothing = "rebirth_respec_none";

    public static RebirthResult Check(CharacterSheet sheet) => Check(sheet.Stats, sheet.Quests);

    /// <summary>
    /// Checks run in a fixed order and the first one that fails decides the result, so a disabled
    /// feature is reported before level or quest problems.
    /// </summary>
    public static RebirthResult Check(CharacterStats stats, QuestLog quests)
    {
        if (!RebirthConfig.Enabled) return RebirthResult.Disabled;
        if (stats.Reborn) return RebirthResult.AlreadyReborn;
        if (stats.Level < RebirthConfig.MinLevel) return RebirthResult.TooLow;
        if (!QuestDone(quests)) return RebirthResult.QuestMissing;
        return RebirthResult.Ok;
    }

    /// <summary>
    /// When a quest is required but QuestId is empty, this can never pass.
    /// </summary>
    public static bool QuestDone(QuestLog quests) =>
        !RebirthConfig.QuestRequired || (RebirthConfig.QuestId.Length > 0 && quests.DoneIds.Contains(RebirthConfig.QuestId));

    public static RebirthResult Perform(CharacterSheet sheet, long now) => Perform(sheet.Stats, sheet.Quests, now);

    /// <summary>
    /// Check runs again here, so callers don't have to call it first. A false from BeginRebirth
    /// becomes Busy.
    /// </summary>
    public static RebirthResult Perform(CharacterStats stats, QuestLog quests, long now)
    {
        var check = Check(stats, quests);
        if (check != RebirthResult.Ok) return check;
        return stats.BeginRebirth(RebirthConfig.ResetLevel, now) ? RebirthResult.Ok : RebirthResult.Busy;
    }

    public static RebirthResult Respec(CharacterSheet sheet, int index) => Respec(sheet.Stats, sheet.Inventory, index);

    /// <summary>
    /// The item is removed only after every check passes. An index outside the inventory counts as
    /// no item.
    /// </summary>
    public static RebirthResult Respec(CharacterStats stats, Inventory inventory, int index)
    {
        if (!stats.Reborn) return RebirthResult.NotReborn;
        var item = index >= 0 && index < Inventory.Size ? inventory[index] : null;
        var def = item != null ? ItemDatabase.Get(item.ItemId) : null;
        if (def == null || def.Use != ItemUse.RebirthRespec) return RebirthResult.NoItem;
        if (stats.ExtraSpentPoints <= 0) return RebirthResult.NothingToRefund;
        inventory.RemoveOne(index);
        stats.RefundExtraPoints();
        return RebirthResult.Ok;
    }

    /// <summary>
    /// Rounds with the default to-even rule: with factor 0.5, 7 gives 3.5, which rounds to 4, and 5
    /// gives 2.5, which rounds to 2.
    /// </summary>
    public static int ScaleLoot(int amount, CharacterStats stats)
    {
        float f = stats.RebirthLootFactor;
        return f >= 1f || amount <= 0 ? amount : (int)Math.Round((double)amount * f);
    }

    public static bool KeepDrop(CharacterStats stats, IRandom rng)
    {
        float f = stats.RebirthLootFactor;
        // Keeps a drop with probability f; a factor of 1 or more always keeps it.
        return f >= 1f || rng.Next() < f;
    }

    /// <summary>
    /// Ok maps to an empty string rather than CodeOk; results not listed here get CodeNothing.
    /// </summary>
    public static string Code(RebirthResult result) => result switch
    {
        RebirthResult.Ok => "",
        RebirthResult.Disabled => CodeDisabled,
        RebirthResult.TooLow => CodeTooLow,
        RebirthResult.AlreadyReborn => CodeDone,
        RebirthResult.QuestMissing => CodeQuest,
        RebirthResult.NoItem => CodeNoItem,
        RebirthResult.NotReborn => CodeNotReborn,
        _ => CodeNothing,
    };
}
