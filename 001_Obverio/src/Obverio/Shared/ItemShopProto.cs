/*
 * Messages for the account item shop. The client opens it, claims, or buys one entry by EntryId
 * with a PurchaseId. The server replies with the catalog and balance, or with a result for that
 * purchase.
 */
namespace Obverio.Shared;

/// <summary>Client request for the account item shop.</summary>
public abstract class ItemShopMsg : ClientMsg { }

public sealed class ItemShopOpenMsg : ItemShopMsg { }

public sealed class ItemShopClaimMsg : ItemShopMsg { }

public sealed class ItemShopBuyMsg : ItemShopMsg
{
    public int EntryId { get; set; }
    public string PurchaseId { get; set; } = "";
}

public sealed class ItemShopStateMsg : ServerMsg
{
    public ItemShopCatalog Catalog { get; set; } = new();
    /// <summary>
    /// Balance starts at -1 unless set, as does ItemShopResultMsg.Balance.
    /// </summary>
    public long Balance { get; set; } = -1;
}

public sealed class ItemShopResultMsg : ServerMsg
{
    public int EntryId { get; set; }
    public string PurchaseId { get; set; } = "";
    public string Code { get; set; } = "";
    public long Balance { get; set; } = -1;
}
