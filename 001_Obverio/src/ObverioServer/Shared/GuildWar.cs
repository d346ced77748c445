using System;

namespace ObverioServer.Shared;

/// <summary>The result of a completed war between guilds A and B.</summary>
public sealed class GuildWarResult
{
    public long Id { get; set; }
    public long At { get; set; }              // Unix-sec
    public string GuildAName { get; set; } = "";
    public string GuildBName { get; set; } = "";
    public WarKind Kind { get; set; }
    public int GuildAId { get; set; }
    public int GuildBId { get; set; }
    public int ScoreA { get; set; }
    public int ScoreB { get; set; }
    public WarOutcome Outcome { get; set; }
    /// <summary>The war ended by forfeit.</summary>
    public bool Forfeit { get; set; }
    /// <summary>How the rank of each guild actually changed.</summary>
    public int RankDeltaA { get; set; }
    public int RankDeltaB { get; set; }
}

/// <summary>
/// The rank of a guild in wars: how much a result adds or takes away; the rank never goes below zero.
/// </summary>
public static class GuildWarRank
{
    /// <summary>
    /// Applies a rank change; the result is never below zero.
    /// </summary>
    public static long Apply(long points, int delta) => Math.Max(0, points + delta);

    /// <summary>How much actually changed after the floor at zero.</summary>
    public static int EffectiveDelta(long points, int delta) => (int)(Apply(points, delta) - points);

    /// <summary>Rank changes for guild A and guild B for the outcome.</summary>
    public static (int A, int B) For(WarOutcome outcome) => outcome switch
    {
        WarOutcome.A => (GuildWarConfig.RankWin, GuildWarConfig.RankLoss),
        WarOutcome.B => (GuildWarConfig.RankLoss, GuildWarConfig.RankWin),
        WarOutcome.Draw => (GuildWarConfig.RankDraw, GuildWarConfig.RankDraw),
        _ => (0, 0),
    };
}
