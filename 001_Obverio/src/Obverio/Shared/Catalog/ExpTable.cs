using System;
using System.Collections.Generic;
using System.Linq;

namespace Obverio.Shared.Catalog;

/// <summary>
/// EXP formulas read from exp.json.
/// </summary>
public static class ExpTable
{
    private static readonly ExpFile Data = DataFiles.Read<ExpFile>("exp.json");
    private static readonly int[] Percents;
    private static readonly int MinDiff;
    private static readonly int MaxDiff;

    /// <summary>
    /// Fills a dense lookup from the lowest to the highest configured gap, so Percent needs only a
    /// clamp and an index.
    /// </summary>
    static ExpTable()
    {
        // An empty relative list falls back to a single row of gap 0 at 100 percent, so every gap
        // scales EXP by 1.
        var entries = Data.Relative.Count > 0
            ? Data.Relative
            : new List<ExpFactorDto> { new() { Diff = 0, Percent = 100 } };
        MinDiff = entries.Min(entry => entry.Diff);
        MaxDiff = entries.Max(entry => entry.Diff);
        Percents = new int[MaxDiff - MinDiff + 1];
        for (var diff = MinDiff; diff <= MaxDiff; diff++)
        {
            // Each gap takes the row with the largest Diff at or below it; rows at -5 and 0 give
            // gaps -5..-1 the -5 percent. The fallback only matters if no row qualifies.
            var match = entries.Where(e => e.Diff <= diff).OrderByDescending(e => e.Diff).FirstOrDefault()
                        ?? entries.First(e => e.Diff == MinDiff);
            Percents[diff - MinDiff] = match.Percent;
        }
    }

    /// <summary>The highest level a character can reach.</summary>
    public static int MaxLevel => Math.Max(1, Data.MaxLevel);

    /// <summary>First level-up requirement.</summary>
    public static long Level0Exp => Data.Level0Exp;

    /// <summary>Maximum share of one next-level bar from a single monster.</summary>
    public static int KillCapPercent => Data.KillCapPercent;

    /// <summary>Required EXP from a level to the next; zero at the cap.</summary>
    public static long ToNext(int level)
    {
        if (level >= MaxLevel)
        {
            return 0;
        }

        // Level zero or below uses the first level-up requirement instead of the curve.
        if (level <= 0)
        {
            return Math.Max(1, Data.Level0Exp);
        }

        // Levels past the end of the curve reuse its last entry; an empty curve gives index -1 and
        // a requirement of 1.
        var index = Math.Min(level - 1, Data.Curve.Length - 1);
        return index < 0 ? 1 : Math.Max(1, Data.Curve[index]);
    }

    /// <summary>True at the level cap.</summary>
    public static bool IsMaxLevel(int level) => level >= MaxLevel;

    /// <summary>EXP percentage from a monster level gap.</summary>
    public static int Percent(int monsterLevel, int playerLevel)
    {
        // Gaps outside the configured range take the nearest end's percent.
        var diff = Math.Clamp(monsterLevel - playerLevel, MinDiff, MaxDiff);
        return Percents[diff - MinDiff];
    }

    /// <summary>Applies the EXP percentage and never returns a negative value.</summary>
    public static long Scale(long baseExp, int monsterLevel, int playerLevel)
    {
        // Multiplies before dividing so small values keep their precision; 150 EXP at 70 percent
        // gives 105.
        return Math.Max(0, baseExp) * Percent(monsterLevel, playerLevel) / 100;
    }

    /// <summary>Maximum EXP one kill can add at a level.</summary>
    public static long KillCap(int playerLevel) => ToNext(playerLevel) * Data.KillCapPercent / 100;

    /// <summary>EXP penalty fraction from the configured death range.</summary>
    public static float DeathLoss(bool here, IRandom rng)
    {
        // The city penalty is clamped on its own; the field range is forced into 0..100 with max
        // never below min.
        var min = Math.Clamp(Data.DeathExpMinPercent, 0, 100);
        var max = Math.Clamp(Data.DeathExpMaxPercent, min, 100);
        var percent = here
            ? min + (max - min) * rng.Next()
            : Math.Clamp(Data.DeathExpCityPercent, 0, 100);
        // Returns a fraction; 5 percent becomes 0.05.
        return (float)(percent / 100);
    }

    /// <summary>True when the level gate allows entry.</summary>
    public static bool MeetsMinLevel(int playerLevel, int minLevel) => minLevel <= Data.FreeMinLevel || playerLevel >= minLevel;
}
