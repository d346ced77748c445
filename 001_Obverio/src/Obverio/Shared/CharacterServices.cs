namespace Obverio.Shared;

public sealed class KingdomChangeMsg : ClientMsg
{
    /// <summary>
    /// Index chooses which character the service is applied to.
    /// </summary>
    public int Index { get; set; }
    public string Kingdom { get; set; } = "";
}

public sealed class RenameMsg : ClientMsg
{
    /// <summary>
    /// Index chooses which character is renamed.
    /// </summary>
    public int Index { get; set; }
    public string Name { get; set; } = "";
}

// Shows an item (inventory Index, or the worn Slot when Equipped) as a link in a chat channel.
public sealed class ShowItemMsg : ClientMsg
{
    public bool Equipped { get; set; }
    public string Slot { get; set; } = "";
    public int Index { get; set; }
    public ChatChannel Channel { get; set; }
}
