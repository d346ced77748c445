/*
 * Moves StorageData between memory and a JSON file in Godot's user folder, through the StorageSave
 * shape that ToSave produces and Import accepts.
 */
using Godot;
using System.Text.Json;

/// <summary>
/// Liest und schreibt die Bankdatei über Godot.
/// </summary>
public static class StorageFile
{
    private const string DefaultPath = "user://storage_offline.json";

    public static void LoadInto(StorageData target, string Path = DefaultPath)
    {
        StorageSave saved = null;
        // A missing file still calls Import with null. A read or parse error instead returns early
        // and leaves target untouched.
        if (FileAccess.FileExists(Path))
        {
            try
            {
                using var f = FileAccess.Open(Path, FileAccess.ModeFlags.Read);
                saved = JsonSerializer.Deserialize<StorageSave>(f.GetAsText());
            }
            catch (System.Exception e)
            {
                GD.PushWarning("Lager konnte nicht gelesen werden: " + e.Message);
                return;
            }
        }

        target.Import(saved);
    }

    public static void Save(StorageData storage, string Path = DefaultPath, bool always = false)
    {
        // Storages that do not exist are skipped unless always is set.
        if (!storage.Exists && !always)
            return;
        // Setting OBVERIO_NOSAVE to "1" turns off every write.
        if (DebugEnv.Get("OBVERIO_NOSAVE") == "1")
            return;

        // Write mode replaces the whole file with the new JSON.
        using var f = FileAccess.Open(Path, FileAccess.ModeFlags.Write);
        if (f == null)
        {
            GD.PushWarning("Lager konnte nicht gespeichert werden: " + FileAccess.GetOpenError());
            return;
        }
        f.StoreString(JsonSerializer.Serialize(storage.ToSave()));
    }
}
