using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Godot;

/// <summary>
/// Backt die Dorfbewohner-Plätze (<c>data/npc_spots.json</c>).
/// Entwicklerwerkzeug wie <see cref="TempleBaker"/>: Mit <c>OBVERIO_BAKENPCS=1</c> (<c>tools/bake_npc_spots.ps1</c>)
/// merkt sich das Programm, wo jeder Dorfbewohner spawnt, und schreibt diese Plätze in die Datei.
/// </summary>
public static class NpcSpotBaker
{
    /// <summary>Liegen zwei Plätze höchstens so weit auseinander, ist es ein und derselbe Platz.</summary>
    private const float MatchTolerance = 1.0f;

    /// <summary>Die Dorfbewohner, die diese Ebene gesetzt hat.</summary>
    private static readonly List<(NpcKind Kind, float X, float Z)> Noted = [];

    /// <summary>Vergisst, was vorher gesetzt wurde.</summary>
    public static void Clear()
    {
        Noted.Clear();
    }

    /// <summary>Den Ort eines Dorfbewohners merken.</summary>
    public static void Note(NpcKind kind, Vector3 position)
    {
        Noted.Add((kind, position.X, position.Z));
    }

    /// <summary>
    /// Der Karten-Knoten jeder Ebene ruft das (nach dem Aufbau). Mit <c>OBVERIO_BAKENPCS=1</c> wird gebacken und
    /// das Programm beendet; in der Entwicklungsversion wird sonst geprüft, ob der Bake noch zur Karte passt.
    /// </summary>
    public static void RunIfRequested(Node map, KingdomId kingdom, int level)
    {
        // Baking writes and quits deferred, so the level's NPCs have been noted before Write runs.
        if (DebugEnv.Get("OBVERIO_BAKENPCS") == "1")
        {
            Callable.From(() =>
            {
                Write(kingdom, level);
                map.GetTree().Quit();
            }).CallDeferred();
            return;
        }
        // Der Prüflauf beweist am üblichen Dorf: Liegt ein Dorfbewohner neben einem gebackenen Platz?
        if (OS.IsDebugBuild() && DebugEnv.Get("OBVERIO_BAKEWALK") != "1")
        {
            // The check is skipped during a bake walk so that run is not flooded with warnings.
            Callable.From(() => Check(kingdom, level)).CallDeferred();
        }
    }

    /// <summary>
    /// Schreibt die gesetzten Plätze samt allen anderen in die Datei.
    /// </summary>
    public static void Write(KingdomId kingdom, int level)
    {
        var room = MapLevels.RoomKingdom(kingdom, level);
        var path = ProjectSettings.GlobalizePath("res://data/npc_spots.json");
        var spots = File.Exists(path)
            ? NpcSpots.Parse(File.ReadAllText(path)) ?? []
            : [];
        // Only this room's spots on this level are replaced; all other kingdoms and levels are
        // kept as read.
        spots.RemoveAll(spot => spot.Level == level && MapLevels.RoomKingdom(spot.Kingdom, spot.Level) == room);
        // Distinct drops villagers noted twice at exactly the same spot and kind.
        foreach (var (kind, x, z) in Noted.Distinct())
        {
            spots.Add(new NpcSpotDto
            {
                Kingdom = room,
                Level = level,
                Kind = kind.ToString(),
                X = Mathf.Round(x * 10f) / 10f,
                Z = Mathf.Round(z * 10f) / 10f,
            });
        }
        // A fixed order keeps the written file diffable between bakes.
        var ordered = spots.OrderBy(spot => spot.Level).ThenBy(spot => spot.Kingdom)
            .ThenBy(spot => spot.Kind).ThenBy(spot => spot.X).ToList();
        // UTF-8 without a byte order mark.
        File.WriteAllText(path, DataFiles.Serialize(new NpcSpotsFile { Spots = ordered }), new UTF8Encoding(false));
        // Reloads so later checks in this run see the new spots.
        NpcSpots.Reload();
        GD.Print($"[NPCS] {room} Ebene {level}: {Noted.Distinct().Count()} Dorfbewohner nach data/npc_spots.json");
    }

    /// <summary>Der Prüflauf: Liegt jeder Dorfbewohner mit gebackenem Platz neben einem gebackenen Platz?</summary>
    private static void Check(KingdomId kingdom, int level)
    {
        if (!NpcSpots.HasData)
        {
            return; // Ohne Backbestand gibt es nichts zu prüfen.
        }
        foreach (var (kind, x, z) in Noted.Distinct())
        {
            // A square match: both axes must be within the tolerance, not the straight distance.
            bool anyMatch = NpcSpots.For(kingdom, level, kind).Any(spot =>
                Mathf.Abs(spot.X - x) <= MatchTolerance && Mathf.Abs(spot.Z - z) <= MatchTolerance);
            if (!anyMatch)
            {
                GD.PushWarning($"npc_spots.json passt nicht zur Karte: {kind} bei {x:0.0}/{z:0.0} (Reich {kingdom}, Ebene {level}) fehlt. Neu backen: OBVERIO_BAKENPCS=1, tools\\bake_npc_spots.ps1");
            }
        }
    }
}
