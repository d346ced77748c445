namespace ObverioServer.Shared;

/// <summary>
/// Which war map a war kind is fought on, and which room of that map belongs to a war.
/// </summary>
public static class GuildWarMaps
{
    /// <summary>
    /// The map level of a war kind; 0 — the war has no own map.
    /// </summary>
    public static int LevelOf(WarKind kind)
    {
        // Each war kind with an own map gets a fixed level; any other kind maps to 0.
        return kind switch
        {
            WarKind.Arena => 10,
            WarKind.Flags => 11,
            WarKind.Shield => 12,
            WarKind.Annihilation => 13,
            WarKind.TimeAttack => 14,
            _ => 0,
        };
    }

    /// <summary>
    /// True only for the kinds listed in LevelOf.
    /// </summary>
    public static bool UsesMap(WarKind kind) => LevelOf(kind) > 0;

    /// <summary>Which room of the war map belongs to the war.</summary>
    public static int RoomChannel(long warId) => 1000 + (int)(warId % 100000);

    /// <summary>
    /// The war's own rooms live above the ordinary channels.
    /// </summary>
    public static bool IsRoomChannel(int channel) => channel >= 1000;

    /// <summary>
    /// Default limit of a war kind; 0 — none.
    /// </summary>
    public static int DefaultLimit(WarKind kind)
    {
        // Kinds not listed here have no default limit.
        return kind switch
        {
            WarKind.Arena => WarArenaConfig.ArenaDefaultLimit,
            WarKind.Flags => WarArenaConfig.FlagsDefaultLimit,
            WarKind.TimeAttack => WarArenaConfig.TimeAttackTargets,
            _ => 0,
        };
    }
}
