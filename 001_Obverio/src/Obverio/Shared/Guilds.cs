/*
 * Guild messages fall into four groups: guild management, the guild bank and guild skills from the
 * client, plus the views and notices the server sends back. Client requests derive from one of
 * three abstract bases, GuildMsg, GuildBankMsg and GuildSkillMsg, so a receiver can tell each
 * group apart by type. Server replies nest views: GuildStateMsg holds a GuildView, which in turn
 * holds its ranks, its members and a GuildSkillsView.
 */
namespace Obverio.Shared;

public abstract class GuildMsg : ClientMsg { }

public sealed class GuildOpenMsg : GuildMsg { }
public sealed class GuildCreateMsg : GuildMsg { public string Name { get; set; } = ""; }
public sealed class GuildInviteMsg : GuildMsg { public string Name { get; set; } = ""; }
public sealed class GuildAnswerMsg : GuildMsg { public bool Accept { get; set; } }
public sealed class GuildLeaveMsg : GuildMsg { }
public sealed class GuildKickMsg : GuildMsg { public string Name { get; set; } = ""; }
/// <summary>
/// Rank picks a rank by int, the same kind of value GuildMemberView.Rank and the other rank
/// messages carry.
/// </summary>
public sealed class GuildRankNameMsg : GuildMsg
{ public int Rank { get; set; } public string Name { get; set; } = ""; }
public sealed class GuildRankPermMsg : GuildMsg
{ public int Rank { get; set; } public int Permissions { get; set; } }
public sealed class GuildMemberRankMsg : GuildMsg
{ public string Name { get; set; } = ""; public int Rank { get; set; } }
public sealed class GuildNoticeMsg : GuildMsg { public string Text { get; set; } = ""; }
public sealed class GuildDisbandMsg : GuildMsg { }
public sealed class GuildSuccessorMsg : GuildMsg
{ public int Index { get; set; } public string Name { get; set; } = ""; }
public sealed class GuildSuccessorAnswerMsg : GuildMsg { public bool Accept { get; set; } }

// ---------------- Server → client ----------------

public sealed class GuildRankView
{
    public string Name { get; set; } = "";
    public int Permissions { get; set; }
}

/// <summary>
/// Leader is a flag separate from Rank, so a member's rank int and leader status are sent
/// independently.
/// </summary>
public sealed class GuildMemberView
{
    public string Name { get; set; } = "";
    public int Level { get; set; }
    public ClassId Class { get; set; }
    public int Rank { get; set; }
    public bool Leader { get; set; }
    public bool Online { get; set; }
}

public sealed class GuildView
{
    public string Name { get; set; } = "";
    public KingdomId Kingdom { get; set; }
    public string Notice { get; set; } = "";
    public string NoticeBy { get; set; } = "";

    public int MaxMembers { get; set; }

    /// <summary>
    /// Skills has no initializer, so it is null until the sender sets it, unlike Ranks and Members,
    /// which start as empty lists.
    /// </summary>
    public GuildSkillsView Skills { get; set; }
    public List<GuildRankView> Ranks { get; set; } = new();
    public List<GuildMemberView> Members { get; set; } = new();
}
public sealed class GuildStateMsg : ServerMsg
{
    public GuildView View { get; set; } = null!;   // null = not in a guild
}

/// <summary>
/// Invite offers and successor offers share the same Guild, From and Seconds shape, and each has a
/// matching End message with no fields.
/// </summary>
public sealed class GuildInviteRecvMsg : ServerMsg
{
    public string Guild { get; set; } = "";
    public string From { get; set; } = "";
    public float Seconds { get; set; }
}
public sealed class GuildInviteEndMsg : ServerMsg { }

public sealed class GuildSuccessorRecvMsg : ServerMsg
{
    public string Guild { get; set; } = "";
    public string From { get; set; } = "";
    public float Seconds { get; set; }
}
public sealed class GuildSuccessorEndMsg : ServerMsg { }

public sealed class GuildNoticeEventMsg : ServerMsg
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
}

// ---------------- Guild bank ----------------

public abstract class GuildBankMsg : ClientMsg { }

public sealed class GuildBankOpenMsg : GuildBankMsg { }
/// <summary>
/// To defaults to -1 when the sender leaves it unset, while From has no such default and reads 0;
/// GuildBankWithdrawMsg keeps the same defaults.
/// </summary>
public sealed class GuildBankDepositMsg : GuildBankMsg
{
    public int From { get; set; }
    public int To { get; set; } = -1;
}
public sealed class GuildBankWithdrawMsg : GuildBankMsg
{
    public int From { get; set; }
    public int To { get; set; } = -1;
}
/// <summary>
/// Unlike deposit and withdraw, To here has no -1 default and reads 0 when unset.
/// </summary>
public sealed class GuildBankMoveMsg : GuildBankMsg
{
    public int From { get; set; }
    public int To { get; set; }
}
public sealed class GuildBankGoldInMsg : GuildBankMsg { public long Amount { get; set; } }
public sealed class GuildBankGoldOutMsg : GuildBankMsg { public long Amount { get; set; } }
public sealed class GuildBankStateMsg : ServerMsg
{
    public GuildBankView View { get; set; }
}

// ---------------- Guild skills ----------------

public abstract class GuildSkillMsg : ClientMsg { }

public sealed class GuildLevelUpMsg : GuildSkillMsg { }
public sealed class GuildSkillPointMsg : GuildSkillMsg { public string Skill { get; set; } = ""; }
/// <summary>
/// Amount is a long, the same width as GuildSkillsView.Mana.
/// </summary>
public sealed class GuildManaFillMsg : GuildSkillMsg { public long Amount { get; set; } }
public sealed class GuildSkillUseMsg : GuildSkillMsg { public string Skill { get; set; } = ""; }

/// <summary>
/// Snapshot of the guild's skill state, sent inside GuildView.Skills.
/// </summary>
public sealed class GuildSkillsView
{
    public int Level { get; set; }
    public long Mana { get; set; }
    public long RankPoints { get; set; }
    /// <summary>
    /// Points put into each skill, by skill id.
    /// </summary>
    public Dictionary<string, int> Points { get; set; } = new();
}

/// <summary>
/// Carries a list of BuffEntry values, which starts empty. It sits among the guild skill messages
/// but derives from ServerMsg directly, not from any guild base.
/// </summary>
public sealed class BuffStateMsg : ServerMsg
{
    public List<BuffEntry> Buffs { get; set; } = new();
}
