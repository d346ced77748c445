/*
 * Holds the server's in-memory register of guilds and their banks, all behind one lock. Lookups go
 * by lower-cased character name, guild id or lower-cased guild name. Each command checks the
 * caller's membership and rank rights, edits the live GuildRecord, adds the guild to a dirty set
 * and pushes a fresh view to the online members. A saver pulls guild changes with TakeChanges and
 * hands back failed batches with Requeue; bank logs go out through BankSnapshot and are confirmed
 * with BankSaved. Restore must run before RestoreBanks and RestoreSkills, because both skip ids
 * missing from the guild table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace Obverio.Server;

/// <summary>ギルドの台帳。画面への配信と、保存用の変更記録を持つ。</summary>
public sealed class GuildDirectory : IGuildDirectory
{
    // ---------- ギルドの倉庫 ----------
    /// <summary>倉庫はギルド本体と同じ鍵で開ける。保存対象にも入る。</summary>
    private readonly Dictionary<int, GuildBankData> _banks = new();
    /// <summary>
    /// Created on first read of Wars through LazyInitializer, so no war directory exists until
    /// something asks for one.
    /// </summary>
    private GuildWarDirectory _wars;

    /// <summary>
    /// Creates and stores an empty bank the first time a guild is touched, so any caller that goes
    /// through here, including PushBank, leaves a bank entry behind even if nothing is deposited.
    /// </summary>
    private GuildBankData BankOf(int guildId)
    {
        if (!_banks.TryGetValue(guildId, out var bank)) { bank = new GuildBankData(); _banks[guildId] = bank; }
        return bank;
    }

    public bool CanUseBank(ServerPlayer player)
    {
        // Both membership and the Bank permission of the member's current rank are required; a
        // member whose rank loses Bank fails here at once.
        lock (_gate) return TryActor(player, out var record, out var self) && record.Can(self, GuildPermission.Bank);
    }

    /// <summary>預入れ・払出し・中身どうし・お金。成功なら見る権利を持つ人たちへ送り、記録待ちに積む。</summary>
    public GuildBankResult BankApply(ServerPlayer player, GuildBankMsg message, out GuildBankView view, out int guildId)
    {
        // The outs are set before any early return, so a refusal leaves view null and guildId 0.
        view = null; guildId = 0;
        lock (_gate)
        {
            if (!TryActor(player, out var record, out var self)) return GuildBankResult.NotInGuild;
            if (!record.Can(self, GuildPermission.Bank)) return GuildBankResult.NoRight;
            var bank = BankOf(record.Id);
            var inv = player.Sheet.Inventory;
            // kind stays empty for a move inside the bank, and that empty value is what keeps such
            // moves out of the log below.
            var result = GuildBankResult.Ok; ItemStack moved = null; var moveCount = 0; var kind = ""; long gold = 0;

            switch (message)
            {
                case GuildBankDepositMsg d: result = GuildBankRules.Deposit(bank, inv, d.From, d.To, out moved, out moveCount); kind = GuildBankLogEntry.KindDeposit; break;
                case GuildBankWithdrawMsg w: result = GuildBankRules.Withdraw(bank, inv, w.From, w.To, out moved, out moveCount); kind = GuildBankLogEntry.KindWithdraw; break;
                // A move inside the bank writes no log, so guildId is set here directly to still
                // trigger the push to watchers; a failed move leaves it 0.
                case GuildBankMoveMsg m: result = GuildBankRules.MoveInside(bank, m.From, m.To); guildId = result == GuildBankResult.Ok ? record.Id : 0; break;
                case GuildBankGoldInMsg gi: result = GuildBankRules.DepositGold(bank, inv, gi.Amount); kind = GuildBankLogEntry.KindGoldIn; gold = gi.Amount; break;
                case GuildBankGoldOutMsg go: result = GuildBankRules.WithdrawGold(bank, inv, go.Amount); kind = GuildBankLogEntry.KindGoldOut; gold = go.Amount; break;
            }
            // Only a successful deposit, withdrawal or gold transfer reaches this block, and it
            // always sets guildId, so a non-zero guildId tells the caller the bank changed.
            if (result == GuildBankResult.Ok && kind.Length > 0)
            {
                guildId = record.Id;
                bank.AddLog(new GuildBankLogEntry
                {
                    At = Now, Who = player.Sheet.Name, Kind = kind,
                    ItemId = moved?.ItemId ?? "", Count = moveCount, Plus = moved?.Plus ?? 0, Gold = gold,
                });
            }
            // The acting player is skipped because they get the new contents through the view out
            // parameter instead.
            if (guildId != 0) PushBank(record, player);
            // The view is returned even when the rule refused the action, so the caller can redraw
            // the unchanged bank.
            view = bank.ToView();
            return result;
        }
    }

    // ---------- 永続化 ----------
    /// <summary>保存用の写し。まだ保存していない記録と、残す記録の数を添える。</summary>
    public (string Json, List<GuildBankLogEntry> NewLog, int LogFloor)? BankSnapshot(int guildId)
    {
        lock (_gate)
        {
            // Null both for an unknown guild and for a guild whose bank entry was never created.
            if (!_guilds.ContainsKey(guildId) || !_banks.TryGetValue(guildId, out var bank)) return null;
            // Unsaved is copied into a new list so the saver works on a fixed set while more
            // entries can still be added under the lock.
            return (JsonSerializer.Serialize(bank.ToSave()), bank.Unsaved.ToList(), GuildBankConfig.LogKeep);
        }
    }

    /// <summary>保存が済んだ分だけ捨てる。保存中に積まれた分は残り、次の周回で取りに来る。</summary>
    public void BankSaved(int guildId, int count)
    {
        lock (_gate)
        {
            // Removes from the front only as many entries as were saved. Example: a snapshot took
            // 3 entries and 2 more arrived during the write; BankSaved(id, 3) leaves the 2 newer
            // ones. Math.Min keeps a count larger than the list from throwing.
            if (_banks.TryGetValue(guildId, out var bank))
                bank.Unsaved.RemoveRange(0, Math.Min(count, bank.Unsaved.Count));
        }
    }

    public void RestoreBanks(IEnumerable<(int Guild, GuildBankSave Save, List<GuildBankLogEntry> Log)> banks)
    {
        lock (_gate)
        {
            // Rebuilds from scratch and drops banks of guilds not in the table, so Restore has to
            // have run first.
            _banks.Clear();
            foreach (var (id, save, log) in banks)
                if (_guilds.ContainsKey(id)) _banks[id] = GuildBankData.FromSave(save, log);
        }
    }

    /// <summary>品数・お金・記録の数を、ギルド内の権利を調べずに出す。</summary>
    public (int Items, long Gold, int Log)? BankSummary(int guildId)
    {
        lock (_gate)
        {
            if (!_banks.TryGetValue(guildId, out var bank)) return null;
            var items = 0;
            // Counts occupied slots across the Inventory.Size grid, not the number of items
            // stacked in them.
            for (var i = 0; i < Inventory.Size; i++) if (bank.Grid[i] != null) items++;
            return (items, bank.Gold, bank.Log.Count);
        }
    }

    /// <summary>倉庫を見る権利がある人だけに送る。開いていない人のために、世代は必要になるまで作らない。</summary>
    private void PushBank(GuildRecord record, ServerPlayer except)
    {
        // The view is built only when the first eligible watcher is found (through ??=) and then
        // shared, so nothing is serialised when no one has the bank open.
        GuildBankView view = null;
        foreach (var member in record.Members)
        {
            if (!_online.TryGetValue(member.Key, out var online)) continue;
            if (ReferenceEquals(online, except)) continue;
            // The permission is checked again at send time, so a watcher whose rank lost Bank
            // stops receiving updates.
            if (!online.BankWatching || !record.Can(member, GuildPermission.Bank)) continue;
            online.Send(new GuildBankStateMsg { View = view ??= BankOf(record.Id).ToView() });
        }
    }

    /// <summary>
    /// Every timestamp in this class goes through Clock, so replacing Clock shifts expiries, rejoin
    /// locks and inactivity checks together.
    /// </summary>
    private long Now => Clock();

    /// <summary>
    /// All member-keyed dictionaries use this lower-cased name, so names differing only in case
    /// share one key.
    /// </summary>
    private static string KeyOf(ServerPlayer player) => player.Sheet.Name.ToLowerInvariant();

    /// <summary>時刻(Unix秒)の出どころ。ふつうは今。</summary>
    public Func<long> Clock { get; set; } = () => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>次に作るギルドの番号。</summary>
    private int _nextId = 1;

    /// <summary>
    /// Guards every collection below; each public member that touches them takes it, and the
    /// private helpers assume it is already held.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<int, GuildRecord> _guilds = new();
    private readonly Dictionary<string, GuildRecord> _byName = new();     // 小文字にした名前で引く
    private readonly Dictionary<string, GuildRecord> _byMember = new();   // 小文字にしたキャラクター名で引く
    /// <summary>
    /// Written on leave, kick and disband; read by Create and LockedUntil for the rejoin lock, and
    /// saved through _leavesDirty.
    /// </summary>
    private readonly Dictionary<string, long> _leftAt = new();            // 脱退・追放した時刻。再加入の鍵
    private readonly Dictionary<string, ServerPlayer> _online = new();
    /// <summary>
    /// Ids added by MarkDirty and emptied by TakeChanges.
    /// </summary>
    private readonly HashSet<int> _dirty = new();                         // 保存が必要なギルド
    /// <summary>
    /// Ids of disbanded guilds waiting to be reported to the store as deletions.
    /// </summary>
    private readonly List<int> _removed = new();
    /// <summary>
    /// Keys whose _leftAt value changed since the last TakeChanges.
    /// </summary>
    private readonly HashSet<string> _leavesDirty = new();
    /// <summary>
    /// Keyed by the invited player, so a player can hold at most one pending invite.
    /// </summary>
    private readonly Dictionary<string, Offer> _invites = new();          // 勧誘された人の鍵で引く

    // ---------- 勧誘・申請 ----------
    // 返事を待つあいだの約束。期限を過ぎたら立っていないのと同じ。永続化しない。

    private sealed class Offer { public int GuildId; public string From; public string FromKey; public long Expires; }
    /// <summary>
    /// At most one offer per guild in _handovers, mirrored by _handoverTarget keyed by the target;
    /// CancelHandover removes both together.
    /// </summary>
    private sealed class HandoverOffer { public string TargetKey; public string LeaderKey; public long Expires; }
    private readonly Dictionary<int, HandoverOffer> _handovers = new();
    private readonly Dictionary<string, int> _handoverTarget = new();     // 引き継ぎを受ける人の鍵からギルドを引く

    public int Count { get { lock (_gate) return _guilds.Count; } }

    /// <summary>
    /// The guild id as text, or an empty string for a player who is not in a guild.
    /// </summary>
    public string GuildOf(ServerPlayer player) { lock (_gate) return _byMember.TryGetValue(KeyOf(player), out var r) ? r.Id.ToString() : ""; }
    public string NameOf(ServerPlayer player) => NameOf(player.Sheet.Name);

    /// <summary>名前しか残っていないときに使う。オフラインでも、台帳にある間は見つかる。</summary>
    public string NameOf(string characterName)
    {
        // A null name is treated as empty, which matches no member.
        lock (_gate) return _byMember.TryGetValue((characterName ?? "").ToLowerInvariant(), out var r) ? r.Name : "";
    }

    /// <summary>ギルドに入っているかどうか。</summary>
    public bool InGuild(string characterName) => NameOf(characterName).Length > 0;

    public KingdomId? KingdomOf(ServerPlayer player)
    {
        lock (_gate) return _byMember.TryGetValue(KeyOf(player), out var r) ? r.Kingdom : null;
    }

    public GuildView ViewFor(ServerPlayer player)
    {
        lock (_gate) return _byMember.TryGetValue(KeyOf(player), out var r) ? BuildView(r) : null;
    }

    public GuildRecord Snapshot(string characterName)
    {
        // Returns a record rebuilt through GuildStore rather than the live record held here.
        lock (_gate) return _byMember.TryGetValue((characterName ?? "").ToLowerInvariant(), out var r) ? GuildStore.From(r).ToRecord() : null;
    }

    /// <summary>まだ入れない時刻(Unix秒)。留められていなければ 0。</summary>
    public long LockedUntil(string characterName)
    {
        // Example: left at 1000 with a 3600-second lock gives 4600; at Now 2000 it returns 4600,
        // and from 4600 on it returns 0.
        lock (_gate) return _leftAt.TryGetValue((characterName ?? "").ToLowerInvariant(), out var t) && t + GuildConfig.RejoinLockSeconds > Now ? t + GuildConfig.RejoinLockSeconds : 0;
    }

    public void Login(ServerPlayer player)
    {
        string key; GuildRecord record;
        lock (_gate)
        {
            key = KeyOf(player);
            // Every logged-in player is recorded, guild or not, so later pushes, SendTo and Seen
            // treat them as online.
            _online[key] = player;
            if (_byMember.TryGetValue(key, out record) && record.Find(player.Sheet.Name) is { } self)
            {
                // Level, class and last-seen come from the live sheet and are marked dirty so the
                // saved roster follows them.
                self.Level = player.Sheet.Stats.Level; self.Class = player.Sheet.Class; self.LastSeen = Now;
                MarkDirty(record);
                // Other online members get the updated roster; the player who just logged in is
                // excluded here.
                Push(record, player);
            }
        }
    }

    /// <summary>今の接続のときだけ外す。指導者の引き継ぎを取り消したら true。</summary>
    public bool Logout(ServerPlayer player)
    {
        string key; ServerPlayer online; GuildRecord record;
        var cancelled = false;
        lock (_gate)
        {
            key = KeyOf(player);
            // A logout from an older connection after a newer login under the same name does
            // nothing, because only the stored instance is removed.
            if (!_online.TryGetValue(key, out online) || !ReferenceEquals(online, player)) return false;
            _online.Remove(key);
            // A pending invite to this player is dropped without telling the inviter.
            _invites.Remove(key);
            if (_byMember.TryGetValue(key, out record) && record.Find(player.Sheet.Name) is { } self)
            {
                self.Level = player.Sheet.Stats.Level; self.Class = player.Sheet.Class; self.LastSeen = Now;
                MarkDirty(record);
                // A leader logging out cancels their own offer without a refund and reports it
                // through the return value; a target logging out cancels the offer with a refund
                // to the leader.
                if (self.IsLeader) cancelled = CancelHandover(record, refund: false);
                else if (_handoverTarget.TryGetValue(key, out var inFlight) && inFlight == record.Id) CancelHandover(record, refund: true);
                Push(record, null);
            }
            return cancelled;
        }
    }

    public GuildResult Create(ServerPlayer founder, string name)
    {
        // Trimmed before validation; uniqueness is then checked on the lower-cased form.
        name = (name ?? "").Trim();
        var key = KeyOf(founder);
        lock (_gate)
        {
            if (_byMember.ContainsKey(key)) return GuildResult.AlreadyInGuild;
            if (!GuildRules.ValidName(name)) return GuildResult.NameBad;
            if (_byName.ContainsKey(name.ToLowerInvariant())) return GuildResult.NameTaken;
            var now = Now;
            // The rejoin lock also stops a recent leaver from founding a new guild.
            if (_leftAt.TryGetValue(key, out var left) && now < left + GuildConfig.RejoinLockSeconds) return GuildResult.Locked;

            // Ids come from an increasing counter that Restore moves past every loaded id, so a
            // new guild never reuses one.
            var record = GuildRecord.Create(_nextId++, name, founder.Sheet.Kingdom, founder.Sheet.Name, founder.Sheet.Stats.Level, founder.Sheet.Class, now);
            Register(record);
            MarkDirty(record);
            Push(record, null);
            return GuildResult.Ok;
        }
    }

    public GuildResult Leave(ServerPlayer player)
    {
        lock (_gate)
        {
            if (!TryActor(player, out var record, out var self)) return GuildResult.NotInGuild;
            // A leader has to hand over leadership or disband instead of leaving.
            if (self.IsLeader) return GuildResult.LeaderCannotLeave;
            RemoveMember(record, self);
            // The leaver is already out of Members, so Notify and Push miss them; they get the
            // notice and a GuildStateMsg with no view sent directly.
            Notify(record, "left", self.Name);
            player.Send(new GuildNoticeEventMsg { Code = "left", Name = self.Name });
            player.Send(new GuildStateMsg());
            Push(record, null);
            return GuildResult.Ok;
        }
    }

    public GuildResult Kick(ServerPlayer actor, string targetName)
    {
        lock (_gate)
        {
            if (!TryActor(actor, out var record, out var self)) return GuildResult.NotInGuild;
            var target = record.Find(targetName);
            if (target == null) return GuildResult.NotFound;
            // Whether the actor outranks the target is decided inside CanKick.
            if (!record.CanKick(self, target)) return GuildResult.NoRight;
            RemoveMember(record, target);
            Notify(record, "kicked", target.Name);
            // Only an online target hears of the kick; everyone else learns through the roster
            // push.
            if (_online.TryGetValue(target.Key, out var online))
            {
                online.Send(new GuildNoticeEventMsg { Code = "kicked", Name = target.Name });
                online.Send(new GuildStateMsg());
            }
            Push(record, null);
            return GuildResult.Ok;
        }
    }

    public GuildResult Disband(ServerPlayer leader)
    {
        lock (_gate)
        {
            if (!TryActor(leader, out var record, out var self)) return GuildResult.NotInGuild;
            if (self.IsLeader is false) return GuildResult.NotLeader;
            // 中身があるまま消えると、預けたものが戻りようがなくなる。
            if (_banks.TryGetValue(record.Id, out var bank) && !bank.IsEmpty) return GuildResult.BankNotEmpty;
            // Reached only when the bank is empty or was never created.
            _banks.Remove(record.Id);
            // Pending invites and any handover offer are withdrawn first, so their targets get end
            // messages and the leader receives the refund.
            CancelInvitesTo(record);
            CancelHandover(record, refund: true);
            var now = Now;
            // Every member gets a leave time, so disbanding starts the rejoin lock for all of
            // them.
            foreach (var member in record.Members.ToList())
            {
                _byMember.Remove(member.Key);
                _leftAt[member.Key] = now;
                _leavesDirty.Add(member.Key);
                if (_online.TryGetValue(member.Key, out var online))
                {
                    online.Send(new GuildNoticeEventMsg { Code = "disbanded", Name = record.Name });
                    online.Send(new GuildStateMsg());
                }
            }
            _guilds.Remove(record.Id);
            _byName.Remove(record.Name.ToLowerInvariant());
            // Dropped from the dirty set and queued as removed, so the next TakeChanges deletes
            // the guild rather than saving it.
            _dirty.Remove(record.Id);
            _removed.Add(record.Id);
            return GuildResult.Ok;
        }
    }

    public GuildResult SetRankName(ServerPlayer actor, int rank, string name)
    {
        lock (_gate)
        {
            if (!TryLeader(actor, out var record, out var denied)) return denied;
            var cleaned = GuildRules.CleanRankName(name);
            // CleanRankName returns null for names it cannot use, and that counts the same as a
            // bad rank index.
            if (!GuildRecord.ValidRank(rank) || cleaned is null) return GuildResult.Invalid;
            record.Ranks[rank].Name = cleaned;
            MarkDirty(record);
            Push(record, null);
            return GuildResult.Ok;
        }
    }

    public GuildResult SetRankPermissions(ServerPlayer actor, int rank, int permissions)
    {
        lock (_gate)
        {
            if (!TryLeader(actor, out var record, out var denied)) return denied;
            if (!GuildRecord.ValidRank(rank)) return GuildResult.Invalid;
            // Bits outside GuildPermission.All are masked off before the cast, so unknown flags
            // from the client never reach the rank.
            record.Ranks[rank].Permissions = (GuildPermission)(permissions & (int)GuildPermission.All);
            MarkDirty(record);
            Push(record, null);
            return GuildResult.Ok;
        }
    }

    public GuildResult SetMemberRank(ServerPlayer actor, string targetName, int rank)
    {
        lock (_gate)
        {
            if (!TryLeader(actor, out var record, out var denied)) return denied;
            var target = record.Find(targetName);
            if (target == null) return GuildResult.NotFound;
            // The leader's rank is fixed here; leadership moves only through MakeLeader in
            // AnswerHandover and Maintain.
            if (target.IsLeader || !GuildRecord.ValidRank(rank)) return GuildResult.Invalid;
            target.Rank = rank;
            MarkDirty(record);
            Push(record, null);
            return GuildResult.Ok;
        }
    }

    public GuildResult SetNotice(ServerPlayer actor, string text)
    {
        lock (_gate)
        {
            if (!TryActor(actor, out var record, out var self)) return GuildResult.NotInGuild;
            text = GuildRules.CleanNotice(text);
            // Text that cleans down to nothing is a request to clear the notice, which follows a
            // different rule from setting one.
            if (text.Length == 0)
            {
                // 消すのも自分で決めた文を消すのだから、決めた本人か指導者にする
                if (!self.IsLeader && !string.Equals(record.NoticeBy, self.Name, StringComparison.OrdinalIgnoreCase))
                    return GuildResult.NoRight;
                record.Notice = ""; record.NoticeBy = "";
            }
            else
            {
                if (!record.Can(self, GuildPermission.Notice)) return GuildResult.NoRight;
                record.Notice = text; record.NoticeBy = self.Name;
            }
            MarkDirty(record);
            Push(record, null);
            return GuildResult.Ok;
        }
    }

    /// <summary>起動時に台帳から戻す。名前が重なるものと、誰もいないものは読まない。</summary>
    public void Restore(IEnumerable<GuildStore> stores, IDictionary<string, long> leaves)
    {
        lock (_gate)
        {
            // Banks, invites, handovers, online players and _nextId are not reset here.
            _guilds.Clear(); _byName.Clear(); _byMember.Clear(); _leftAt.Clear();
            _dirty.Clear(); _removed.Clear(); _leavesDirty.Clear();
            foreach (var store in stores)
            {
                var record = store.ToRecord();
                // The first guild to claim a name wins and later duplicates are skipped; guilds
                // with no members are skipped too.
                if (_byName.ContainsKey(record.Name.ToLowerInvariant()) || record.Members.Count == 0) continue;
                Register(record);
                // Example: loading ids 3 and 7 leaves _nextId at 8, or higher if it already was.
                _nextId = Math.Max(_nextId, record.Id + 1);
            }
            // Leave times from the store replace any in memory under the same key.
            foreach (var pair in leaves) _leftAt[pair.Key] = pair.Value;
        }
    }

    /// <summary>保存が終わったものだとその場で決める。書けなかった束はRequeueで積み直す。</summary>
    public GuildChanges TakeChanges()
    {
        lock (_gate)
        {
            var result = new GuildChanges();
            // Dirty ids whose guild no longer exists are skipped.
            foreach (var id in _dirty) if (_guilds.TryGetValue(id, out var record)) result.Guilds.Add(GuildStore.From(record));
            result.Removed.AddRange(_removed);
            foreach (var key in _leavesDirty) result.Leaves[key] = _leftAt[key];
            // The sets are emptied now, so anything changed after this call belongs to the next
            // batch; if the write fails, Requeue restores the marks.
            _dirty.Clear(); _removed.Clear(); _leavesDirty.Clear();
            return result;
        }
    }

    public void Requeue(GuildChanges changes)
    {
        lock (_gate)
        {
            // Only the ids are marked again; the next TakeChanges rebuilds each store from the
            // live record, and guilds removed meanwhile are skipped.
            foreach (var store in changes.Guilds) if (_guilds.ContainsKey(store.Id)) _dirty.Add(store.Id);
            _removed.AddRange(changes.Removed);
            foreach (var key in changes.Leaves.Keys) _leavesDirty.Add(key);
        }
    }

    public bool HasChanges { get { lock (_gate) return _dirty.Count > 0 || _removed.Count > 0 || _leavesDirty.Count > 0; } }

    // ---------- 記録に触れる ----------

    private void Register(GuildRecord record)
    {
        // Overwrites whatever the three indexes held; Create and Restore check the name first.
        _guilds[record.Id] = record;
        _byName[record.Name.ToLowerInvariant()] = record;
        foreach (var member in record.Members) _byMember[member.Key] = record;
    }

    private void MarkDirty(GuildRecord record) => _dirty.Add(record.Id);

    private bool TryActor(ServerPlayer player, out GuildRecord record, out GuildMemberRecord self)
    {
        self = null;
        // Succeeds only when the name index points to a guild and that guild's roster still holds
        // the player.
        return _byMember.TryGetValue(KeyOf(player), out record) && (self = record.Find(player.Sheet.Name)) != null;
    }

    private bool TryLeader(ServerPlayer player, out GuildRecord record, out GuildResult result)
    {
        result = GuildResult.Ok;
        if (!TryActor(player, out record, out var self)) { result = GuildResult.NotInGuild; return false; }
        if (!self.IsLeader) { result = GuildResult.NotLeader; return false; }
        return true;
    }

    private void RemoveMember(GuildRecord record, GuildMemberRecord member)
    {
        // A member who was the target of a pending handover cancels it, with a refund to the
        // leader, before being removed.
        if (_handoverTarget.TryGetValue(member.Key, out var pending) && pending == record.Id) CancelHandover(record, refund: true);
        record.Members.Remove(member);
        _byMember.Remove(member.Key);
        // Starts the rejoin lock and flags the leave time for saving.
        _leftAt[member.Key] = Now;
        _leavesDirty.Add(member.Key);
        MarkDirty(record);
    }

    /// <summary>
    /// Writes online members' live level and class into the records themselves without marking them
    /// dirty, so the next save picks them up only if something else marks the guild.
    /// </summary>
    private GuildView BuildView(GuildRecord record)
    {
        // 今の値を渡してから、画面用の副本で返す
        foreach (var member in record.Members)
            if (_online.TryGetValue(member.Key, out var online))
            {
                member.Level = online.Sheet.Stats.Level;
                member.Class = online.Sheet.Class;
            }
        // The online flag for each member comes from _online at the moment the view is built.
        return record.ToView(member => _online.ContainsKey(member.Key));
    }

    private void Push(GuildRecord record, ServerPlayer except)
    {
        // One message is built and sent to every recipient.
        var msg = new GuildStateMsg { View = BuildView(record) };
        foreach (var member in record.Members)
            if (_online.TryGetValue(member.Key, out var online) && !ReferenceEquals(online, except)) online.Send(msg);
    }

    private void Notify(GuildRecord record, string code, string name)
    {
        var msg = new GuildNoticeEventMsg { Code = code, Name = name };
        foreach (var member in record.Members)
            if (_online.TryGetValue(member.Key, out var online)) online.Send(msg);
    }

    // ---------- ギルドスキル ----------
    public GuildSkillResult SkillApply(ServerPlayer player, GuildSkillMsg message,
        out int guildId, bool inWar = false)
    {
        guildId = 0;
        lock (_gate)
        {
            if (!TryActor(player, out var record, out var self)) return GuildSkillResult.NotInGuild;
            var state = record.Skills;
            var result = GuildSkillResult.Ok;
            var economy = false;
            switch (message)
            {
                // Only the leader can raise the level; the gold comes out of the guild bank and is
                // logged with the new level and the amount spent.
                case GuildLevelUpMsg:
                    if (!self.IsLeader) return GuildSkillResult.NotLeader;
                    var bank = BankOf(record.Id);
                    result = GuildSkillRules.LevelUp(state, bank, out var spent);
                    if (result == GuildSkillResult.Ok)
                    {
                        bank.AddLog(new GuildBankLogEntry { At = Now, Who = self.Name, Kind = GuildBankLogEntry.KindSkillLevel, Count = state.Level, Gold = spent });
                        economy = true;
                    }
                    break;
                case GuildSkillPointMsg point:
                    result = record.Can(self, GuildPermission.Skills) ? GuildSkillRules.SetPoint(state, point.Skill) : GuildSkillResult.NoRight;
                    break;
                case GuildManaFillMsg fill:
                    // Filling mana spends bank gold, so it needs both the Skills and the Bank
                    // permission.
                    if (!record.Can(self, GuildPermission.Skills) || !record.Can(self, GuildPermission.Bank))
                        return GuildSkillResult.NoRight;
                    var manaBank = BankOf(record.Id);
                    result = GuildSkillRules.FillMana(state, manaBank, fill.Amount, out var mana, out var manaGold);
                    if (result == GuildSkillResult.Ok)
                    {
                        manaBank.AddLog(new GuildBankLogEntry { At = Now, Who = self.Name, Kind = GuildBankLogEntry.KindMana, Count = (int)mana, Gold = manaGold });
                        economy = true;
                    }
                    break;
                case GuildSkillUseMsg use:
                    // Readiness is judged from the player's own GuildSkillReadyAt and the inWar
                    // flag passed by the caller.
                    result = record.Can(self, GuildPermission.Skills)
                        ? GuildSkillRules.Use(state, use.Skill, Now, player.GuildSkillReadyAt, inWar)
                        : GuildSkillResult.NoRight;
                    break;
                default: return GuildSkillResult.Unknown;
            }
            // On failure guildId stays 0 and nothing is pushed.
            if (result != GuildSkillResult.Ok) return result;
            guildId = record.Id;
            Push(record, null);
            // Level-ups and mana fills change bank gold; the actor sees the new bank only with the
            // Bank right, and other open watchers get it through PushBank.
            if (economy && record.Can(self, GuildPermission.Bank))
                player.Send(new GuildBankStateMsg { View = BankOf(record.Id).ToView() });
            if (economy) PushBank(record, player);
            return GuildSkillResult.Ok;
        }
    }

    public string SkillsSnapshot(int guildId)
    {
        lock (_gate)
            return _guilds.TryGetValue(guildId, out var record)
                ? JsonSerializer.Serialize(record.Skills.ToView())
                : null;
    }

    public void RestoreSkills(IEnumerable<(int Guild, GuildSkillsView Skills)> skills)
    {
        lock (_gate)
        {
            // Entries for unknown guild ids are skipped, so Restore must come first.
            foreach (var (id, view) in skills)
                if (_guilds.TryGetValue(id, out var record))
                    record.Skills = GuildSkillState.From(view);
        }
    }

    public GuildSkillsView SkillsOf(int guildId)
    {
        lock (_gate)
            return _guilds.TryGetValue(guildId, out var record) ? record.Skills.ToView() : null;
    }

    // ---------- 勧誘 ----------

    /// <summary>返事待ちの勧誘も人数に数え、最大人数を超えないようにする。</summary>
    public GuildResult Invite(ServerPlayer actor, ServerPlayer target)
    {
        lock (_gate)
        {
            if (!TryActor(actor, out var record, out var self)) return GuildResult.NotInGuild;
            if (!record.Can(self, GuildPermission.Invite)) return GuildResult.NoRight;
            var targetKey = KeyOf(target);
            // Busy covers both a target already in a guild and a target already holding any
            // invite.
            if (_byMember.ContainsKey(targetKey) || _invites.ContainsKey(targetKey)) return GuildResult.Busy;
            if (target.Sheet.Kingdom != record.Kingdom) return GuildResult.Kingdom;
            // Example: with MaxMembers 50, 47 members and 3 pending invites, 47 + 3 >= 50 returns
            // Full.
            var reserved = _invites.Values.Count(o => o.GuildId == record.Id);
            if (record.Members.Count + reserved >= GuildConfig.MaxMembers) return GuildResult.Full;
            _invites[targetKey] = new Offer { GuildId = record.Id, From = self.Name, FromKey = self.Key, Expires = Now + GuildConfig.InviteSeconds };
            target.Send(new GuildInviteRecvMsg { Guild = record.Name, From = self.Name, Seconds = GuildConfig.InviteSeconds });
            return GuildResult.Ok;
        }
    }

    public GuildResult AnswerInvite(ServerPlayer player, bool accept)
    {
        lock (_gate)
        {
            var key = KeyOf(player);
            // The invite is removed first, so it is used up even when the answer fails below.
            if (!_invites.Remove(key, out var offer)) return GuildResult.NoInvite;
            player.Send(new GuildInviteEndMsg());
            if (!_guilds.TryGetValue(offer.GuildId, out var record)) return GuildResult.NotFound;
            if (!accept)
            {
                if (_online.TryGetValue(offer.FromKey, out var from))
                    from.Send(new GuildNoticeEventMsg { Code = "declined", Name = player.Sheet.Name });
                return GuildResult.Ok;
            }
            // 受け取った後でも、時間のあいだに別の面で入っているかもしれない
            if (_byMember.ContainsKey(key)) return GuildResult.AlreadyInGuild;
            if (record.Members.Count >= GuildConfig.MaxMembers) return GuildResult.Full;
            if (player.Sheet.Kingdom != record.Kingdom) return GuildResult.Kingdom;

            // The new member takes GuildRules.DefaultRank and is indexed by the same lower-cased
            // key.
            record.Members.Add(new GuildMemberRecord
            {
                Name = player.Sheet.Name, Level = player.Sheet.Stats.Level,
                Class = player.Sheet.Class, Rank = GuildRules.DefaultRank, LastSeen = Now,
            });
            _byMember[key] = record;
            MarkDirty(record);
            Notify(record, "joined", player.Sheet.Name);
            Push(record, null);
            return GuildResult.Ok;
        }
    }

    // ---------- 指導者の引き継ぎ ----------

    /// <summary>指導者が引き継ぎを申し出る。期限までに返事がなければ取り消す。</summary>
    public GuildResult StartHandover(ServerPlayer leader, string targetName)
    {
        lock (_gate)
        {
            if (!TryLeader(leader, out var record, out var denied)) return denied;
            var target = record.Find(targetName);
            // The target must be online as well as in the roster, or the result is NotFound.
            if (target == null || !_online.TryGetValue(target.Key, out var online)) return GuildResult.NotFound;
            if (target.IsLeader) return GuildResult.Invalid;
            // The level is refreshed from the live sheet before the minimum-level check.
            target.Level = online.Sheet.Stats.Level;
            if (target.Level < GuildConfig.SuccessorMinLevel) return GuildResult.SuccessorLevel;
            // Only one handover per guild can be pending; a second request returns Busy.
            if (_handovers.ContainsKey(record.Id)) return GuildResult.Busy;          // 一つずつしか通らない
            _handovers[record.Id] = new HandoverOffer { TargetKey = target.Key, LeaderKey = KeyOf(leader),
                Expires = Now + GuildConfig.SuccessorSeconds };
            _handoverTarget[target.Key] = record.Id;
            online.Send(new GuildSuccessorRecvMsg { Guild = record.Name, From = leader.Sheet.Name,
                Seconds = GuildConfig.SuccessorSeconds });
            return GuildResult.Ok;
        }
    }

    public GuildResult AnswerHandover(ServerPlayer player, bool accept)
    {
        lock (_gate)
        {
            var key = KeyOf(player);
            // The target map, the guild table and the offer table must all agree, otherwise there
            // is no offer to answer.
            if (!_handoverTarget.TryGetValue(key, out var guildId)
                || !_guilds.TryGetValue(guildId, out var record)
                || !_handovers.TryGetValue(guildId, out var offer)) return GuildResult.NoInvite;

            if (!accept)
            {
                CancelHandover(record, refund: true);
                SendTo(offer.LeaderKey, new GuildNoticeEventMsg { Code = "declined", Name = player.Sheet.Name });
                return GuildResult.Ok;
            }
            var member = record.Find(player.Sheet.Name);
            // Any failure after acceptance cancels the offer with a refund, so the leader can try
            // again.
            if (member == null) { CancelHandover(record, refund: true); return GuildResult.NotFound; }
            member.Level = player.Sheet.Stats.Level;
            if (member.Level < GuildConfig.SuccessorMinLevel) { CancelHandover(record, refund: true); return GuildResult.SuccessorLevel; }
            // A completed handover cancels without a refund.
            CancelHandover(record, refund: false);
            record.MakeLeader(member);
            MarkDirty(record);
            Notify(record, "leader", member.Name);
            Push(record, null);
            return GuildResult.Ok;
        }
    }

    public void Expire()
    {
        lock (_gate)
        {
            var now = Now;
            // Expired entries are copied with ToList before removal, because the dictionary cannot
            // change while it is enumerated; an entry expires at its Expires second itself.
            foreach (var pair in _invites.Where(pair => pair.Value.Expires <= now).ToList())
            {
                _invites.Remove(pair.Key);
                if (_online.TryGetValue(pair.Key, out var target))
                {
                    target.Send(new GuildInviteEndMsg());
                    SendTo(pair.Value.FromKey, new GuildNoticeEventMsg
                    { Code = "expired", Name = target.Sheet.Name });
                }
            }
            foreach (var pair in _handovers.Where(pair => pair.Value.Expires <= now).ToList())
            {
                // When the guild is gone, both maps are cleaned directly, since CancelHandover
                // needs the record.
                if (!_guilds.TryGetValue(pair.Key, out var record)) { _handovers.Remove(pair.Key); _handoverTarget.Remove(pair.Value.TargetKey); continue; }
                SendTo(pair.Value.LeaderKey, new GuildNoticeEventMsg { Code = "expired", Name = pair.Value.TargetKey });
                CancelHandover(record, refund: true);
            }
        }
    }

    /// <summary>指導者が長く姿を見せないとき、残った人から一番最近に姿を見せた人に渡す。</summary>
    /// <returns>渡したギルド数。</returns>
    public int Maintain()
    {
        lock (_gate)
        {
            var now = Now;
            var taken = 0;
            foreach (var record in _guilds.Values.ToList())
            {
                var leader = record.Leader;
                // A leader stays if online or seen within InactiveSeconds. Example: with 100, now
                // 1000 and last seen 850, the gap is 150, so the leader is replaced.
                if (leader != null && now - Seen(leader, now) <= GuildConfig.InactiveSeconds) continue;
                // Online members count as seen now, so they rank ahead of offline ones; ties keep
                // roster order, because OrderByDescending is stable.
                var heir = record.Members.Where(member => !ReferenceEquals(member, leader))
                    .OrderByDescending(member => Seen(member, now)).FirstOrDefault();
                // A guild with no leader record still picks an heir from all members.
                if (heir == null) continue;                                  // 残っているのが指導者本人だけ
                CancelHandover(record, refund: true);
                record.MakeLeader(heir);
                MarkDirty(record);
                Notify(record, "leader", heir.Name);
                Push(record, null);
                taken++;
            }
            return taken;
        }
    }

    /// <summary>
    /// Online members count as seen at the current time instead of their stored LastSeen.
    /// </summary>
    private long Seen(GuildMemberRecord member, long now) => _online.ContainsKey(member.Key) ? now : member.LastSeen;

    private void SendTo(string key, ServerMsg message)
    {
        if (_online.TryGetValue(key, out var online)) online.Send(message);
    }

    /// <summary>引き継ぎの申し出を取り消す。refund なら指導者に戻し分を一つ積む。</summary>
    private bool CancelHandover(GuildRecord record, bool refund)
    {
        // Returns false when nothing is pending, so every caller can call it without checking
        // first.
        if (!_handovers.Remove(record.Id, out var offer)) return false;
        _handoverTarget.Remove(offer.TargetKey);
        SendTo(offer.TargetKey, new GuildSuccessorEndMsg());
        if (refund && _online.TryGetValue(offer.LeaderKey, out var leader))
            Interlocked.Increment(ref leader.GuildItemRefund);
        return true;
    }

    private void CancelInvitesTo(GuildRecord record)
    {
        // Matching invites are copied before removal so the dictionary can be changed inside the
        // loop.
        foreach (var pair in _invites.Where(pair => pair.Value.GuildId == record.Id).ToList())
        {
            _invites.Remove(pair.Key);
            SendTo(pair.Key, new GuildInviteEndMsg());
        }
    }

    // ---------- ギルド戦・ランク ----------

    public GuildWarDirectory Wars => LazyInitializer.EnsureInitialized(ref _wars, () => new GuildWarDirectory(this));

    /// <summary>キャラクターの鍵からギルド番号を引く。入っていなければ 0。</summary>
    public int GuildIdOfKey(string characterKey)
    {
        // The key is looked up as given, with no lower-casing, unlike the name-based lookups.
        lock (_gate) return _byMember.TryGetValue(characterKey ?? "", out var r) ? r.Id : 0;
    }

    public int GuildIdOf(ServerPlayer player) => GuildIdOfKey(KeyOf(player));

    public bool Exists(int guildId)
    {
        lock (_gate) return _guilds.ContainsKey(guildId);
    }

    public bool TryFindByName(string name, out int id, out string canonical, out KingdomId kingdom)
    {
        lock (_gate)
        {
            // Trimmed and lower-cased to match _byName; canonical returns the name as stored.
            if (_byName.TryGetValue((name ?? "").Trim().ToLowerInvariant(), out var r))
            {
                id = r.Id; canonical = r.Name; kingdom = r.Kingdom;
                return true;
            }
        }
        id = 0; canonical = ""; kingdom = KingdomId.Yellow;
        return false;
    }

    public string NameById(int guildId)
    {
        lock (_gate) return _guilds.TryGetValue(guildId, out var r) ? r.Name : "";
    }

    public bool IsLeaderKey(string characterKey)
    {
        lock (_gate)
            return _byMember.TryGetValue(characterKey ?? "", out var r) && r.Find(characterKey) is { } member && member.IsLeader;
    }

    public bool CanFightKey(string characterKey)
    {
        lock (_gate)
            return _byMember.TryGetValue(characterKey ?? "", out var r) && r.Find(characterKey) is { } member && r.Can(member, GuildPermission.Fighter);
    }

    public int FighterCount(int guildId)
    {
        lock (_gate)
            return _guilds.TryGetValue(guildId, out var record)
                ? record.Members.Count(member => record.Can(member, GuildPermission.Fighter))
                : 0;
    }

    /// <summary>戦える人の一覧。指導者が先、あとは名前順。</summary>
    public List<GuildFighterInfo> FightersOf(int guildId)
    {
        lock (_gate)
        {
            if (!_guilds.TryGetValue(guildId, out var record)) return new List<GuildFighterInfo>();
            // Leader first, then names compared without case; the level is the live one for online
            // members.
            return record.Members.Where(member => record.Can(member, GuildPermission.Fighter))
                .OrderByDescending(member => member.IsLeader)
                .ThenBy(member => member.Name, StringComparer.OrdinalIgnoreCase)
                .Select(member => new GuildFighterInfo(member.Name,
                    _online.TryGetValue(member.Key, out var online) ? online.Sheet.Stats.Level : member.Level,
                    member.Class, _online.ContainsKey(member.Key), member.IsLeader))
                .ToList();
        }
    }

    /// <summary>
    /// Null when the guild is unknown, has no leader, or its leader is offline.
    /// </summary>
    public ServerPlayer LeaderOnline(int guildId)
    {
        lock (_gate)
            return _guilds.TryGetValue(guildId, out var record) && record.Leader is { } leader
                && _online.TryGetValue(leader.Key, out var online) ? online : null;
    }

    public List<ServerPlayer> OnlineMembers(int guildId)
    {
        lock (_gate)
        {
            if (!_guilds.TryGetValue(guildId, out var record)) return new List<ServerPlayer>();
            return record.Members
                .Select(member => _online.TryGetValue(member.Key, out var online) ? online : null)
                .Where(online => online != null)
                .ToList();
        }
    }

    public List<ServerPlayer> OnlineFighters(int guildId)
    {
        lock (_gate)
        {
            if (!_guilds.TryGetValue(guildId, out var record)) return new List<ServerPlayer>();
            return record.Members.Where(member => record.Can(member, GuildPermission.Fighter))
                .Select(member => _online.TryGetValue(member.Key, out var online) ? online : null)
                .Where(online => online != null)
                .ToList();
        }
    }

    public long RankPointsOf(int guildId)
    {
        lock (_gate) return _guilds.TryGetValue(guildId, out var record) ? record.Skills.RankPoints : 0;
    }

    /// <summary>ランク点を動かす。実際に動いた量を返す。</summary>
    public int ApplyRank(int guildId, int delta)
    {
        lock (_gate)
        {
            if (!_guilds.TryGetValue(guildId, out var record)) return 0;
            // The effective change is computed from the points before Apply runs, and that value
            // is what gets returned.
            var applied = GuildWarRank.EffectiveDelta(record.Skills.RankPoints, delta);
            record.Skills.RankPoints = GuildWarRank.Apply(record.Skills.RankPoints, delta);
            Push(record, null);
            return applied;
        }
    }

    public void SendToGuild(int guildId, ServerMsg message)
    {
        // OnlineMembers returns its own list under the lock, so the sends here run after the lock
        // is released.
        foreach (var online in OnlineMembers(guildId)) online.Send(message);
    }
}
