/*
 * Implements IGuildDirectory as a directory that holds no guilds. Queries answer with empty
 * strings, zero, false, new empty lists or null. Each guild action returning GuildResult answers
 * NotInGuild, and the bank and skill calls return their own NotInGuild results. Login, Expire,
 * restore and save callbacks do nothing.
 */
namespace Obverio.Shared;

public sealed class NoGuilds : IGuildDirectory
{
    public string GuildOf(ServerPlayer player) { return ""; }

    public int Count => 0;
    public string NameOf(ServerPlayer player) => "";
    public string NameOf(string characterName) => "";
    public bool InGuild(string characterName) => false;
    public KingdomId? KingdomOf(ServerPlayer player) => null;
    /// <summary>
    /// Returns null despite the non-nullable type, as do Snapshot, LeaderOnline, Wars,
    /// SkillsSnapshot and SkillsOf; callers must check before use.
    /// </summary>
    public GuildView ViewFor(ServerPlayer player) => null!;
    public GuildRecord Snapshot(string characterName) => null!;
    public long LockedUntil(string characterName) => 0;

    public void Login(ServerPlayer player) { }
    public bool Logout(ServerPlayer player) => false;
    public GuildResult Create(ServerPlayer founder, string name) => GuildResult.NotInGuild;
    public GuildResult Leave(ServerPlayer player) => GuildResult.NotInGuild;
    public GuildResult Kick(ServerPlayer actor, string targetName) => GuildResult.NotInGuild;
    public GuildResult Disband(ServerPlayer leader) => GuildResult.NotInGuild;
    public GuildResult SetRankName(ServerPlayer actor, int rank, string name) => GuildResult.NotInGuild;
    public GuildResult SetRankPermissions(ServerPlayer actor, int rank, int permissions) => GuildResult.NotInGuild;
    public GuildResult SetMemberRank(ServerPlayer actor, string targetName, int rank) => GuildResult.NotInGuild;
    public GuildResult SetNotice(ServerPlayer actor, string text) => GuildResult.NotInGuild;
    public GuildResult Invite(ServerPlayer actor, ServerPlayer target) => GuildResult.NotInGuild;
    public GuildResult AnswerInvite(ServerPlayer player, bool accept) => GuildResult.NotInGuild;
    public GuildResult StartHandover(ServerPlayer leader, string targetName) => GuildResult.NotInGuild;
    public GuildResult AnswerHandover(ServerPlayer player, bool accept) => GuildResult.NotInGuild;
    public void Expire() { }
    public int Maintain() => 0;

    public bool TryFindByName(string name, out int id, out string canonical, out KingdomId kingdom)
    {
        // Out parameters must be assigned; these values carry no meaning because the method
        // returns false.
        id = 0; canonical = ""; kingdom = KingdomId.Yellow;
        return false;
    }
    public string NameById(int guildId) => "";
    public bool IsLeaderKey(string characterKey) => false;
    public bool CanFightKey(string characterKey) => false;
    public int FighterCount(int guildId) => 0;
    /// <summary>
    /// A new list is returned on each call, so callers may change it freely.
    /// </summary>
    public List<GuildFighterInfo> FightersOf(int guildId) => new();
    public ServerPlayer LeaderOnline(int guildId) => null!;
    public List<ServerPlayer> OnlineMembers(int guildId) => new();
    public List<ServerPlayer> OnlineFighters(int guildId) => new();
    public GuildWarDirectory Wars => null!;

    public long RankPointsOf(int guildId) => 0;
    public int ApplyRank(int guildId, int delta) => 0;
    public void SendToGuild(int guildId, ServerMsg message) { }

    public int GuildIdOfKey(string characterKey) => 0;
    public int GuildIdOf(ServerPlayer player) => 0;
    public bool Exists(int guildId) => false;

    public bool CanUseBank(ServerPlayer player) => false;
    public GuildBankResult BankApply(ServerPlayer player, GuildBankMsg message, out GuildBankView view, out int guildId)
    {
        view = null!; guildId = 0;
        return GuildBankResult.NotInGuild;
    }
    /// <summary>
    /// null means no bank snapshot exists to save.
    /// </summary>
    public (string Json, List<GuildBankLogEntry> NewLog, int LogFloor)? BankSnapshot(int guildId) => null;
    public void BankSaved(int guildId, int count) { }

    /// <summary>
    /// With HasChanges false, TakeChanges returns an empty set and Requeue discards whatever it is
    /// given.
    /// </summary>
    public bool HasChanges => false;
    public GuildSkillResult SkillApply(ServerPlayer player, GuildSkillMsg message, out int guildId, bool inWar = false)
    {
        guildId = 0;
        return GuildSkillResult.NotInGuild;
    }
    public string SkillsSnapshot(int guildId) => null!;
    public void RestoreSkills(IEnumerable<(int Guild, GuildSkillsView Skills)> skills) { }
    public GuildSkillsView SkillsOf(int guildId) => null!;
    public void Restore(IEnumerable<GuildStore> stores, IDictionary<string, long> leaves) { }
    public GuildChanges TakeChanges() => new();
    public void Requeue(GuildChanges changes) { }
}
