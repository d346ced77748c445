namespace Obverio.Shared;

/// <summary>
/// Tunable combat coefficients, read from combat.json and reloadable at runtime. Omitted keys
/// keep these defaults.
/// <para>
/// <see cref="MagicMeleePercent"/> is the flat slice of <see cref="CharacterStats.EquipMagic"/>
/// added to hits that are not spells; spells scale the same points by intelligence through
/// <see cref="MagicPercentPerIntelligence"/> and <see cref="MagicIntelligenceCapPercent"/>.
/// Every value read from the file is clamped by <see cref="CombatConfig"/> so a typo can never
/// set a coefficient high enough to break damage entirely.
/// </para>
/// </summary>
public sealed class CombatFile
{
    /// <summary>Flat share of <see cref="CharacterStats.EquipMagic"/> added to ordinary melee damage, as a whole percent (10 = 10%).</summary>
    public int MagicMeleePercent { get; set; } = 25;

    /// <summary>Intelligence-driven bonus coefficient against the same hits' equip magic, as a whole percent per point of intelligence (3 = 3%).</summary>
    public double MagicPercentPerIntelligence { get; set; } = 2;

    /// <summary>Cap on the intelligence-driven bonus above, as a whole percent (400 = 400%).</summary>
    public int MagicIntelligenceCapPercent { get; set; } = 200;

    /// <summary>Server-wide ceiling on total incoming-damage defense buff from skills, as a whole percent (90 = 90%).</summary>
    public int MaxDefenseBuffPercent { get; set; } = 90;

    /// <summary>Monster rank scaling of hp, as a whole percent (50 = 50%).</summary>
    public double RankHpPercent { get; set; } = 50;
    /// <summary>
    /// Rank attack scaling as a whole percent (20 = 20%).
    /// </summary>
    public double RankAttackPercent { get; set; } = 20;
    /// <summary>
    /// Rank defense is a flat amount per level, not a percent.
    /// </summary>
    public double RankDefensePerLevel { get; set; } = 0.6;
}

/// <summary>Process-wide lookup of <see cref="CombatFile"/>, reloadable at runtime.</summary>
public static class CombatConfig
{
    /// <summary>
    /// Null means not yet loaded, or cleared by Reload.
    /// </summary>
    private static CombatFile? _data;

    /// <summary>
    /// The file is read lazily on the first access after startup or a Reload.
    /// </summary>
    private static CombatFile Data => _data ??= DataFiles.Read<CombatFile>("combat.json");

    /// <summary>Forces the next access to re-read the file (ops reload).</summary>
    public static void Reload() => _data = null;

    /// <summary>
    /// Replaces the file values in-process. A later Reload discards the override and re-reads the
    /// file.
    /// </summary>
    public static void Override(CombatFile data) => _data = data;

    /// <summary>Flat share of <see cref="CharacterStats.EquipMagic"/>, capped at 500% so a bad config value can't make magic gear the entire damage model. Missing or omitted from a file: <c>0.25</c>.</summary>
    public static float MagicMeleeShare => Math.Clamp(Data.MagicMeleePercent, 0, 500) / 100f;

    /// <summary>Intelligence bonus per point, capped at 100% per point. Missing or omitted from a file: <c>0.02</c>.</summary>
    public static float MagicPerIntelligence => (float)Math.Clamp(Data.MagicPercentPerIntelligence, 0.0, 100.0) / 100f;

    /// <summary>Cap on the intelligence bonus above, as a fraction, clamped to 0..10 (1000%). Missing or omitted from a file: <c>2.0</c>.</summary>
    public static float MagicIntelligenceCap => Math.Clamp(Data.MagicIntelligenceCapPercent, 0, 1000) / 100f;

    /// <summary>Server-wide defense buff ceiling from combat skills, as a fraction clamped to 0..0.95. Missing or omitted from a file: <c>0.90</c>.</summary>
    public static float MaxDefenseBuff => Math.Clamp(Data.MaxDefenseBuffPercent, 0, 95) / 100f;

    /// <summary>Monster rank scaling of hp, as a fraction clamped to 0..10. Missing or omitted from a file: <c>0.5</c>.</summary>
    public static float RankHpShare => (float)Math.Clamp(Data.RankHpPercent, 0.0, 1000.0) / 100f;
    /// <summary>
    /// Same clamp as the hp share: 20 reads as 0.2.
    /// </summary>
    public static float RankAttackShare => (float)Math.Clamp(Data.RankAttackPercent, 0.0, 1000.0) / 100f;

    /// <summary>Flat defense per level for monster rank scaling, clamped to 0..100 (see <see cref="CombatFile.RankDefensePerLevel"/>).</summary>
    public static float RankDefensePerLevel => (float)Math.Clamp(Data.RankDefensePerLevel, 0.0, 100.0);
}
