using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Godot;

/// <summary>Die vom Server geladenen Eingabedaten unter <c>user://serverdata/</c>. Nur wenn eine gültige Versionsliste
/// vorliegt, gelten die geladenen Dateien — sonst die eingebauten. Die Dateien sind ungeschützt und klartextlesbar.</summary>
public static class ServerData
{
    private const string Folder = "user://serverdata/";
    private const string VersionFile = Folder + "versions.json";

    /// <summary>Die zuletzt beim Server gesehenen Stände je Datei plus die Paketfolge, für die sie gelten.</summary>
    public sealed class VersionList
    {
        public Dictionary<string, int> Files { get; set; } = new();
        public int AppBuild { get; set; }
    }

    /// <summary>
    /// Cached result of Resolve; null means not yet checked.
    /// </summary>
    private static bool? _valid;
    /// <summary>Ob Daten vom Server gelten — so wie <c>UpdateService.Enabled</c>.</summary>
    public static bool Active => UpdateService.Enabled;

    /// <summary>Die gemerkten Versionsstände; fehlt die Datei, ist sie unlesbar oder gehört sie zu einem anderen Build,
    /// eine leere Liste.</summary>
    public static VersionList ReadVersions()
    {
        try
        {
            // A list stored for any AppBuild other than 1 is discarded, so all files are fetched
            // again.
            if (FileAccess.FileExists(VersionFile) &&
                JsonSerializer.Deserialize<VersionList>(FileAccess.GetFileAsString(VersionFile)) is { } stored &&
                stored.AppBuild == 1)
                return stored;
        }
        catch (JsonException) { /* unlesbar: leere Liste */ }
        // AppBuild is set so the next WriteVersions stores a list this check accepts.
        return new VersionList { AppBuild = 1 };
    }

    public static void WriteVersions(VersionList list)
    {
        DirAccess.MakeDirRecursiveAbsolute(ProjectSettings.GlobalizePath(Folder));
        using var file = FileAccess.Open(VersionFile, FileAccess.ModeFlags.Write);
        file?.StoreString(JsonSerializer.Serialize(list));
        // Clears the cache so the next Resolve sees the new list.
        _valid = null;
    }

    public static bool Has(string name) => FileAccess.FileExists(Folder + name);

    public static void Write(string name, string json)
    {
        DirAccess.MakeDirRecursiveAbsolute(ProjectSettings.GlobalizePath(Folder));
        using var file = FileAccess.Open(Folder + name, FileAccess.ModeFlags.Write);
        if (file == null) return;
        file.StoreString(json);
    }

    /// <summary>Der Pfad der geladenen Fassung, liegt eine gültige Versionsliste vor — sonst <c>null</c> (eingebaut).</summary>
    public static string? Resolve(string name)
    {
        if (!Active) return null;
        // Computed once per run until WriteVersions resets it; an empty list means the built-in
        // files are used.
        _valid ??= FileAccess.FileExists(VersionFile) && ReadVersions().Files.Count > 0;
        return _valid == true && Has(name) ? Folder + name : null;
    }
}
