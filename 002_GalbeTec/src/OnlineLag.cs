using System;

/// <summary>
/// Simulated lag, shared by both directions. OBVERIO_LAG holds every message
/// this client sends or receives back by the configured milliseconds
/// (0 to 2000), keeping order. Sender lag holds outgoing messages in their
/// own pump before they leave (Online.LagPumpAsync). The value is read once.
/// </summary>
public static class OnlineLag
{
    static int? _millis;
    /// <summary>
    /// Missing or unreadable values mean no lag; larger values are capped, so 5000 becomes 2000.
    /// </summary>
    public static int Millis => _millis
        ??= int.TryParse(DebugEnv.Get("OBVERIO_LAG"), out int ms)
            ? Math.Clamp(ms, 0, 2000) : 0;

    /// <summary>When a message queued now may be handled.</summary>
    public static long Due => Environment.TickCount64 + Millis;

    /// <summary>Now - held messages compare against this.</summary>
    public static long Now => Environment.TickCount64;
}
