using Obverio.Shared.Catalog;
using Obverio.Shared.Protocol;

namespace Obverio.Game.Fishing;

/// <summary>
/// One line in the water: the catch rolled at the cast, where the player stood,
/// and when the bite comes. Nothing here decides the outcome; that is
/// <see cref="FishingCatchRules"/>.
/// </summary>
public sealed class FishingSession
{
    /// <summary>Whether the line is still held; starts true.</summary>
    public bool Holding { get; set; } = true;

    /// <summary>The catch rolled when the line went in; empty catches nothing.</summary>
    public string Catch { get; init; } = "";

    /// <summary>The fish's rarity tier (<see cref="FishingData.RarityOf"/>), which sets the minimum reel time.</summary>
    public int Rarity { get; init; }

    /// <summary>Seconds until the bite, drawn when the line went in.</summary>
    public float BiteSeconds { get; init; }

    /// <summary>When the line went in.</summary>
    public double StartTime { get; init; }

    /// <summary>Where the line went in; moving far enough loses it.</summary>
    public float X { get; init; }

    /// <summary>Where the line went in; moving far enough loses it.</summary>
    public float Z { get; init; }

    /// <summary>The Fish Sight booster was running when casting.</summary>
    public bool Sight { get; init; }

    /// <summary>The reeling round, if one is running.</summary>
    public FishingGame? Game { get; set; }

    /// <summary>The player has pressed since the last tick.</summary>
    public bool PressedSinceTick { get; set; }

    /// <summary>Seconds the current press state has been in effect.</summary>
    public float StateIn { get; set; }
}
