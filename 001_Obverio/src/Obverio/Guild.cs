/*
 * Holds a guild's bank and a local copy of its membership. The two config classes read their JSON
 * file on first access and keep it until Reload. GuildBankData stores a 180-slot item grid, gold
 * and a capped log. ToSave and FromSave round-trip it, and ToView builds a snapshot with the
 * newest log entries first. GuildBankRules moves items and gold between a player's Inventory and
 * the bank, returning a GuildBankResult that ErrorCode turns into a string key. GuildData is
 * rebuilt from a GuildView by Set and raises Changed after every update.
 */
namespace Obverio;

public sealed class GuildBankFile
{
    public int Pages { get; set; } = 2;
    public long MaxGold { get; set; } = 2_000_000_000;
    public int LogKeep { get; set; } = 500;
    public int LogShow { get; set; } = 50;
}

public static class GuildBankConfig
{
    private static GuildBankFile? _data;
    /// <summary>
    /// The file is read on first access and cached; Reload only drops the cache, so the next
    /// property read loads the file again.
    /// </summary>
    private static GuildBankFile Data => _data ??= DataFiles.Read<GuildBankFile>("guild_bank.json");
    public static void Reload() => _data = null;

    /// <summary>
    /// Bounds the configured page count to 1..4, so 0 becomes 1 and 7 becomes 4.
    /// </summary>
    public static int Pages => Math.Clamp(Data.Pages, 1, 4);
    /// <summary>
    /// These floors keep a zero or negative value in the file from emptying the log or blocking
    /// every deposit; a MaxGold of 0 becomes 1.
    /// </summary>
    public static long MaxGold => Math.Max(1, Data.MaxGold);
    public static int LogKeep => Math.Max(1, Data.LogKeep);
    public static int LogShow => Math.Max(1, Data.LogShow);
}

public sealed class GuildBankLogEntry
{
    public const string KindDeposit = "deposit";
    public const string KindWithdraw = "withdraw";
    public const string KindGoldIn = "gold_in";
    public const string KindGoldOut = "gold_out";
    public const string KindSkillLevel = "skill_level";
    public const string KindMana = "mana_fill";

    public long At { get; set; }
    public string Who { get; set; } = "";
    public string Kind { get; set; } = KindDeposit;
    public string ItemId { get; set; } = "";
    public int Count { get; set; }
    public int Plus { get; set; }
    public long Gold { get; set; }
}

public sealed class GuildBankData
{
    /// <summary>
    /// Every scan in this class (IsEmpty, ToSave, FromSave, ToView) covers all 180 slots, whatever
    /// the number of unlocked pages.
    /// </summary>
    private const int SlotCount = 180;

    /// <summary>
    /// A new bank starts with the configured page count; FromSave overwrites it with the saved
    /// value.
    /// </summary>
    public Inventory Grid { get; } = new() { UnlockedPages = GuildBankConfig.Pages };
    public long Gold { get; set; }

    public List<GuildBankLogEntry> Log { get; } = new();
    /// <summary>
    /// Receives every entry that AddLog adds and is not trimmed by LogKeep; nothing in this class
    /// empties it.
    /// </summary>
    public List<GuildBankLogEntry> Unsaved { get; } = new();

    public bool IsEmpty
    {
        get
        {
            // A positive gold balance alone makes the bank non-empty, so the slot scan is skipped.
            if (Gold > 0)
            {
                return false;
            }
            for (int slot = 0; slot < SlotCount; slot++)
            {
                if (Grid[slot] != null)
                {
                    return false;
                }
            }
            return true;
        }
    }

    public void AddLog(GuildBankLogEntry entry)
    {
        Log.Add(entry);
        Unsaved.Add(entry);
        // Drops the oldest entries from the front. With LogKeep 500, adding the 501st entry
        // removes index 0. The loop also shrinks the log in one call if LogKeep was lowered after
        // a Reload.
        while (Log.Count > GuildBankConfig.LogKeep)
        {
            Log.RemoveAt(0);
        }
    }

