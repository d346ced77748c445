namespace Obverio.Shared;

/// <summary>Start mining a vein.</summary>
public sealed class MineStartMsg : ClientMsg
{
    public int VeinId { get; set; }
}

/// <summary>Abort the dig.</summary>
public sealed class MineCancelMsg : ClientMsg { }

/// <summary>Buy the pick's next level.</summary>
public sealed class PickUpgradeMsg : ClientMsg { }

/// <summary>Result of a start: the bar length the client animates over.</summary>
public sealed class MineStartOkMsg : ServerMsg
{
    public int VeinId { get; set; }
    /// <summary>
    /// The client animates the bar over Seconds; the server decides the outcome.
    /// </summary>
    public float Seconds { get; set; }
}

public sealed class MineResultMsg : ServerMsg
{
    public string Result { get; set; } = "";
    public string Ore { get; set; } = "";
    public int Amount { get; set; }
    /// <summary>
    /// Point marks that the dig earned a profession point.
    /// </summary>
    public bool Point { get; set; }
    /// <summary>
    /// Left is how many uses the vein still has.
    /// </summary>
    public int Left { get; set; }
}

/// <summary>Answer to a pick-level buy.</summary>
public sealed class PickUpgradeResultMsg : ServerMsg
{
    public int Level { get; set; }
    public string Result { get; set; } = "";
}

public sealed class MineReadMsg : ServerMsg
{
    public string Profession { get; set; } = "";
    public int Rank { get; set; }
    public int Done { get; set; }
    /// <summary>
    /// WaitSeconds is the time until another read is allowed, as in LeadReadMsg.
    /// </summary>
    public long WaitSeconds { get; set; }
    public string Code { get; set; } = "";
}
