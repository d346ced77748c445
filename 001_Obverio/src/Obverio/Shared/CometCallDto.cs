using System.Text.Json.Serialization;

namespace Obverio.Shared;

/// <summary>
/// One call-item row: which comet-call item works, and on which comets. A comet is called when
/// its level stands in the row's [MinLevel; MaxLevel] window and it is released. An inverted
/// window is read with its bounds swapped.
/// </summary>
public sealed class CometCallDto
{
    /// <summary>Id of the call item consumed.</summary>
    public string Item { get; set; } = "";

    /// <summary>
    /// The default window runs from 0 to 100.
    /// </summary>
    public int MinLevel { get; set; }
    public int MaxLevel { get; set; } = 100;
}
