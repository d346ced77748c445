using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Obverio.Shared;

/// <summary>One tier of an advancement line. Counts are per tier, never the skill's total.</summary>
public sealed class SkillTierDto
{
    public string Id { get; set; } = "";

    /// <summary>The tier's display label.</summary>
    public string Label { get; set; } = "";

    public int Count { get; set; }

    /// <summary>Whether ranks carry their within-tier number.</summary>
    public bool Numbered { get; set; } = true;

    /// <summary>Cooldown multiplier for ranks in this tier.</summary>
    public float CooldownFactor { get; set; } = 1f;
}

/// <summary>How one tier is trained, and what each rank costs.</summary>
public sealed class SkillTrainingDto
{
    public string Tier { get; set; } = "";

    public string Item { get; set; } = "book";

    /// <summary>Books needed for each rank in the tier, first rank first.</summary>
    public List<int> Books { get; set; } = [];

    public float Chance { get; set; } = 50;
    public long ExpCost { get; set; } = 20_000;
    public float WaitMinHours { get; set; } = 18;
    public float WaitMaxHours { get; set; } = 30;
}

/// <summary>Anything a skill rank asks for beyond experience.</summary>
public sealed class SkillItemDto
{
    public string Item { get; set; } = "";

    /// <summary>The item's use, such as book.</summary>
    public string Role { get; set; } = "";

    /// <summary>The skill the item trains.</summary>
    public string Skill { get; set; } = "";
}

/// <summary>
/// Advancement tiers, what one rank is worth, and how ranks are trained.
/// </summary>
public sealed class SkillLevelFile
{
    public List<SkillTierDto> Tiers { get; set; } = [];

    /// <summary>What each rank is worth; ranks past the end use the last value.</summary>
    public List<float> Power { get; set; } = [];

    /// <summary>The share of a rank's extra power that a buff skill gets.</summary>
    public float BuffShare { get; set; } = 0.5f;

    public List<SkillTrainingDto> Training { get; set; } = [];
    public List<SkillItemDto> Items { get; set; } = [];
    public int ResetMaxPoints { get; set; } = 16;
    public float FocusFactor { get; set; } = 2.5f;
    public int TeacherResetMaxLevel { get; set; } = 30;
    public int TeacherResetGoldPerLevel { get; set; } = 500;
}

public static class SkillLevels
{
    public const string AnyBookDrop = "gear:skillbook";
    public const string BundleItemId = "skillbook_bundle";

    private static readonly SkillLevelFile Data = DataFiles.Read<SkillLevelFile>("skill_levels.json");

    public static IReadOnlyList<SkillTierDto> Tiers => Data.Tiers;
    public static int ResetMaxPoints => Data.ResetMaxPoints;
    public static float FocusFactor => Data.FocusFactor;
    public static int TeacherResetMaxLevel => Data.TeacherResetMaxLevel;
    /// <summary>
    /// A negative level costs nothing; level 12 at 500 gold per level costs 6000.
    /// </summary>
    public static int TeacherResetGold(int characterLevel) => Math.Max(0, characterLevel) * Data.TeacherResetGoldPerLevel;

    /// <summary>The number of ranks in the normal tier.</summary>
    public static int NormalMax => TierCount("normal");

    /// <summary>The highest rank a skill can hold, across every tier.</summary>
    public static int MaxRank => Math.Max(1, Data.Tiers.Sum(t => t.Count));

    /// <summary>The rank a point can first reach — one past the normal cap, never beyond the highest rank.</summary>
    public static int PointsMaxRank => Math.Min(MaxRank, NormalMax + 1);

    private static int TierCount(string id) => Data.Tiers.FirstOrDefault(t => t.Id == id)?.Count ?? 0;

