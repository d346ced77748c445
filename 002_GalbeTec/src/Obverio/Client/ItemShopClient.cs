/*
 * Drives the item shop on the client in two modes. Online, it sends open and buy messages and
 * waits for ApplyState and ApplyResult to fill in the catalog, balance and outcome. Offline, it
 * reads the catalog from a data file and settles purchases locally against a balance seeded from
 * debug settings. All state is static, and every change raises Changed; each purchase outcome also
 * raises Finished with localized text and a success flag. ItemShopUi turns the result codes into
 * that text.
 */
using System;
using Obverio.Shared;
using Godot;

namespace Obverio.Client;

public static class ItemShopClient
{
    /// <summary>
    /// Offline balance, null until OfflineBalance first reads it; after that it carries the
    /// deductions from offline purchases.
    /// </summary>
    private static long? _offlineBalance;

    public static ItemShopCatalog Catalog { get; private set; } = new();

    /// <summary>
    /// Starts at -1 until Open or ApplyState sets it; ApplyResult leaves it unchanged when a result
    /// carries a negative balance.
    /// </summary>
    public static long Balance { get; private set; } = -1;

    public static bool Loading { get; private set; }

    /// <summary>
    /// Purchase id of the online buy awaiting its result, empty when none; while it is set, Buy
    /// refuses with the busy text.
    /// </summary>
    public static string Pending { get; private set; } = "";

    public static event Action Changed;

    public static event Action<string, bool> Finished;

    public static void Open()
    {
        // Online, only the loading flag is set here; ApplyState clears it when the server's state
        // arrives.
        if (Online.Active)
        {
            Loading = true;
            Changed?.Invoke();
            Online.Send(new ItemShopOpenMsg());
            return;
        }
        Catalog = DataFiles.Read<ItemShopCatalog>("itemshop.json").ForPlayers();
        Balance = OfflineBalance;
        Loading = false;
        Changed?.Invoke();
    }

    public static void Buy(int entryId)
    {
        if (Pending.Length > 0)
        {
            Finished?.Invoke(ItemShopUi.Text("itemshop_busy"), false);
            return;
        }
        // The purchase id is "p" plus the first 24 of the 32 hex digits of a new GUID, 25
        // characters in all; ApplyResult matches it to clear Pending.
        string id = "p" + Guid.NewGuid().ToString("N")[..24];
        if (Online.Active)
        {
            Pending = id;
            Changed?.Invoke();
            Online.Send(new ItemShopBuyMsg { EntryId = entryId, PurchaseId = id });
            return;
        }
        ItemShopResult result;
        ItemShopEntry entry;
        result = ItemShopRules.Check(Catalog, entryId, id, GameSession.ShopStorage.Grid, out entry);
        // The first failure wins: rule check, then balance, then delivery. The balance is charged
        // only after delivery succeeds, so a full inventory costs nothing.
        string code = result != ItemShopResult.Ok ? ItemShopRules.ErrorCode(result)
            : OfflineBalance < entry.Price ? "itemshop_not_enough"
            : ShopStorageService.DeliverOffline(entry) ? "ok" : "inventory_full";
        if (code == "ok")
        {
            _offlineBalance = OfflineBalance - entry.Price;
            Balance = _offlineBalance.Value;
        }
        Changed?.Invoke();
        Finished?.Invoke(ItemShopUi.Text(code), code == "ok");
    }

    public static void ApplyState(ItemShopStateMsg state)
    {
        // A missing catalog becomes an empty one, so readers of Catalog never get null.
        Catalog = state.Catalog ?? new ItemShopCatalog();
        Balance = state.Balance;
        Loading = false;
        Changed?.Invoke();
    }

    public static void ApplyResult(ItemShopResultMsg result)
    {
        if (result.PurchaseId == Pending)
            Pending = "";
        if (result.Balance >= 0)
            Balance = result.Balance;
        Changed?.Invoke();
        Finished?.Invoke(ItemShopUi.Text(result.Code), result.Code == "ok");
    }

    /// <summary>
    /// Computed once and then cached: OBVERIO_WRENCHES if it parses as a number, otherwise 500 when
    /// OBVERIO_SHOWITEMSHOP is non-empty, else 0.
    /// </summary>
    private static long OfflineBalance
        => _offlineBalance ??= long.TryParse(DebugEnv.Get("OBVERIO_WRENCHES"), out long v) ? v
            : DebugEnv.Get("OBVERIO_SHOWITEMSHOP").Length > 0 ? 500 : 0;
}

public static class ItemShopUi
{
    /// <summary>
    /// Unknown codes give null; "itemshop_unknown" and "itemshop_not_on_sale" share one text.
    /// </summary>
    public static string Text(string code)
        => code switch
        {
            "ok" => TKeys.Tr("ITEMSHOP_OK"),
            "itemshop_not_enough" => TKeys.Tr("ITEMSHOP_NOT_ENOUGH"),
            "itemshop_offline" => TKeys.Tr("ITEMSHOP_OFFLINE"),
            "itemshop_busy" => TKeys.Tr("ITEMSHOP_BUSY"),
            "itemshop_unknown" or "itemshop_not_on_sale" => TKeys.Tr("ITEMSHOP_UNKNOWN"),
            "itemshop_pending" => TKeys.Tr("ITEMSHOP_PENDING"),
            "itemshop_pending_full" => TKeys.Tr("ITEMSHOP_PENDING_FULL"),
            "itemshop_recovered" => TKeys.Tr("ITEMSHOP_RECOVERED"),
            "inventory_full" => TKeys.Tr("INVENTORY_FULL"),
            "inventory_expanded" => TKeys.Tr("INVENTORY_EXPANDED"),
            "inventory_max_pages" => TKeys.Tr("INVENTORY_MAX_PAGES"),
            _ => null,
        };

    /// <summary>
    /// True for any "itemshop_" code and for the two inventory expansion codes; "inventory_full" is
    /// not counted.
    /// </summary>
    public static bool IsOwnCode(string code)
        => code != null && (code.StartsWith("itemshop_") || code.StartsWith("inventory_expanded")
            || code == "inventory_max_pages");
}
