using Obverio.Shared;

namespace Obverio.Server.Host;

/// <summary>The data folder the game reads, as the client's res://data/.</summary>
public sealed class FolderSource(string folder) : IDataSource
{
    public string? ReadText(string file)
    {
        var path = Path.Combine(folder, file);
        return File.Exists(path) ? File.ReadAllText(path) : null;
    }
}
