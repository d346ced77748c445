/*
 * Holds what comets.json reads into: settings, comet kinds, per-level map rows and calls, each
 * starting empty.
 */
namespace Obverio.Shared;

public sealed class CometsFile
{
    public CometSettingsDto Settings { get; set; } = new();
    public List<CometDto> Comets { get; set; } = new();
    public List<CometMapDto> Maps { get; set; } = new();
    public List<CometCallDto> Calls { get; set; } = new();
}
