namespace ObverioServer.Shared;

/// <summary>Fixed numbers of the war arena: limits, timings, hit points and radii.</summary>
public static class WarArenaConfig
{
    /// <summary>
    /// Default limits per war kind, read by GuildWarMaps.DefaultLimit.
    /// </summary>
    public const int FlagsDefaultLimit = 3;
    public const int ArenaDefaultLimit = 100;
    public const int TimeAttackTargets = 3;

    /// <summary>
    /// Distances are in map units on the X/Z plane.
    /// </summary>
    public const float FlagPickupRadius = 2.5f;
    public const int FlagReturnSeconds = 15;
    public const float FlagCarrierSpeed = 0.6f;

    /// <summary>
    /// Shield war: rounds, their length and the shield's hit points.
    /// </summary>
    public const int ShieldRounds = 2;
    public const int ShieldRoundSeconds = 180;
    public const int ShieldHp = 6000;
    public const int MaxDeathsPerRound = 3;

    /// <summary>
    /// Annihilation: active objects and their respawn delay.
    /// </summary>
    public const int AnnihilationActive = 3;
    public const int AnnihilationRespawnSeconds = 8;

    /// <summary>
    /// Starting hit points by objective type, used by HpFor.
    /// </summary>
    public const int CannonHp = 2500;
    public const int HailCannonHp = 4000;
    public const int TowerHp = 8000;
    public const int TimeAttackHp = 5000;

    public const float ObjectiveRadius = 1.6f;

    /// <summary>First id of the war objectives — above the monster range.</summary>
    public const int ObjectiveIdBase = 1900000000;

    /// <summary>Hit points of an objective of the given type; a flag has none.</summary>
    public static int HpFor(WarObjectiveType type) => type switch
    {
        WarObjectiveType.Shield => ShieldHp,
        WarObjectiveType.Tower => TowerHp,
        WarObjectiveType.HailCannon => HailCannonHp,
        WarObjectiveType.Flag => 0,
        _ => CannonHp,
    };

    /// <summary>The objective type worth the given points: the more points, the sturdier the objective.</summary>
    public static WarObjectiveType TypeForPoints(int points) =>
        points >= 10 ? WarObjectiveType.Tower
        : points >= 5 ? WarObjectiveType.HailCannon
        : WarObjectiveType.Cannon;
}
