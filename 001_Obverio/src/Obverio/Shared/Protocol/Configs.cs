using System.Collections.Generic;

namespace Obverio.Shared.Protocol;

/// <summary>One rod level row.</summary>
public sealed class RodLevelDto
{
    /// <summary>The level number.</summary>
    public int Level { get; set; }

    /// <summary>Slot width at this level.</summary>
    public int Points { get; set; }

    /// <summary>Chance that a qualifying catch advances the rod one level, 0..1.</summary>
    public float UpgradeChance { get; set; }

    /// <summary>Chance that a qualifying catch adds one slot, 0..1.</summary>
    public float PointChance { get; set; }
}

/// <summary>One fishing rod kind and the level a new one starts at.</summary>
public sealed class RodDto
{
    /// <summary>The fishing rod item this entry describes.</summary>
    public string Item { get; set; }

    /// <summary>The level a brand-new rod of this kind starts at.</summary>
    public int StartLevel { get; set; } = 1;
}

/// <summary>Bait and how it shifts the odds towards rare fish.</summary>
public sealed class BaitDto
{
    /// <summary>The bait item this entry describes.</summary>
    public string Item { get; set; }

    /// <summary>Multiplies the weight of catches at or above the rare rarity tier.</summary>
    public float RareFactor { get; set; } = 1;
}

/// <summary>One row of the catch table. Weights are relative.</summary>
public sealed class CatchDto
{
    /// <summary>The item this row yields on a success.</summary>
    public string Item { get; set; }

    /// <summary>Relative weight; the chance is the weight over the sum of the catchable rows.</summary>
    public float Weight { get; set; }

    /// <summary>The lowest rod level that can catch this, 1 for everything.</summary>
    public int MinRod { get; set; } = 1;

    /// <summary>The rarity tier; sets the reeling difficulty.</summary>
    public int Rarity { get; set; }

    /// <summary>Only catchable with a fishing book.</summary>
    public bool NeedsBook { get; set; }
}

/// <summary>One fish, in three forms by item id.</summary>
public sealed class FishDto
{
    /// <summary>The live form.</summary>
    public string Live { get; set; }

    /// <summary>The dead form.</summary>
    public string Dead { get; set; }

    /// <summary>The grilled form.</summary>
    public string Grilled { get; set; }

    /// <summary>The fish's model, if any.</summary>
    public string? Model { get; set; }

    /// <summary>The fish's length.</summary>
    public float Length { get; set; } = 0.5f;
}

/// <summary>Outcome percentages for a failed reel.</summary>
public sealed class KillDto
{
    /// <summary>Percentage that the miss kills the fish.</summary>
    public float Dead { get; set; } = 75;

    /// <summary>Percentage that the fish swims off.</summary>
    public float Escape { get; set; } = 15;

    /// <summary>Percentage that the fish eats the bait.</summary>
    public float Bait { get; set; } = 10;

    /// <summary>The item a failed cast spends.</summary>
    public string BaitItem { get; set; } = "";
}

/// <summary>
/// The sections of "fishing.json".
/// </summary>
public sealed class FishingFile
{
    /// <summary>Weight of catching nothing, relative to the catch table.</summary>
    public float NothingWeight { get; set; }

    /// <summary>The rod levels.</summary>
    public List<RodLevelDto> RodLevels { get; set; } = new();

    /// <summary>The rod kinds.</summary>
    public List<RodDto> Rods { get; set; } = new();

    /// <summary>Charge lost on a failed reel.</summary>
    public float FailPointLoss { get; set; } = 10;

    /// <summary>Rarity tier from which a catch counts as rare.</summary>
    public int RareRarity { get; set; } = 3;

    /// <summary>Rare catch multiplier with a fishing book.</summary>
    public float BookFactor { get; set; } = 2;

    /// <summary>The bait rows.</summary>
    public List<BaitDto> Baits { get; set; } = new();

    /// <summary>The catch table.</summary>
    public List<CatchDto> Catches { get; set; } = new();

    /// <summary>The fish rows.</summary>
    public List<FishDto> Fish { get; set; } = new();

    /// <summary>Failed-reel percentages and the failed-cast bait.</summary>
    public KillDto Kill { get; set; } = new();

    /// <summary>Campfire settings.</summary>
    public CampfireDto Campfire { get; set; } = new();
}
