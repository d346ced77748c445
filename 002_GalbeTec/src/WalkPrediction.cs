using Godot;

/// <summary>
/// Die Sperrkarte als Vorhersage für die eigene Figur: eine Bewegung, deren Ziel-Stelle im Raster
/// gesperrt ist, wird schon auf dem Client angehalten, statt erst vom Server zurückgesetzt zu werden.
/// </summary>
public static class WalkPrediction
{
    public static WalkGrid Grid { get; private set; }

    public static bool Active => Grid != null;

    /// <summary>
    /// Lädt das Raster passend zur Karte der Figur. Ohne Raster gibt es keine Vorhersage.
    /// </summary>
    public static void Load(KingdomId kingdom, int level)
    {
        string name = WalkBaker.FileName(kingdom, level);
        string json = DataStore.Source.ReadText(name);
        Grid = json != null ? WalkGrid.FromJson(json) : null;
        if (Grid == null)
        {
            GD.PushWarning($"[WalkPrediction] Raster {name} fehlt: keine Vorhersage");
        }
    }

    public static void Clear()
    {
        Grid = null;
    }

    /// <summary>Anzahl der Bewegungen, die das Raster an einer Wand angehalten hat.</summary>
    public static int Blocks { get; set; }

    /// <summary>
    /// Liefert die Stelle, die nach diesem Physik-Schritt gilt: unverändert, wenn das Ziel offen ist,
    /// sonst die Bewegung entlang nur einer Achse, damit die Figur an der Wand entlang statt an ihr
    /// hängen bleibt. Steht die Figur schon in der Sperre, bleibt die Bewegung unverändert.
    /// Die Höhe folgt immer dem Ziel.
    /// </summary>
    public static Vector3 Constrain(Vector3 from, Vector3 to)
    {
        // A figure already standing in a blocked cell moves freely, so it can never get stuck
        // where the grid disagrees with its position.
        if (Grid == null || Grid.CanStand(to.X, to.Z) || !Grid.CanStand(from.X, from.Z))
        {
            return to;
        }
        // Counted once per blocked move, whether the slide along an axis succeeds or not.
        Blocks++;
        // The X axis is tried first, so at a corner where both axes are open the figure slides
        // along X.
        if (Grid.CanStand(to.X, from.Z))
        {
            return new Vector3(to.X, to.Y, from.Z);
        }
        if (Grid.CanStand(from.X, to.Z))
        {
            return new Vector3(from.X, to.Y, to.Z);
        }
        // Both axes blocked: the figure stays in place horizontally, while the height still
        // follows the target.
        return new Vector3(from.X, to.Y, from.Z);
    }
}
