using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Obverio.Shared;

/// <summary>
/// One skill's values at one rank. A column left empty is not scaled by this row.
/// </summary>
public sealed class SkillRankDto
{
    public int Rank { get; set; } = 1;

    public float? Attack { get; set; }
    public float? Defense { get; set; }
    public float? AttackSpeed { get; set; }
    public float? MoveSpeed { get; set; }
    public float? Vulnerability { get; set; }
    public float? StunChance { get; set; }
    public float? Seconds { get; set; }
    public float? Cooldown { get; set; }
    public float? SpCost { get; set; }
}

/// <summary>
/// What a skill is worth at each of its levels.
///
/// Scaling for a skill is its own set of rows; the columns left empty, or the whole set being empty,
/// say there is no scaling and the skill keeps its catalogue numbers. Between rows a value
/// straight-lines, beyond the first and last it holds, so a written row is what its level shows.
/// </summary>
public sealed class SkillRanks
{
    public static readonly SkillRanks Empty = new([]);

    public SkillRanks(IEnumerable<SkillRankDto> rows)
    {
        // Null rows are dropped and the rest sorted by rank, which At relies on to find the
        // nearest rows.
        Rows = (rows ?? [])
            .Where(row => row != null)
            .OrderBy(row => row.Rank)
            .ToArray();
    }

    public SkillRankDto[] Rows { get; }
    public bool IsEmpty => Rows.Length == 0;

    /// <summary>Whether any rank scales a column at all — without one the skill keeps its own numbers.</summary>
    public bool Has(SkillRankValue value) => Rows.Any(row => Pick(row, value).HasValue);

    /// <summary>The value at a rank, or null when no row gives that column one.</summary>
    public float? At(SkillRankValue value, int rank)
    {
        (int Rank, float Value)? below = null;
        (int Rank, float Value)? above = null;
        foreach (var row in Rows)
        {
            if (Pick(row, value) is not { } v) continue;
            // Rows are sorted by rank, so the last row at or below wins and only the first row
            // above is kept.
            if (row.Rank <= rank) below = (row.Rank, v);
            else above ??= (row.Rank, v);
        }
        if (below is { } lo && above is { } hi)
        {
            // Straight-line blend between the nearest rows that set this column: rows 1 at 10 and
            // 5 at 30 give 20 at rank 3.
            var t = (float)(rank - lo.Rank) / (hi.Rank - lo.Rank);
            return lo.Value + (hi.Value - lo.Value) * t;
        }
        // Outside the written rows the nearest end holds; null when no row sets the column.
        return below?.Value ?? above?.Value;
    }

    /// <summary>
    /// Any value not listed reads the SP cost column.
    /// </summary>
    private static float? Pick(SkillRankDto row, SkillRankValue value) => value switch
    {
        SkillRankValue.Attack => row.Attack,
        SkillRankValue.Defense => row.Defense,
        SkillRankValue.AttackSpeed => row.AttackSpeed,
        SkillRankValue.MoveSpeed => row.MoveSpeed,
        SkillRankValue.Vulnerability => row.Vulnerability,
        SkillRankValue.StunChance => row.StunChance,
        SkillRankValue.Seconds => row.Seconds,
        SkillRankValue.Cooldown => row.Cooldown,
        _ => row.SpCost,
    };
}
