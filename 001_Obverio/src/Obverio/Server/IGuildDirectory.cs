/*
 * Exposes the guild register to connection code: membership and view lookups, commands that return
 * GuildResult, invite and handover answers, bank and skill operations, and the save and restore
 * calls. Most lookups take either a player or a lower-cased character key.
 */
using System.Collections.Generic;

namespace Obverio.Server;

/// <summary>
/// ギルドの台帳を引く面。接続側が画面と権利を見るために使う。
/// </summary>
public interface IGuildDirectory
{
    int Count { get; }

    string GuildOf(ServerPlayer player);
    string NameOf(ServerPlayer player);
    string NameOf(string characterName);
    bool InGuild(string characterName);
    KingdomId? KingdomOf(ServerPlayer player);
    GuildView ViewFor(ServerPlayer player);
    GuildRecord Snapshot(string characterName);
    long LockedUntil(string characterName);

    void Login(ServerPlayer player);
    /// <summary>
    /// True when the logout withdrew a leadership offer the player had made.
    /// </summary>
    bool Logout(ServerPlayer player);
    GuildResult Create(ServerPlayer founder, string name);
    GuildResult Leave(ServerPlayer player);
    GuildResult Kick(ServerPlayer actor, string targetName);
    GuildResult Disband(ServerPlayer leader);
    GuildResult SetRankName(ServerPlayer actor, int rank, string name);
    GuildResult SetRankPermissions(ServerPlayer actor, int rank, int permissions);
    GuildResult SetMemberRank(ServerPlayer actor, string targetName, int rank);
    GuildResult SetNotice(ServerPlayer actor, string text);
    GuildResult Invite(ServerPlayer actor, ServerPlayer target);
    GuildResult AnswerInvite(ServerPlayer player, bool accept);
    GuildResult StartHandover(ServerPlayer leader, string targetName);
    GuildResult AnswerHandover(ServerPlayer player, bool accept);
    /// <summary>
    /// Drops invites and handover offers whose time has passed, telling whoever is online.
    /// </summary>
    void Expire();
    /// <summary>
    /// Returns how many guilds got a new leader because the old one had been away too long.
    /// </summary>
    int Maintain();

    bool TryFindByName(string name, out int id, out string canonical, out KingdomId kingdom);
    string NameById(int guildId);
    bool IsLeaderKey(string characterKey);
    bool CanFightKey(string characterKey);
    int FighterCount(int guildId);
    List<GuildFighterInfo> FightersOf(int guildId);
    ServerPlayer LeaderOnline(int guildId);
    List<ServerPlayer> OnlineMembers(int guildId);
    List<ServerPlayer> OnlineFighters(int guildId);
    GuildWarDirectory Wars { get; }

    long RankPointsOf(int guildId);
    int ApplyRank(int guildId, int delta);
    void SendToGuild(int guildId, ServerMsg message);

    /// <summary>キャラクターの鍵からギルド番号を引く。入っていなければ 0。</summary>
    int GuildIdOfKey(string characterKey);
    int GuildIdOf(ServerPlayer player);
    bool Exists(int guildId);

    // --- ギルド倉庫 ---
    bool CanUseBank(ServerPlayer player);
    /// <summary>
    /// Returns a bank view even on failure; a non-zero guildId means the bank changed.
    /// </summary>
    GuildBankResult BankApply(ServerPlayer player, GuildBankMsg message, out GuildBankView view, out int guildId);

    /// <summary>保存用の写し。まだ保存していない記録と、残す記録の数を添える。</summary>
    (string Json, List<GuildBankLogEntry> NewLog, int LogFloor)? BankSnapshot(int guildId);

    /// <summary>
    /// Removes count entries from the front of the unsaved log after a successful write.
    /// </summary>
    void BankSaved(int guildId, int count);

    bool HasChanges { get; }
    GuildSkillResult SkillApply(ServerPlayer player, GuildSkillMsg message, out int guildId, bool inWar = false);
    string SkillsSnapshot(int guildId);
    void RestoreSkills(IEnumerable<(int Guild, GuildSkillsView Skills)> skills);
    GuildSkillsView SkillsOf(int guildId);
    void Restore(IEnumerable<GuildStore> stores, IDictionary<string, long> leaves);
    /// <summary>
    /// Empties the pending-change sets as it reports them; pass a failed batch to Requeue.
    /// </summary>
    GuildChanges TakeChanges();
    void Requeue(GuildChanges changes);
}
