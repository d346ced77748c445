namespace Obverio.Shared;

// A pioneer the server keeps ticking.
public sealed class ServerPioneer
{
    public int Id { get; init; }

    // The path ahead and whether it loops.
    public List<(float x, float z)> Path { get; init; } = new();
    public bool Loop { get; init; }
    public bool Post { get; init; }
    public string RouteId { get; init; } = "";
    /// <summary>
    /// The internal members hold tick state for code in this assembly. Outside code reads the
    /// position, yaw, mode and horn.
    /// </summary>
    internal int PointIndex { get; set; } = 1;
    internal float StuckFor { get; set; }
    internal int Direction { get; set; } = 1;
    // Slot is the body's place in the formation, Leader the one it follows.
    public int Slot { get; init; }
    public ServerPioneer? Leader { get; set; }
    public float Yaw { get; set; }
    public PioneerMode Mode { get; set; }
    internal float AttackReadyIn { get; set; }
    internal float ActLeft { get; set; }
    internal int TargetMonster { get; set; }
    internal float HornIn { get; set; }
    /// <summary>
    /// Readable everywhere, set only inside the assembly.
    /// </summary>
    public float HornLeft { get; internal set; }
    internal float CastLeft { get; set; }
    internal float ScanIn { get; set; }
    public float X { get; set; }
    public float Z { get; set; }
}
