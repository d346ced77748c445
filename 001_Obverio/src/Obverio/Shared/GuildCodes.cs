namespace Obverio.Shared;

/// <summary>
/// Error keys of guild results, as the client turns them into text (all with the guild_ prefix).
/// </summary>
public static class GuildCodes
{
    /// <summary>
    /// Ok maps to null, so a null code means success.
    /// </summary>
    public static string? Code(GuildResult result) => result switch
    {
        GuildResult.Ok => null,
        GuildResult.AlreadyInGuild => "guild_already",
        GuildResult.NotInGuild => "guild_not_in",
        GuildResult.NameBad => "guild_name_bad",
        GuildResult.NameTaken => "guild_name_taken",
        GuildResult.Locked => "guild_locked",
        GuildResult.Level => "guild_level",
        GuildResult.NoGold => "guild_no_gold",
        GuildResult.Far => "guild_not_at_guard",
        GuildResult.NoRight => "guild_no_right",
        GuildResult.NotLeader => "guild_not_leader",
        GuildResult.Full => "guild_full",
        GuildResult.Busy => "guild_busy",
        GuildResult.NotFound => "guild_not_found",
        GuildResult.Kingdom => "guild_kingdom",
        GuildResult.LeaderCannotLeave => "guild_leader_leave",
        GuildResult.SuccessorLevel => "guild_successor_level",
        GuildResult.NoItem => "guild_no_item",
        GuildResult.NoInvite => "guild_no_invite",
        GuildResult.BankNotEmpty => "guild_bank_not_empty",
        _ => "guild_invalid",
    };
}
