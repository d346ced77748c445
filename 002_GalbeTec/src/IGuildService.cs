/// <summary>
/// Contract for guild actions: membership and invites, rank names and permissions, the notice,
/// disbanding, successor handover, and guild levels, skills and mana. Every method returns void, so
/// no call reports its outcome to the caller.
/// </summary>
public interface IGuildService
{
    void Create(string name);
    void Invite(string name);
    void AcceptInvite();
    void DeclineInvite();
    void Leave();
    void Kick(string name);
    void SetRankName(int rank, string name);
    void SetRankPermissions(int rank, GuildPermission permissions);
    void SetMemberRank(string name, int rank);
    void SetNotice(string text);
    void Disband();
    void StartSuccessor(string name, int itemIndex);
    void AnswerSuccessor(bool accept);
    void Refresh();
    void LevelUp();
    void AddSkillPoint(string skillId);
    void FillMana(long amount);
    void UseSkill(string skillId);
}
