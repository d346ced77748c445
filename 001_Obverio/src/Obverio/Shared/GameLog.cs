namespace Obverio.Shared;

/// <summary>Einheitlicher Meldeweg fuer Warnungen und Fehler; ohne gesetzten Empfaenger stumm.</summary>
public static class GameLog
{
    /// <summary>
    /// The default handlers discard messages, so callers never need a null check.
    /// </summary>
    public static Action<string> Warning { get; set; } = _ => { };
    public static Action<string> Error { get; set; } = _ => { };
}
