/*
 * Message types for fishing and campfires. The client casts, holds, reels, cancels, kills and
 * grills fish, places a campfire and asks for a rod upgrade. The server answers with cast, state,
 * result, campfire and upgrade messages. Every type here carries data only and has no behavior.
 */
namespace Obverio.Shared;

/// <summary>Cast the line toward the given yaw.</summary>
public sealed class FishCastMsg : ClientMsg { public float Yaw { get; set; } }

/// <summary>Hold/release the line during a bite.</summary>
public sealed class FishHoldMsg : ClientMsg { public bool Hold { get; set; } }

public sealed class FishReelMsg : ClientMsg { public bool Success { get; set; } }

public sealed class FishCancelMsg : ClientMsg { }

public sealed class FishKillMsg : ClientMsg { public int Index { get; set; } }

public sealed class FishGrillMsg : ClientMsg
{
    public int Fish { get; set; }
    public int Fire { get; set; }
}

public sealed class CampfirePlaceMsg : ClientMsg
{
    public int Index { get; set; }
    public float Yaw { get; set; }
}

/// <summary>
/// The position is sent as X and Z only, with no height value.
/// </summary>
public sealed class CampfireStateMsg : ServerMsg
{
    public bool Active { get; set; }
    public float X { get; set; }
    public float Z { get; set; }
    public int Charges { get; set; }
    public float Seconds { get; set; }
}

public sealed class RodUpgradeMsg : ClientMsg { }

/// <summary>
/// Sight and SightItem travel together, and SightItem stays an empty string when the sender does
/// not set it.
/// </summary>
public sealed class FishCastOkMsg : ServerMsg
{
    public float BiteSeconds { get; set; }
    public int Rarity { get; set; }
    public bool Sight { get; set; }
    public string SightItem { get; set; } = "";
}

public sealed class FishStateMsg : ServerMsg
{
    public string Phase { get; set; } = "";
    public float Cursor { get; set; }
    public float Zone { get; set; }
    public float Progress { get; set; }
    public float BiteLeft { get; set; }
}

/// <summary>
/// RodPoint is a flag sent with each fishing result, apart from the Result string and the ItemId.
/// </summary>
public sealed class FishResultMsg : ServerMsg
{
    public string Result { get; set; } = "";
    public string ItemId { get; set; } = "";
    public bool RodPoint { get; set; }
}

public sealed class RodUpgradeResultMsg : ServerMsg
{
    public int Level { get; set; }
    public string Result { get; set; } = "";
}
