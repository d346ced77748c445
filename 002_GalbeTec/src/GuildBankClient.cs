using System;
using System.Collections.Generic;
using System.Linq;
using Obverio.Shared;

/// Guild Bank client cache. The server sends a complete bank snapshot when
/// the window opens.
public static class GuildBankClient
{
    static bool _isOpen;

    /// True while this window is displayed. A close request resets the gate.
    public static bool IsOpen
    {
        get => _isOpen;
        set
        {
            // Only a real open-to-closed change while online tells the server; setting false twice
            // sends one message.
            if (_isOpen && !value && Online.Active)
                Online.Send(new GuildBankCloseMsg());
            _isOpen = value;
        }
    }

    /// The server's 180-slot window. The client opens the physical pages.
    public static Inventory Grid { get; } = new() { UnlockedPages = GuildBankConfig.Pages };
    public static long Gold { get; private set; }
    public static long MaxGold { get; private set; }
    public static List<GuildBankLogEntry> Log { get; private set; } = new();
    public static bool HasView { get; private set; }

    /// Actions are allowed for a guild member with the right.
    public static bool CanUse => Online.Active && GameSession.Guild.InGuild
        && GameSession.Guild.Can(GuildPermission.Bank);

    public static void Apply(GuildBankView view)
    {
        HasView = view != null;
        // Clears grid, gold and log first, so a null view leaves an empty bank with HasView false
        // rather than stale data.
        Grid.Clear();
        Gold = 0;
        Log = new List<GuildBankLogEntry>();

        if (view != null)
        {
            // Defensive, even if the server already clamps.
            Grid.UnlockedPages = Math.Clamp(view.Pages, 1, 4);
            Gold = view.Gold;
            // MaxGold is not reset for a null view and keeps the last value.
            MaxGold = view.MaxGold;
            Log = view.Log ?? new List<GuildBankLogEntry>();
            foreach (var item in view.Items)
                if (item.Slot >= 0 && item.Slot < 180 && item.Count > 0
                    && ItemDatabase.Get(item.ItemId) != null)
                    Grid.Set(item.Slot, item.ToStack());
        }

        Changed?.Invoke();
    }

    /// Like Apply. Kept as a separate screenshot hook.
    public static void ApplyDemo(GuildBankView view) => Apply(view);

    public static void Open() => Online.Send(new GuildBankOpenMsg());
    public static void Deposit(int inventoryIndex, int to = -1)
        => Online.Send(new GuildBankDepositMsg { From = inventoryIndex, To = to });
    public static void Withdraw(int bankIndex, int to = -1)
        => Online.Send(new GuildBankWithdrawMsg { From = bankIndex, To = to });
    public static void Move(int from, int to)
        => Online.Send(new GuildBankMoveMsg { From = from, To = to });
    public static void GoldIn(long amount) => Online.Send(new GuildBankGoldInMsg { Amount = amount });
    public static void GoldOut(long amount) => Online.Send(new GuildBankGoldOutMsg { Amount = amount });

    /// Any result with the guild_bank_ prefix belongs to the open bank UI.
    /// Other shop/combat errors keep their normal handling.
    public static bool IsOwnCode(string code) => code != null && code.StartsWith("guild_bank_");

    /// Server referee code to one visible text; null for codes the bank does
    /// not handle.
    public static string ErrorText(string code) => code switch
    {
        "guild_bank_no_right" => TKeys.Tr("GUILD_BANK_ERR_RIGHT"),
        "guild_bank_far" => TKeys.Tr("GUILD_BANK_ERR_FAR"),
        "guild_bank_not_allowed" => TKeys.Tr("GUILD_BANK_ERR_ITEM"),
        "guild_bank_full" => TKeys.Tr("GUILD_BANK_ERR_FULL"),
        "guild_bank_gold_full" => TKeys.Tr("GUILD_BANK_ERR_GOLD_FULL"),
        "guild_bank_not_empty" => TKeys.Tr("GUILD_BANK_ERR_NOT_EMPTY"),
        "guild_bank_bad_amount" => TKeys.Tr("GUILD_BANK_ERR_AMOUNT"),
        "guild_bank_no_item" or "guild_bank_error" => TKeys.Tr("GUILD_BANK_ERR_OTHER"),
        "no_gold" when IsOpen => TKeys.Tr("SHOP_NO_GOLD"),
        "inventory_full" when IsOpen => TKeys.Tr("INVENTORY_FULL"),
        _ => null,
    };

    public static void Report(string text) => Reported?.Invoke(text);

    public static event Action Changed;
    public static event Action<string> Reported;

    public static string LogLine(GuildBankLogEntry entry)
    {
        // Server time is Unix seconds, shown in local time without the year.
        var time = DateTimeOffset.FromUnixTimeSeconds(entry.At).LocalDateTime.ToString("dd.MM. HH:mm");
        var item = ItemDatabase.Get(entry.ItemId);
        // An unknown item shows its raw id; the plus value is appended only above zero.
        var itemName = item != null ? ItemName(item) + (entry.Plus > 0 ? $" +{entry.Plus}" : "") : entry.ItemId;
        var text = entry.Kind switch
        {
            "deposit" => string.Format(TKeys.Tr("GUILD_BANK_LOG_DEPOSIT"), entry.Who, entry.Count, itemName),
            "withdraw" => string.Format(TKeys.Tr("GUILD_BANK_LOG_WITHDRAW"), entry.Who, entry.Count, itemName),
            "gold_in" => string.Format(TKeys.Tr("GUILD_BANK_LOG_GOLD_IN"), entry.Who, entry.Gold.ToString("N0")),
            "gold_out" => string.Format(TKeys.Tr("GUILD_BANK_LOG_GOLD_OUT"), entry.Who, entry.Gold.ToString("N0")),
            "skill_level" => string.Format(TKeys.Tr("GUILD_BANK_LOG_LEVEL"), entry.Who, entry.Count, entry.Gold.ToString("N0")),
            "mana_fill" => string.Format(TKeys.Tr("GUILD_BANK_LOG_MANA"), entry.Who, entry.Count, entry.Gold.ToString("N0")),
            _ => entry.Who,
        };
        return time + "  " + text;
    }

    static string ItemName(ItemInfo info) => TKeys.Tr(info.NameKey);
}
