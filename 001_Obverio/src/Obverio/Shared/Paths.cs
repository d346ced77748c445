namespace Obverio.Shared;

/// <summary>Buy from an NPC shop.</summary>
public sealed class ShopBuyMsg : ClientMsg
{
    public string Shop { get; set; } = "";
    /// <summary>
    /// ItemId is checked against the stock of the named Shop.
    /// </summary>
    public string ItemId { get; set; } = "";
}

/// <summary>Sell own item by inventory index.</summary>
public sealed class ShopSellMsg : ClientMsg { public int Index { get; set; } }

/// <summary>Upgrade one item by inventory slot or by equipped slot.</summary>
public sealed class UpgradeMsg : ClientMsg
{
    /// <summary>
    /// When Equipped is true, Slot names the item; otherwise Index does.
    /// </summary>
    public bool Equipped { get; set; }
    public int Index { get; set; }
    public string Slot { get; set; } = "";
}

/// <summary>Use a portal by index.</summary>
public sealed class PortalMsg : ClientMsg { public int Index { get; set; } }

public sealed class QuestAcceptMsg : ClientMsg { public string Id { get; set; } = ""; }
