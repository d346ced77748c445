using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;

// Blockierliste: Namen, deren Reden nicht ankommen soll. Liegt lokal beim
// Spieler.
public static class PlayerBlocks
{
    private const string Path = "user://blocked.json";

    private static HashSet<string> _names;

    public static event System.Action Changed;

    public static bool IsBlocked(string name) => Names.Contains(name.Trim().ToLowerInvariant());

    public static IEnumerable<string> All => Names.OrderBy(name => name);

    /// True, wenn der Name nun blockiert ist.
    public static bool Toggle(string name)
    {
        string key = name.Trim().ToLowerInvariant();
        if (key.Length == 0)
        {
            return false;
        }
        // Add returns false for a name already present, so the same call either adds or removes
        // it.
        bool blocked = Names.Add(key);
        if (!blocked)
        {
            Names.Remove(key);
        }
        Save();
        Changed?.Invoke();
        return blocked;
    }

    private static HashSet<string> Names => _names ??= Load();

    private static HashSet<string> Load()
    {
        try
        {
            if (FileAccess.FileExists(Path))
            {
                using var file = FileAccess.Open(Path, FileAccess.ModeFlags.Read);
                // A file containing JSON null gives an empty set. Unreadable JSON is logged as a
                // warning and also yields an empty set; other exception types are not caught here.
                return new HashSet<string>(JsonSerializer.Deserialize<List<string>>(file.GetAsText()) ?? new List<string>());
            }
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            GD.PushWarning("Blockierliste unlesbar: " + ex.Message);
        }
        return new HashSet<string>();
    }

    private static void Save()
    {
        using FileAccess file = FileAccess.Open(Path, FileAccess.ModeFlags.Write);
        // If the file cannot be opened for writing, the change stays in memory only.
        if (file == null)
        {
            return;
        }
        file.StoreString(JsonSerializer.Serialize(Names.ToList()));
    }
}
