/*
 * Holds the editable layout of one map, a safe zone plus a list of placed objects, and reads and
 * writes it as JSON through GodotFiles. FileName derives the file from GameSession.MapLevel rather
 * than from a parameter, so the current map level must be set before Load or Save is called.
 */
using System.Collections.Generic;
using Godot;

// Karten persistent speichern – jede Karte hat genau eine JSON-Datei unter
// res://data/maps/. Der Raumbaukasten schreibt hier in das Projekt; wo das
// nicht geht, nach user://maps/, und diese Fassung hat beim Laden Vorrang.
public sealed class MapObject
{
    public string Type { get; set; } = "prop";

    public string Id { get; set; } = "";

    public float X { get; set; }

    public float Z { get; set; }

    public float YOffset { get; set; }

    public float Yaw { get; set; }

    public float Pitch { get; set; }

    public float Roll { get; set; }

    public float Scale { get; set; } = 1f;

    public float ScaleX { get; set; } = 1f;

    public float ScaleY { get; set; } = 1f;

    public float ScaleZ { get; set; } = 1f;

    public bool Solid { get; set; }

    public int Count { get; set; } = 3;

    public float Radius { get; set; } = 8f;

    public float Wander { get; set; } = 6f;

    /// <summary>
    /// A shallow copy is enough here, because every property is a string or a value type.
    /// </summary>
    public MapObject Clone() => (MapObject)MemberwiseClone();

    /// <summary>
    /// Copies every property into this instance in place. A property added to the class must also
    /// be added here, while Clone picks it up on its own.
    /// </summary>
    public void CopyFrom(MapObject other)
    {
        Type = other.Type;
        Id = other.Id;
        X = other.X;
        Z = other.Z;
        YOffset = other.YOffset;
        Yaw = other.Yaw;
        Pitch = other.Pitch;
        Roll = other.Roll;
        Scale = other.Scale;
        ScaleX = other.ScaleX;
        ScaleY = other.ScaleY;
        ScaleZ = other.ScaleZ;
        Solid = other.Solid;
        Count = other.Count;
        Radius = other.Radius;
        Wander = other.Wander;
    }
}

public sealed class SafeZoneData
{
    public float X { get; set; }

    public float Z { get; set; }

    public float Radius { get; set; } = 22f;
}

public sealed class MapLayoutData
{
    public int Version { get; set; } = 1;

    public SafeZoneData SafeZone { get; set; } = new SafeZoneData();

    public bool RingZones { get; set; } = true;

    public List<MapObject> Objects { get; set; } = new List<MapObject>();
}

public static class MapLayoutStore
{
    private const string ResFolder = "res://data/maps/";
    private const string UserFolder = "user://maps/";

    public static string FileName(KingdomId kingdom)
    {
        // Order matters: 18 and 19 are matched before the 15-to-22 range, so level 18 keeps its
        // per-kingdom name, e.g. Red gives "red_18.json". Level 1 and any level outside 2 to 22
        // fall to "<kingdom>.json".
        return GameSession.MapLevel switch
        {
            2 => kingdom.ToString().ToLowerInvariant() + "_2.json",
            3 => "shared_3.json",
            4 => "shared_4.json",
            5 => "shared_5.json",
            6 => "shared_6.json",
            7 => "shared_7.json",
            8 => "shared_8.json",
            9 => "shared_9.json",
            >= 10 and <= 14 => $"shared_{GameSession.MapLevel}.json",
            18 => kingdom.ToString().ToLowerInvariant() + "_18.json",
            19 => "shared_19.json",
            >= 15 and <= 22 => $"shared_{GameSession.MapLevel}.json",
            _ => kingdom.ToString().ToLowerInvariant() + ".json",
        };
    }

    /// <summary>
    /// Returns null when neither copy can be read.
    /// </summary>
    public static MapLayoutData Load(KingdomId kingdom)
    {
        string file = FileName(kingdom);
        if (GodotFiles.TryReadPath(UserFolder + file, out MapLayoutData valueA))
        {
            return valueA;
        }
        return GodotFiles.TryReadPath(ResFolder + file, out MapLayoutData valueB) ? valueB : null;
    }

    /// <summary>
    /// Returns the path actually written, or null when both writes fail.
    /// </summary>
    public static string Save(KingdomId kingdom, MapLayoutData layout)
    {
        string file = FileName(kingdom);
        if (GodotFiles.WritePath(ResFolder + file, layout))
        {
            // Devlauf: im Projekt gespeichert; eine userseitig abgelegte
            // Fassung derselben Karte aus einem früheren Editorstand ausräumen,
            // sonst gewinnt sie beim nächsten Start still gegen das Projekt.
            if (FileAccess.FileExists(UserFolder + file))
            {
                DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(UserFolder + file));
            }
            return ResFolder + file;
        }
        // Im Releaselauf ist das Projekt schreibgeschützt: user:// springt ein.
        return GodotFiles.WritePath(UserFolder + file, layout) ? UserFolder + file : null;
    }
}
