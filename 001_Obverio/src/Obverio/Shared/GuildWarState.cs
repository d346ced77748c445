namespace Obverio.Shared;

// Estado vivo de una sala de guerra de gremios. Siempre hay exactamente dos lados.

public sealed class GuildWarSide
{
    public int GuildId { get; init; }
    public string Name { get; init; } = "";
    public int Score { get; set; }
    public long EmptySince { get; set; }
    /// <summary>
    /// A set, so adding a participant twice keeps one entry.
    /// </summary>
    public HashSet<string> Participants { get; } = new();
}

public sealed class GuildWarLive
{
    public long Id { get; init; }
    public WarKind Kind { get; init; }

    // Minutos de reloj.
    public int Minutes { get; init; }

    // PUNTOS límite para ganar.
    public int PointLimit { get; init; }

    public WarPhase Phase { get; set; }

    public GuildWarSide A { get; init; } = null!;
    public GuildWarSide B { get; init; } = null!;

    public long PhaseEndsAt { get; set; }
    public long RunEndsAt { get; set; }

    internal bool Dirty { get; set; }
    internal long LastPush { get; set; }
    internal bool MinuteAnnounced { get; set; }
    public WarArena? Arena { get; set; }     // la sala (null = aún no nace)
    /// <summary>
    /// A is checked first, so if both sides carry the same GuildId, B is never returned. An unknown
    /// guild gives null.
    /// </summary>
    public GuildWarSide? SideOf(int guildId) => A.GuildId == guildId ? A : B.GuildId == guildId ? B : null;
    /// <summary>
    /// Returns B only when given A by reference; B, null or a side from another war all yield A.
    /// </summary>
    public GuildWarSide? Other(GuildWarSide? side) => ReferenceEquals(side, A) ? B : A;
}

/// <summary>
/// Whether guild skills work: only during a fight, as the world drops their boosts outside one.
/// </summary>
public static class GuildWarState
{
    /// <summary>Read by the client's guild window; off by default. The server's rule does not use it.</summary>
    public static bool Active { get; set; }

    public static bool IsActive(bool inWar) => inWar;
}
