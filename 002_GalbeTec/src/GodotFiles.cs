/*
 * Reads and writes single JSON files through Godot's file API, using DataFiles for the conversion.
 * TryReadPath reports failure through its return value instead of throwing on malformed JSON.
 */
using System.Text.Json;
using Godot;

/// <summary>Lesen und Schreiben einzelner Dateien unter Godots res:// und user://.</summary>
public static class GodotFiles
{
    public static bool TryReadPath<T>(string path, out T value) where T : class
    {
        value = null;
        if (!FileAccess.FileExists(path)) return false;
        try
        {
            using var stream = FileAccess.Open(path, FileAccess.ModeFlags.Read);
            value = DataFiles.Deserialize<T>(stream.GetAsText());
            // This is false when the file holds valid JSON that deserializes to null.
            return value != null;
        }
        catch (JsonException e)
        {
            GD.PushWarning("Datei " + path + " ist kaputt: " + e.Message);
            return false;
        }
    }

    public static bool WritePath<T>(string path, T value)
    {
        DirAccess.MakeDirRecursiveAbsolute(ProjectSettings.GlobalizePath(
            path.Substring(0, path.LastIndexOf('/'))));
        using var stream = FileAccess.Open(path, FileAccess.ModeFlags.Write);
        if (stream == null) return false;
        stream.StoreString(DataFiles.Serialize(value));
        return true;
    }
}
