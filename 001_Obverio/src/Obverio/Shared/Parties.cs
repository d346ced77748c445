namespace Obverio.Shared;

public sealed class PartyKickMsg : ClientMsg
{
    public string Name { get; set; } = "";
}

/// <summary>Transient map ping to a shared point.</summary>
public sealed class PartyPingMsg : ClientMsg
{
    public float X { get; set; }
    public float Z { get; set; }
}
