namespace Obverio.Shared;

// The client's whole block list (names); replaces the one the server holds.
public sealed class BlockListMsg : ClientMsg
{ public List<string> Names { get; set; } = new(); }
public sealed class DmSendMsg : ClientMsg
{ public string To { get; set; } = ""; public string Text { get; set; } = ""; }
public sealed class DmQueryMsg : ClientMsg
{ public string Name { get; set; } = ""; }
public sealed class DmStatusMsg : ServerMsg
{
    public string Name { get; set; } = "";
    public bool Online { get; set; }
    public KingdomId Kingdom { get; set; }
    /// <summary>
    /// HasKingdom says whether Kingdom holds a real value; a default Kingdom alone does not show
    /// that.
    /// </summary>
    public bool HasKingdom { get; set; }
}
