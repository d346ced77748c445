using System.Collections.Generic;
using System.Linq;
using Godot;
using GalbeTec;

/// <summary>
/// Vergleicht die Sperrkarte mit dem echten Spieler auf der echten Karte: nimmt den
/// Körper, der den Durchgang am Boden belegt, und hält fest, ob das Raster den Platz
/// auch sperrt. Stimmt das nicht überein, ist die Karte veraltet oder der Baker hat
/// einen Körper nicht mitgenommen.
///
/// Geprüft wird wie im Spiel mit der Kapsel (halbe Breite plus Fuß-Anhebung), nicht als
/// nackte Linie: nah an der Wand sind beide Antworten noch richtig.
/// </summary>
public static class WalkCheck
{
    private const float CapsuleRadius = 0.4f;
    private const float CapsuleHeight = 1.8f;
    private const float Lift = 0.35f;
    private const int ListLimit = 25;
    private const int PixelScale = 2;

    public static async void RunWhenReady(Node map, Terrain3D terrain, KingdomId kingdom, int level)
    {
        SceneTree tree = map.GetTree();
        // Die Physik der frisch geladenen Karte muss stehen, sonst fragt die Abfrage einen noch
        // nicht aufgebauten Raum ab.
        for (int frame = 0; frame < 8; frame++)
        {
            await map.ToSignal(tree, SceneTree.SignalName.PhysicsFrame);
        }
        string name = WalkBaker.FileName(kingdom, level);
        WalkGrid grid = DataStore.Source.ReadText(name) is string text ? WalkGrid.FromJson(text) : null;
        if (grid == null)
        {
            GD.Print($"[WALKCHECK] {name}: Raster fehlt");
            // Quits with code 0 even when the grid is missing, so a missing grid does not fail a
            // scripted run.
            tree.Quit(0);
            return;
        }
        PhysicsDirectSpaceState3D space = ((Node3D)map).GetWorld3D().DirectSpaceState;
        var query = new PhysicsShapeQueryParameters3D
        {
            Shape = new CapsuleShape3D { Radius = CapsuleRadius, Height = CapsuleHeight },
            CollisionMask = 1,
        };
        // Eigene Abfrage mit großem Radius: die des Spiels würde Flächen außer Reichweite
        // gar nicht melden und die Karte künstlich sauber aussehen lassen.
        var near = new PhysicsShapeQueryParameters3D
        {
            Shape = new SphereShape3D { Radius = 3f },
            CollisionMask = 1,
        };
        Image image = Image.CreateEmpty(grid.Width * PixelScale, grid.Height * PixelScale, false, Image.Format.Rgb8);
        var walkBlanked = new List<(float X, float Z, string Body)>();
        var gameOnly = new List<(float X, float Z, string Body)>();
        var causes = new Dictionary<string, int>();
        int bothBlocked = 0, bothFree = 0;
        for (int gy = 0; gy < grid.Height; gy++)
        {
            for (int gx = 0; gx < grid.Width; gx++)
            {
                // Each cell is sampled at its centre: with Cell 0.5 and MinX 10, gx 2 gives x = 10
                // + 2.5 * 0.5 = 11.25.
                float x = grid.MinX + (gx + .5f) * grid.Cell;
                float z = grid.MinZ + (gy + .5f) * grid.Cell;
                float ground = TerrainBuilder.HeightAt(terrain, new Vector3(x, 0, z));
                // True means the grid blocks this cell, which matches the meaning of gameSays
                // below.
                bool walkSays = !grid.CanStand(x, z);
                // The capsule centre sits at ground + Lift + 0.9, half of CapsuleHeight, so its
                // bottom clears the floor by Lift and small steps do not count as blocked.
                query.Transform = new Transform3D(Basis.Identity, new Vector3(x, ground + Lift + .9f, z));
                string gameBody = FirstBody(space.IntersectShape(query, 8));
                bool gameSays = gameBody != null;
                Color color;
                if (walkSays && !gameSays)
                {
                    // Liegt der Boden tief, gilt die Sperre als Wasser; sonst wird der nächste
                    // Körper im Umkreis von 3 m als Ursache genannt.
                    near.Transform = new Transform3D(Basis.Identity, new Vector3(x, ground + 1f, z));
                    // A low ground height is reported as deep water without a body query, because
                    // water blocks in the grid but has no collider.
                    string source = ground < .5f
                        ? "Wasser (tief)"
                        : FirstBody(space.IntersectShape(near, 8)) ?? "kein Körper in 3 m (Raster älter als die Karte?)";
                    walkBlanked.Add((x, z, source));
                    // Counts per cause let the summary rank which body is most often behind
                    // grid-only blocks.
                    causes[source] = causes.GetValueOrDefault(source) + 1;
                    color = new Color(1, .1f, .1f);
                }
                else if (!walkSays && gameSays)
                {
                    gameOnly.Add((x, z, gameBody));
                    color = new Color(.2f, .4f, 1f);
                }
                else if (walkSays)
                {
                    bothBlocked++;
                    color = new Color(.25f, .25f, .25f);
                }
                else
                {
                    bothFree++;
                    color = new Color(.1f, .5f, .15f);
                }
                // Each grid cell becomes a PixelScale by PixelScale square, so the image is twice
                // the grid size in each direction.
                for (int py = 0; py < PixelScale; py++)
                {
                    for (int px = 0; px < PixelScale; px++)
                    {
                        image.SetPixel(gx * PixelScale + px, gy * PixelScale + py, color);
                    }
                }
            }
        }
        string path = ProjectSettings.GlobalizePath(
            $"res://out/walkcheck_{kingdom.ToString().ToLowerInvariant()}_{level}.png");
        image.SavePng(path);
        GD.Print($"[WALKCHECK] {name}: Raster sperrt/Spiel erlaubt = {walkBlanked.Count} (Server setzt zurück), " +
                 $"Spiel sperrt/Raster erlaubt = {gameOnly.Count} (harmlos), beide sperren = {bothBlocked}, beide frei = {bothFree}");
        // Die Aufzählung ist bewusst kurz: wären Dutzende Stellen falsch, läse sie niemand zu
        // Ende. Die Verteilung der Ursachen zeigt, welcher Körperteil fehlt.
        foreach (var cause in causes.OrderByDescending(pair => pair.Value).Take(12))
        {
            GD.Print($"[WALKCHECK]   Raster-Sperre ohne Spiel-Hindernis, Ursache {cause.Key}: {cause.Value}");
        }
        // Single cells are capped at ListLimit so a badly stale grid does not flood the log.
        foreach (var (x, z, body) in walkBlanked.Take(ListLimit))
        {
            GD.Print($"[WALKCHECK]   Raster sperrt, Spiel erlaubt: {x:0.0}/{z:0.0} ({body})");
        }
        var byBody = gameOnly.GroupBy(cell => cell.Body).OrderByDescending(group => group.Count());
        foreach (var group in byBody.Take(8))
        {
            GD.Print($"[WALKCHECK]   Spiel sperrt, Raster erlaubt: {group.Count()} x {group.Key}");
        }
        GD.Print($"[WALKCHECK] Bild: {path}");
        tree.Quit(0);
    }

    private static string FirstBody(Godot.Collections.Array<Godot.Collections.Dictionary> hits)
    {
        foreach (var hit in hits)
        {
            // Only static bodies count; characters and other moving bodies in the hit list are
            // skipped.
            if (hit["collider"].AsGodotObject() is StaticBody3D body)
            {
                return Place(body);
            }
        }
        // Null means no static body was hit, which the caller treats as free.
        return null;
    }

    // Ziffern und @ am Ende fallen weg: das Bild soll den Bereich nennen, nicht die Nummer der Instanz.
    private static string Place(StaticBody3D body)
    {
        string root = body.GetParent()?.Name ?? "";
        // Only trailing characters are trimmed, so a name ending in digits inside the area name,
        // such as "Wall2/Gate", keeps them.
        return $"{root}/{body.Name}".TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9', '@');
    }
}
