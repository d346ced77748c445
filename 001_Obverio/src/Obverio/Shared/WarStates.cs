/*
 * Guild war messages. Client requests to open, challenge, answer, join and cancel share the
 * abstract GuildWarMsg base. The server replies with invites, announcements, join calls, live
 * state, end and leave messages, buffs and a full overview. Most messages refer to a war by a long
 * Id, while WarChallengeMsg names the target guild instead. WarOverviewMsg gathers state, invites,
 * kinds, fighters and history in one message.
 */
namespace Obverio.Shared;

public abstract class GuildWarMsg : ClientMsg { }

public sealed class WarOpenMsg : GuildWarMsg { }
/// <summary>
/// Kind, Minutes and PointLimit are sent as chosen. WarKindView carries each kind's minute range
/// and point maximum for comparison against them.
/// </summary>
public sealed class WarChallengeMsg : GuildWarMsg
{
    public string GuildName { get; set; } = "";
    public WarKind Kind { get; set; }
    public int Minutes { get; set; }
    public int PointLimit { get; set; }
}
public sealed class WarAnswerMsg : GuildWarMsg
{
    public long Id { get; set; }
    public bool Accept { get; set; }
}
public sealed class WarJoinMsg : GuildWarMsg
{
    public long Id { get; set; }
    public bool Join { get; set; }
}
public sealed class WarCancelMsg : GuildWarMsg { public long Id { get; set; } }

// ---------------- Server → client ----------------

public sealed class WarInviteMsg : ServerMsg
{
    /// <summary>
    /// Mirrors the challenge's Kind, Minutes and PointLimit, and adds the sender in From and a
    /// float Seconds.
    /// </summary>
    public long Id { get; set; }
    public string From { get; set; } = "";
    public WarKind Kind { get; set; }
    public int Minutes { get; set; }
    public int PointLimit { get; set; }
    public float Seconds { get; set; }
}
/// <summary>
/// Ends an invite by its Id, with no other data.
/// </summary>
public sealed class WarInviteEndMsg : ServerMsg { public long Id { get; set; } }

public sealed class WarAnnounceMsg : ServerMsg
{
    public long Id { get; set; }
    public string GuildA { get; set; } = "";
    public string GuildB { get; set; } = "";
    public WarKind Kind { get; set; }
    public int SecondsLeft { get; set; }
}

/// <summary>
/// Has the same fields as WarInviteMsg, but names the Opponent where the invite names the sender.
/// </summary>
public sealed class WarJoinCallMsg : ServerMsg
{
    public long Id { get; set; }
    public string Opponent { get; set; } = "";
    public WarKind Kind { get; set; }
    public int Minutes { get; set; }
    public int PointLimit { get; set; }
    public float Seconds { get; set; }
}

/// <summary>
/// Scores and player counts come in Own and Opp pairs. Round and Rounds are plain ints, and
/// Spectator and Role are carried next to Participating.
/// </summary>
public sealed class WarStateMsg : ServerMsg
{
    public long Id { get; set; }
    public string Phase { get; set; } = "";
    public string Opponent { get; set; } = "";
    public WarKind Kind { get; set; }
    public int ScoreOwn { get; set; }
    public int ScoreOpp { get; set; }
    public int SecondsLeft { get; set; }
    public int PointLimit { get; set; }
    public bool Participating { get; set; }
    public int OwnCount { get; set; }
    public int OppCount { get; set; }
    public int MapLevel { get; set; }
    public int Round { get; set; }
    public int Rounds { get; set; }
    public bool Spectator { get; set; }
    public string Role { get; set; } = "";
}

/// <summary>
/// Result is a string and RankDelta an int, the same shapes WarHistoryView keeps for a past war.
/// </summary>
public sealed class WarEndMsg : ServerMsg
{
    public long Id { get; set; }
    public string Opponent { get; set; } = "";
    public string Result { get; set; } = "";
    public bool Forfeit { get; set; }
    public int ScoreOwn { get; set; }
    public int ScoreOpp { get; set; }
    public int RankDelta { get; set; }
    public long RankPoints { get; set; }
}

public sealed class WarLeftMsg : ServerMsg
{
    public long Id { get; set; }
    public string Reason { get; set; } = "";
}

// A guild-skill bonus that now runs on the player.
public sealed class WarBuffMsg : ServerMsg
{
    /// <summary>
    /// Percent is a double and Seconds an int, unlike the float Seconds of the invite and join call
    /// messages.
    /// </summary>
    public string Skill { get; set; } = "";
    public string Kind { get; set; } = "";
    public double Percent { get; set; }
    public int Seconds { get; set; }
}

/// <summary>
/// Enabled, the minute bounds and the point maximum all describe the one WarKind named in Kind.
/// </summary>
public sealed class WarKindView
{
    public WarKind Kind { get; set; }
    public bool Enabled { get; set; }
    public int DefaultMinutes { get; set; }
    public int MinMinutes { get; set; }
    public int MaxMinutes { get; set; }
    public int MaxPointLimit { get; set; }
}

public sealed class WarFighterView
{
    public string Name { get; set; } = "";
    public int Level { get; set; }
    public ClassId Class { get; set; }
    public bool Online { get; set; }
    public bool Leader { get; set; }
    public bool Participating { get; set; }
}

/// <summary>
/// State, Incoming and Outgoing are nullable and have no initializer, so each is null unless set.
/// OutgoingTo defaults to an empty string, and the three lists start empty.
/// </summary>
public sealed class WarOverviewMsg : ServerMsg
{
    public long RankPoints { get; set; }
    public int MinFighters { get; set; }
    public int FighterCount { get; set; }
    public WarStateMsg? State { get; set; }
    public WarInviteMsg? Incoming { get; set; }
    public WarInviteMsg? Outgoing { get; set; }
    public string OutgoingTo { get; set; } = "";
    public List<WarKindView> Kinds { get; set; } = new();
    public List<WarFighterView> Fighters { get; set; } = new();
    public List<WarHistoryView> History { get; set; } = new();
}

public sealed class WarHistoryView
{
    public long At { get; set; }
    public WarKind Kind { get; set; }
    public string Opponent { get; set; } = "";
    /// <summary>
    /// Own and Opp are seen from the guild the overview was built for.
    /// </summary>
    public int ScoreOwn { get; set; }
    public int ScoreOpp { get; set; }
    /// <summary>
    /// "won", "lost" or "draw".
    /// </summary>
    public string Result { get; set; } = "";
    /// <summary>
    /// RankDelta is an int for one war, while RankPoints in WarEndMsg and WarOverviewMsg are longs.
    /// </summary>
    public int RankDelta { get; set; }
}
