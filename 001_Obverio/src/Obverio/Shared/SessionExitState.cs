namespace Obverio.Shared;

// One exit in flight: which kind, how many seconds are left, the countdown
// last shown, and where the exit started.
public sealed class SessionExitState
{
    public string Kind { get; set; } = "";
    public float Left { get; set; }
    public int LastShown { get; set; }
    public float StartX { get; set; }
    public float StartZ { get; set; }

    /// <summary>
    /// 99 starts outside the default combat window, so a fresh state is not in combat.
    /// </summary>
    public float SinceMonsterHit { get; set; } = 99f;
    public string Due { get; set; } = "";
    public float ChannelReadyIn { get; set; }
    public int ChannelRequest { get; set; }
}