    public GuildBankSave ToSave()
    {
        var save = new GuildBankSave { Pages = Grid.UnlockedPages, Gold = Gold };
        for (int slot = 0; slot < SlotCount; slot++)
        {
            ItemStack? stack = Grid[slot];
            if (stack != null)
            {
                save.Items.Add(StackSave.From(slot, stack));
            }
        }
        return save;
    }

    public static GuildBankData FromSave(GuildBankSave save, IEnumerable<GuildBankLogEntry>? log = null)
    {
        var bank = new GuildBankData();
        // A null save is treated as a default one: 2 pages, no gold and no items.
        save ??= new GuildBankSave();
        // Saved pages are clamped to 1..4 on their own and do not depend on the current
        // GuildBankConfig.Pages.
        bank.Grid.UnlockedPages = Math.Clamp(save.Pages, 1, 4);
        // A negative balance loads as 0, and one above MaxGold loads as MaxGold.
        bank.Gold = Math.Clamp(save.Gold, 0, GuildBankConfig.MaxGold);
        foreach (StackSave stack in save.Items ?? new List<StackSave>())
        {
            // Stacks with a slot outside 0..179, a count of zero or less, or an unknown item id
            // are dropped here, so they are absent from the next ToSave.
            if (stack.Slot >= 0 && stack.Slot < SlotCount && stack.Count > 0
                && ItemDatabase.Get(stack.ItemId) != null)
            {
                bank.Grid.Set(stack.Slot, stack.ToStack());
            }
        }
        bank.Grid.Repack();
        if (log != null)
        {
            // Entries are added directly rather than through AddLog, so they do not go into
            // Unsaved and are not trimmed to LogKeep.
            bank.Log.AddRange(log);
        }
        return bank;
    }

    public GuildBankView ToView()
    {
        var view = new GuildBankView
        {
            Pages = Grid.UnlockedPages,
            Gold = Gold,
            MaxGold = GuildBankConfig.MaxGold,
        };
        for (int slot = 0; slot < SlotCount; slot++)
        {
            ItemStack? stack = Grid[slot];
            if (stack != null)
            {
                view.Items.Add(StackSave.From(slot, stack));
            }
        }
        // Walks backwards so the newest entries come first. With 120 entries and LogShow 50,
        // indices 119 down to 70 are sent.
        for (int i = Log.Count - 1; i >= 0 && view.Log.Count < GuildBankConfig.LogShow; i--)
        {
            view.Log.Add(Log[i]);
        }
        return view;
    }
}

public sealed class GuildBankSave
{
    public int Pages { get; set; } = 2;
    public long Gold { get; set; }
    public List<StackSave> Items { get; set; } = new();
}

public sealed class GuildBankView
{
    public int Pages { get; set; } = 2;
    public long Gold { get; set; }
    public long MaxGold { get; set; }
    public List<StackSave> Items { get; set; } = new();
    public List<GuildBankLogEntry> Log { get; set; } = new();
}

public static class GuildBankSite
{
    public static bool Near(int mapLevel, float x, float z) => GuildFounding.NearGuard(mapLevel, x, z);
}

public static class GuildBankRules
{
    public static GuildBankResult Deposit(
        GuildBankData bank,
        Inventory inventory,
        int inventoryIndex,
        int to,
        out ItemStack? moved,
        out int count)
    {
        moved = null;
        count = 0;
        // CheckItem resolves inventoryIndex to the real slot from. An error of "trade_no_item"
        // becomes NoItem, and any other error becomes NotAllowed.
        string? error = TradeRules.CheckItem(inventory, inventoryIndex, out int from);
        if (error != null)
        {
            return error == "trade_no_item" ? GuildBankResult.NoItem : GuildBankResult.NotAllowed;
        }
        ItemStack stack = inventory[from]!;
        // Transfer returns the count left over. If nothing moved, the leftover equals the whole
        // count and the call fails as BankFull.
        int remaining = StorageRules.Transfer(stack, bank.Grid, to);
        if (remaining >= stack.Count)
        {
            return GuildBankResult.BankFull;
        }
        // Example: a stack of 20 with 5 left over gives a copy of 15 and a count of 15, and Settle
        // then updates the inventory slot with the remaining 5. Both values are taken before
        // Settle runs.
        moved = stack.Copy(stack.Count - remaining);
        count = stack.Count - remaining;
        StorageRules.Settle(inventory, from, stack, remaining);
        return GuildBankResult.Ok;
    }

