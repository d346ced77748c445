using Godot;

/// <summary>
/// Shared-Datenquelle auf res://data für den Godot-Client.
/// </summary>
public sealed class GodotDataSource : IDataSource
{
    public const string Folder = "res://data/";

    public string ReadText(string file)
    {
        using var stream = FileAccess.Open(ServerData.Resolve(file) ?? Folder + file, FileAccess.ModeFlags.Read);
        // Returns null when the file cannot be opened.
        return stream?.GetAsText();
    }
}
