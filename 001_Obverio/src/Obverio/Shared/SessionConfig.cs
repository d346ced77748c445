namespace Obverio.Shared;

// Timing for logout and the channel change (sessions.md), knobs in DATA/session.
// combat-seconds is how long an attacked character stays "in combat" (the client
// clock counts the same), so quitting during the window logs out after the delay.
public sealed class SessionFile
{
    public float CombatSeconds { get; set; } = 10f;
    public int LogoutSeconds { get; set; } = 5;
    public float ChannelCooldownSeconds { get; set; } = 10f;
    public float LingerSeconds { get; set; } = 15f;
}

public static class SessionConfig
{
    static SessionFile? _data;
    /// <summary>
    /// Read on first use. Reload drops the cache, so the next access reads the file again.
    /// </summary>
    static SessionFile Data => _data ?? (_data = DataFiles.Read<SessionFile>("session.json"));
    public static void Reload() => _data = null;
    /// <summary>
    /// Unlike the logout and linger times, this value and the channel cooldown are not clamped.
    /// </summary>
    public static float CombatSeconds => Data.CombatSeconds;
    /// <summary>
    /// A file value of 0 becomes 1, and 45 becomes 30.
    /// </summary>
    public static int LogoutSeconds => Math.Clamp(Data.LogoutSeconds, 1, 30);
    public static float ChannelCooldownSeconds => Data.ChannelCooldownSeconds;
    // Zero switches lingering off, so a dropped link ends the session at once.
    public static float LingerSeconds => Math.Clamp(Data.LingerSeconds, 0f, 60f);
}
