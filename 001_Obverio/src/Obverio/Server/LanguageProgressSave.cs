/*
 * A mutable holder of four numeric progress values with no logic of its own.
 */
namespace Obverio.Server;

/// <summary>Persistenter Sprachfortschritt.</summary>
public sealed class LanguageProgressSave
{
    public int Rank { get; set; }
    public int Done { get; set; }
    public long NextRead { get; set; }
    public int Scale { get; set; }
}
