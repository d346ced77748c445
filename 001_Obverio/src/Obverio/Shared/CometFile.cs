using System.Text.Json.Serialization;

namespace Obverio.Shared;

/// <summary>
/// Tunable comet constants. Omitted keys keep these defaults.
/// </summary>
public sealed class CometSettingsDto
{
    /// <summary>Minimum distance between two occupied slots, in world units. Default 14.</summary>
    public float MinSpacing { get; set; } = 14f;

    /// <summary>Clearance around a spawned point, in world units. Default 1.5.</summary>
    public float Clearance { get; set; } = 1.5f;

    /// <summary>Minimum distance from any point to a safezone's edge, in world units. Default 10.</summary>
    public float SafeMargin { get; set; } = 10f;

    /// <summary>Factor for the slot count. Default 2.</summary>
    public float SlotFactor { get; set; } = 2f;

    /// <summary>Minimum distance a spawned point must keep from players, in world units. Default 4.</summary>
    public float PlayerClearance { get; set; } = 4f;

    /// <summary>Random-spot attempts per point before giving up on it. Default 800.</summary>
    public int SlotAttempts { get; set; } = 800;

    /// <summary>Seconds a wave comet lives. Default 300.</summary>
    public float WaveLifetimeSeconds { get; set; } = 300f;

    /// <summary>Seconds a killed wave comet stays down. Default 4.</summary>
    public float WaveDeadSeconds { get; set; } = 4f;

    /// <summary>Seconds before an automatically placed comet goes away. Default 300.</summary>
    public float AutoLifeSeconds { get; set; } = 300f;

    /// <summary>Seconds without a hit before regeneration starts. Default 8.</summary>
    public float RegenDelaySeconds { get; set; } = 8f;

    /// <summary>Percent regenerated per second. Default 1.</summary>
    public float RegenPercentPerSecond { get; set; } = 1f;

    /// <summary>Levels within which loot drops at its full chance. Default 9.</summary>
    public int LootFullLevels { get; set; } = 9;

    /// <summary>Percent of a drop's chance lost per level beyond <see cref="LootFullLevels"/>. Default 15.</summary>
    public float LootDropPercentPerLevel { get; set; } = 15f;

    /// <summary>Seconds a comet takes to rise. Default 2.5.</summary>
    public float RiseSeconds { get; set; } = 2.5f;

    /// <summary>Seconds a player must wait between two calls. Default 120.</summary>
    public float CallCooldownSeconds { get; set; } = 120f;

    /// <summary>Called comets one player may have alive at a time. Default 1.</summary>
    public int CallMaxPerPlayer { get; set; } = 1;

    /// <summary>Called comets alive at one time across every player in the field. Default 8.</summary>
    public int CallMaxPerMap { get; set; } = 8;

    /// <summary>Seconds a called comet lingers idle before leaving. Default 300.</summary>
    public float CallIdleSeconds { get; set; } = 300f;

    /// <summary>Distance a called comet appears straight ahead of the caller, in world units. Default 5.</summary>
    public float CallDistance { get; set; } = 5f;
}

/// <summary>An explicit spot inside a comet map's pool.</summary>
public sealed class CometSpotDto
{
    /// <summary>
    /// World coordinates of a fixed spot.
    /// </summary>
    public float X { get; set; }
    public float Z { get; set; }
}

/// <summary>One comet placement entry for a map.</summary>
public sealed class CometMapDto
{
    /// <summary>
    /// The map level this entry applies to.
    /// </summary>
    public int Level { get; set; }
    public string Kingdom { get; set; } = "";
    public string Comet { get; set; } = "";
    /// <summary>
    /// How many comets this entry places. Default 1.
    /// </summary>
    public int Count { get; set; } = 1;
    /// <summary>
    /// The distance bounds for placement, 10 to 200 units by default.
    /// </summary>
    public float MinDistance { get; set; } = 10f;
    public float MaxDistance { get; set; } = 200f;

    /// <summary>Exact terrain points. Default empty.</summary>
    public List<CometSpotDto> Spots { get; set; } = new();
}
