using Godot;

/// <summary>
/// Umgebungsvariablen für Debug-Schalter; in Release-Builds immer leer.
/// </summary>
public static class DebugEnv
{
    /// <summary>
    /// Release builds get an empty string, so callers treat "" as "not set".
    /// </summary>
    public static string Get(string name) => OS.IsDebugBuild() ? OS.GetEnvironment(name) : string.Empty;
}