    public static GuildBankResult Withdraw(
        GuildBankData bank,
        Inventory inventory,
        int from,
        int to,
        out ItemStack? moved,
        out int count)
    {
        moved = null;
        count = 0;
        // The slot is bounded by Usable, not by SlotCount, so slots on locked pages count as
        // empty.
        if (from < 0 || from >= bank.Grid.Usable)
        {
            return GuildBankResult.NoItem;
        }
        // OwnerOf resolves the clicked slot to the slot whose stack is read and settled. A
        // negative result, or an empty owner slot, is reported as NoItem.
        int origin = bank.Grid.OwnerOf(from);
        if (origin < 0 || bank.Grid[origin] == null)
        {
            return GuildBankResult.NoItem;
        }
        ItemStack stack = bank.Grid[origin]!;
        int remaining = StorageRules.Transfer(stack, inventory, to);
        if (remaining >= stack.Count)
        {
            return GuildBankResult.InventoryFull;
        }
        moved = stack.Copy(stack.Count - remaining);
        count = stack.Count - remaining;
        StorageRules.Settle(bank.Grid, origin, stack, remaining);
        return GuildBankResult.Ok;
    }

    /// <summary>
    /// All three checks run before anything changes, so a failed call leaves both balances as they
    /// were. With MaxGold 2,000,000,000 and a bank holding 1,999,999,000, a deposit of 1,500
    /// returns GoldFull.
    /// </summary>
    public static GuildBankResult DepositGold(GuildBankData bank, Inventory inventory, long amount)
    {
        if (amount <= 0)
        {
            return GuildBankResult.BadAmount;
        }
        if (inventory.Gold < amount)
        {
            return GuildBankResult.NoGold;
        }
        if (bank.Gold + amount > GuildBankConfig.MaxGold)
        {
            return GuildBankResult.GoldFull;
        }
        inventory.TrySpendGold(amount);
        bank.Gold += amount;
        return GuildBankResult.Ok;
    }

    public static GuildBankResult WithdrawGold(GuildBankData bank, Inventory inventory, long amount)
    {
        // Only the amount and the bank balance are checked. The bank is debited before the
        // inventory is credited.
        if (amount <= 0)
        {
            return GuildBankResult.BadAmount;
        }
        if (bank.Gold < amount)
        {
            return GuildBankResult.NoGold;
        }
        bank.Gold -= amount;
        inventory.AddGold(amount);
        return GuildBankResult.Ok;
    }

    public static GuildBankResult MoveInside(GuildBankData bank, int from, int to)
    {
        int usable = bank.Grid.Usable;
        // Both indices must fall within Usable, and the source slot must hold an item. An occupied
        // target slot is left for Grid.Move to handle.
        if (from < 0 || from >= usable || to < 0 || to >= usable || bank.Grid[from] == null)
        {
            return GuildBankResult.NoItem;
        }
        bank.Grid.Move(from, to);
        return GuildBankResult.Ok;
    }

    /// <summary>
    /// Ok maps to null so callers can test for "no error". Any value not listed falls back to the
    /// generic key.
    /// </summary>
    public static string? ErrorCode(GuildBankResult result) => result switch
    {
        GuildBankResult.Ok => null,
        GuildBankResult.NotInGuild => "guild_not_in",
        GuildBankResult.NoRight => "guild_bank_no_right",
        GuildBankResult.Far => "guild_bank_far",
        GuildBankResult.NoItem => "guild_bank_no_item",
        GuildBankResult.NotAllowed => "guild_bank_not_allowed",
        GuildBankResult.BankFull => "guild_bank_full",
        GuildBankResult.InventoryFull => "inventory_full",
        GuildBankResult.NoGold => "no_gold",
        GuildBankResult.GoldFull => "guild_bank_gold_full",
        GuildBankResult.BadAmount => "guild_bank_bad_amount",
        _ => "guild_bank_error",
    };
}

