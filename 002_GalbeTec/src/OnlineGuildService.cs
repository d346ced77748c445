/// <summary>
/// Every guild action sends its message; the server answers with the guild
/// notification that the panel applies.
/// </summary>
public sealed class OnlineGuildService : IGuildService
{
    /// <summary>
    /// Names are trimmed before sending, so stray spaces do not reach the server.
    /// </summary>
    public void Create(string name) => Online.Send(new GuildCreateMsg { Name = name.Trim() });
    public void Invite(string name) => Online.Send(new GuildInviteMsg { Name = name.Trim() });

    public void AcceptInvite()
    {
        // The invitation closes locally at once, before any answer arrives, so the prompt cannot
        // be answered twice.
        GameSession.Guild.SetInvite(null);
        Online.Send(new GuildAnswerMsg { Accept = true });
    }

    public void DeclineInvite()
    {
        GameSession.Guild.SetInvite(null);
        Online.Send(new GuildAnswerMsg { Accept = false });
    }

    public void Leave() => Online.Send(new GuildLeaveMsg());
    /// <summary>
    /// Unlike Create and Invite, these names are passed along untrimmed.
    /// </summary>
    public void Kick(string name) => Online.Send(new GuildKickMsg { Name = name });
    public void SetRankName(int rank, string name) => Online.Send(new GuildRankNameMsg { Rank = rank, Name = name });
    public void SetRankPermissions(int rank, GuildPermission permissions) => Online.Send(new GuildRankPermMsg { Rank = rank, Permissions = (int)permissions });
    public void SetMemberRank(string name, int rank) => Online.Send(new GuildMemberRankMsg { Name = name, Rank = rank });
    /// <summary>
    /// A null notice is sent as empty text.
    /// </summary>
    public void SetNotice(string text) => Online.Send(new GuildNoticeMsg { Text = text ?? "" });
    public void Disband() => Online.Send(new GuildDisbandMsg());

    public void StartSuccessor(string name, int itemIndex) => Online.Send(new GuildSuccessorMsg { Name = name, Index = itemIndex });

    /// <summary>Answering closes the handover invitation on this client at
    /// once; the notifications that follow carry the outcome.</summary>
    public void AnswerSuccessor(bool accept)
    {
        GameSession.Guild.SetHandover(null);
        Online.Send(new GuildSuccessorAnswerMsg { Accept = accept });
    }

    public void Refresh() => Online.Send(new GuildOpenMsg());
    public void LevelUp() => Online.Send(new GuildLevelUpMsg());
    public void AddSkillPoint(string skillId) => Online.Send(new GuildSkillPointMsg { Skill = skillId });

    /// <summary>Mana to the whole guild at once; the server decides.</summary>
    public void FillMana(long amount) => Online.Send(new GuildManaFillMsg { Amount = amount });

    public void UseSkill(string skillId) => Online.Send(new GuildSkillUseMsg { Skill = skillId });
}