    /// <summary>Which tier a rank falls in, and its place within it.</summary>
    public static (SkillTierDto tier, int index)? Locate(int rank)
    {
        if (rank <= 0) return null;
        var start = 0;
        foreach (var tier in Data.Tiers)
        {
            // Ranks are one-based and tiers are walked in file order, so with tiers of 10 and 5,
            // rank 12 lands in the second tier at place 2.
            if (rank <= start + tier.Count) return (tier, rank - start);
            start += tier.Count;
        }
        // A rank past every tier is pinned to the last place of the last tier; with no tiers at
        // all there is nothing to place it in.
        return Data.Tiers.Count > 0
            ? (Data.Tiers[^1], Data.Tiers[^1].Count)
            : null;
    }

    public static string TierOf(int rank) => Locate(rank)?.tier.Id ?? "";

    /// <summary>
    /// Any rank past the normal tier's count counts as mastered, whichever tier it falls in.
    /// </summary>
    public static bool IsMastered(int rank) => rank > NormalMax;

    /// <summary>The tier's label, followed by the place within the tier when the tier is numbered.</summary>
    public static string Label(int rank)
    {
        // Rank 0 or below has no tier and shows as "0".
        if (Locate(rank) is not (var tier, var index)) return "0";
        return tier.Numbered ? $"{tier.Label}{index}" : tier.Label;
    }

    /// <summary>What a rank is worth, shared by every skill.</summary>
    public static float Power(int rank)
    {
        // With no power values every rank counts as plain strength, a factor of 1.
        if (Data.Power.Count == 0) return 1f;
        // Rank is clamped into the list, so rank 0 or below reads the first value and ranks past
        // the end read the last.
        return Data.Power[Math.Clamp(rank, 1, Data.Power.Count) - 1];
    }

    /// <summary>A rank's power as applied to buffs, scaled by the buff share.</summary>
    public static float BuffPower(int rank) => 1f + (Power(rank) - 1f) * Data.BuffShare;

    /// <summary>The cooldown multiplier of the tier the rank sits in.</summary>
    public static float CooldownFactor(int rank) => Locate(rank)?.tier.CooldownFactor ?? 1f;

    public static SkillTrainingDto TrainingFor(int rank)
    {
        var tier = TierOf(rank);
        // Null when the rank's tier has no training entry, including rank 0, whose tier id is
        // empty.
        return Data.Training.FirstOrDefault(t => t.Tier == tier);
    }

    /// <summary>The books a rank asks for; none at the highest rank or without training.</summary>
    public static int BooksNeeded(int rank)
    {
        // The highest rank has nothing left to train, so it asks for no books.
        if (rank >= MaxRank || TrainingFor(rank) is not { } training) return 0;
        if (Locate(rank) is not (_, var index)) return 0;
        // Books are listed per rank from the tier's first rank, so place 1 reads the first entry;
        // places past the list reuse its last entry.
        var earned = index - 1;
        // An empty list still costs one book, and a zero or negative entry is raised to one, so a
        // trainable rank never costs nothing.
        return training.Books.Count == 0
            ? 1
            : Math.Max(1, training.Books[Math.Min(earned, training.Books.Count - 1)]);
    }

    public static SkillItemDto ItemFor(string itemId) =>
    itemId == null ? null : Data.Items.FirstOrDefault(i => i.Item == itemId);

    public static IReadOnlyList<SkillItemDto> Items => Data.Items;

    /// <summary>A book to drop: chosen among those that name a skill.</summary>
    public static string RandomBook(IRandom rng)
    {
        // Only books whose item exists and whose skill exists and is not dormant can drop; null
        // when none qualify.
        var books = Data.Items
            .Where(i => i.Role == "book" && !string.IsNullOrEmpty(i.Skill) && ItemDatabase.Get(i.Item) != null
                && SkillDatabase.Get(i.Skill) is { IsDormant: false })
            .ToList();
        // rng.Next() is scaled by the count, so it is taken as a fraction below one; the Min keeps
        // a value of exactly one on the last book rather than past the list.
        return books.Count == 0 ? null : books[Math.Min(books.Count - 1, (int)(rng.Next() * books.Count))].Item;
    }
}