public sealed class GuildFile
{
    public int FoundMinLevel { get; set; } = 40;
    public long FoundCost { get; set; } = 200_000;
    public int MinNameLength { get; set; } = 3;
    public int MaxNameLength { get; set; } = 12;
    public int RejoinLockHours { get; set; } = 72;
    public string SuccessorItem { get; set; } = "guild_successor";
    public int SuccessorMinLevel { get; set; } = 40;
    public int SuccessorSeconds { get; set; } = 30;
    public int InviteSeconds { get; set; } = 30;
    public int InactiveDays { get; set; } = 90;
    public int MaxMembers { get; set; } = 30;
    /// <summary>
    /// Has no default here, so it stays 0 unless the file sets it; GuildConfig masks it to defined
    /// permission bits.
    /// </summary>
    public int DefaultRankPermissions { get; set; }
    public int MaxRankNameLength { get; set; } = 16;
    public int MaxNoticeLength { get; set; } = 120;
}

public static class GuildConfig
{
    private static GuildFile? _data;
    private static GuildFile Data => _data ??= DataFiles.Read<GuildFile>("guild.json");
    public static void Reload() => _data = null;

    public static int FoundMinLevel => Data.FoundMinLevel;
    public static long FoundCost => Data.FoundCost;
    public static int MinNameLength => Data.MinNameLength;
    public static int MaxNameLength => Data.MaxNameLength;
    /// <summary>
    /// Multiplying by a long avoids int overflow; the default 72 hours gives 259,200 seconds.
    /// </summary>
    public static long RejoinLockSeconds => Data.RejoinLockHours * 3600L;
    public static string SuccessorItem => Data.SuccessorItem;
    public static int SuccessorMinLevel => Data.SuccessorMinLevel;
    public static int SuccessorSeconds => Data.SuccessorSeconds;
    public static int InviteSeconds => Data.InviteSeconds;
    /// <summary>
    /// The default 90 days gives 7,776,000 seconds.
    /// </summary>
    public static long InactiveSeconds => Data.InactiveDays * 86400L;
    public static int MaxMembers => Data.MaxMembers;
    public static int MaxRankNameLength => Data.MaxRankNameLength;
    public static int MaxNoticeLength => Data.MaxNoticeLength;
    /// <summary>
    /// Bits that are not part of GuildPermission.All are discarded, so unknown flags in the file
    /// have no effect.
    /// </summary>
    public static GuildPermission DefaultRankPermissions =>
        (GuildPermission)(Data.DefaultRankPermissions & (int)GuildPermission.All);
}

public record GuildMember(
    string Id, string Name, int Level, ClassId Class,
    int Rank, bool IsLeader, bool Online, bool IsSelf = false);

public record GuildRankInfo(string Name, GuildPermission Permissions);

public record GuildInvite(string GuildName, string From);

public static class GuildRules
{
    /// <summary>
    /// Ranks are indices 0..14, and DefaultRank is the last one, 14. A lower index outranks a
    /// higher one, as CanKick shows.
    /// </summary>
    public const int RankCount = 15;
    public const int DefaultRank = RankCount - 1;

    public static bool ValidName(string name) => NameRules.ValidGuildName(name);
    public static string CleanRankName(string name) =>
        NameRules.CleanRankName(name, GuildConfig.MaxRankNameLength);

    public static string CleanNotice(string text)
    {
        // Text is stripped and trimmed before it is cut. A 130-character notice keeps its first
        // 120 characters with the default limit.
        text = TextSafety.Strip(text).Trim();
        return text.Length > GuildConfig.MaxNoticeLength ? text[..GuildConfig.MaxNoticeLength] : text;
    }
}

public sealed class GuildData
{
    private List<GuildMember> _members = new();
    private List<GuildRankInfo> _ranks = new();

    public string Name { get; private set; } = "";
    public string Notice { get; private set; } = "";
    public string NoticeBy { get; private set; } = "";
    public string SelfName { get; private set; } = "";
    public int MaxMembers { get; private set; } = GuildConfig.MaxMembers;
    public GuildSkillState Skills { get; private set; } = new();
    public IReadOnlyList<GuildMember> Members => _members;
    public IReadOnlyList<GuildRankInfo> Ranks => _ranks;
    public GuildInvite? PendingInvite { get; private set; }
    public GuildInvite? PendingHandover { get; private set; }

    /// <summary>
    /// Membership is judged only by a non-empty guild name, which Clear resets.
    /// </summary>
    public bool InGuild => Name.Length > 0;
    public bool IsFull => _members.Count >= MaxMembers;

    public GuildMember? Self => _members.FirstOrDefault(member => member.IsSelf);
    public bool IsLeader => Self?.IsLeader ?? false;
    public GuildMember? Leader => _members.FirstOrDefault(member => member.IsLeader);

    public GuildPermission PermissionsOf(GuildMember? member)
    {
        if (member == null)
        {
            return GuildPermission.None;
        }
        // The leader gets every permission whatever its rank. Other members index into _ranks by
        // rank, and a rank with no entry yields None.
        return member.IsLeader
            ? GuildPermission.All
            : _ranks.ElementAtOrDefault(member.Rank)?.Permissions ?? GuildPermission.None;
    }

    /// <summary>
    /// Every bit of the requested permission must be present, so asking for combined flags needs
    /// all of them.
    /// </summary>
    public bool Can(GuildPermission permission) => (PermissionsOf(Self) & permission) == permission;

    public bool CanKick(GuildMember? target)
    {
        GuildMember? self = Self;
        // A member cannot kick themselves or the leader and needs the Kick permission. A
        // non-leader may kick only a higher rank number: with own rank 3, a target at rank 5
        // qualifies but one at rank 3 does not.
        return target != null && self != null && !target.IsSelf && !target.IsLeader
            && Can(GuildPermission.Kick) && (self.IsLeader || target.Rank > self.Rank);
    }

    /// <summary>
    /// Matches names regardless of case and returns the first hit.
    /// </summary>
    public GuildMember? Find(string name) => _members
        .FirstOrDefault(member => string.Equals(member.Name, name, StringComparison.OrdinalIgnoreCase));

    public void Set(GuildView? view, string selfName)
    {
        // A missing view, or one without a name, is treated as leaving the guild.
        if (view == null || string.IsNullOrEmpty(view.Name))
        {
            Clear();
            return;
        }
        Name = view.Name;
        Notice = view.Notice ?? "";
        NoticeBy = view.NoticeBy ?? "";
        SelfName = selfName ?? "";
        // A zero or negative size from the view falls back to the configured member limit.
        MaxMembers = view.MaxMembers > 0 ? view.MaxMembers : GuildConfig.MaxMembers;
        Skills = GuildSkillState.From(view.Skills);
        _ranks = (view.Ranks ?? new List<GuildRankView>())
            .Select(rank => new GuildRankInfo(rank.Name ?? "", (GuildPermission)(rank.Permissions & (int)GuildPermission.All)))
            .ToList();
        // A member's Id is the lowercased name. IsSelf comes from a case-insensitive match with
        // selfName, which Self, IsLeader and Can all depend on.
        _members = (view.Members ?? new List<GuildMemberView>())
            .Select(member => new GuildMember(
                member.Name.ToLowerInvariant(),
                member.Name,
                member.Level,
                member.Class,
                member.Rank,
                member.Leader,
                member.Online,
                string.Equals(member.Name, selfName, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // Fires once after all fields are replaced, so handlers see a consistent state.
        Changed?.Invoke();
    }

    /// <summary>
    /// Only the guild fields, members and ranks are reset. SelfName, MaxMembers and any pending
    /// invite or handover keep their values.
    /// </summary>
    public void Clear()
    {
        Name = "";
        Notice = "";
        NoticeBy = "";
        Skills = new GuildSkillState();
        _members.Clear();
        _ranks.Clear();
        Changed?.Invoke();
    }

    public void SetInvite(GuildInvite? invite)
    {
        PendingInvite = invite;
        Changed?.Invoke();
    }

    public void SetHandover(GuildInvite? offer)
    {
        PendingHandover = offer;
        Changed?.Invoke();
    }

    /// <summary>
    /// Raised by Set, Clear, SetInvite and SetHandover with no arguments, so handlers must re-read
    /// the properties they need.
    /// </summary>
    public event Action? Changed;
}
