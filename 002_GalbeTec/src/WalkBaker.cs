using System.Text.Json;
using Godot;
using GalbeTec;

/// <summary>
/// Bäcker für das Gehflächenraster: rastert das Terrain, fragt die
/// Kollision, ob Wände oder Baustämme dastehen, und schreibt eine Datei nach
/// res://data/ neben das Level. Das Spiel liest die Datei beim Start und läuft
/// dagegen.
/// </summary>
public static class WalkBaker
{
    public const float CellSize = 2f;
    private const float PlayerHeight = 0.5f;
    private const float MonsterHeight = 2.5f;
    public const float MaxSlopeDegrees = 40f;

    public static float HalfSize => MapShape.WorldSize / 2f;

    public static string FileName(KingdomId kingdom, int level) => MapLevels.GridFile(kingdom, level);

    /// <summary>
    /// Any value other than the exact string "1" leaves baking off.
    /// </summary>
    public static bool Baking => DebugEnv.Get("OBVERIO_BAKEWALK") == "1";

    /// <summary>
    /// Fragt das Raster beim Karten-Aufbau über die Kollision ab. Wartet fünf
    /// Physik-Ticks, damit Godot die neuen Dekorations-Kollisionsformen eingetragen
    /// hat, bevor der erste Sweep darüber fällt.
    /// </summary>
    public static async void BakeWhenReady(Node map, Terrain3D terrain, KingdomId kingdom, int level)
    {
        var tree = map.GetTree();
        for (int i = 0; i < 5; i++)
            await map.ToSignal(tree, SceneTree.SignalName.PhysicsFrame);
        // Both the cell count and the indexing must match Bake, because Bake reads blocked[i, k]
        // with i taken from z and k from x.
        int cells = (int)(HalfSize * 2f / CellSize);
        var blocked = new bool[cells, cells];
        var space = ((Node3D)map).GetWorld3D().DirectSpaceState;
        var query = new PhysicsShapeQueryParameters3D
        {
            Shape = new SphereShape3D { Radius = 1f },
            CollisionMask = 1, // Welt-Schicht: Mauern, Stämme, Zaun, Monolith
        };
        int bad = 0;
        int flat = 0;
        for (int i = 0; i < cells; i++)
            for (int k = 0; k < cells; k++)
            {
                float x = -HalfSize + (k + 0.5f) * CellSize;
                float z = -HalfSize + (i + 0.5f) * CellSize;
                float surface = TerrainBuilder.HeightAt(terrain, new Vector3(x, 0, z));
                if (OutsideSite(x, z, surface))
                {
                    blocked[i, k] = true;
                    bad++;
                    continue;
                }
                // Gelaende-Gehflaechen haben ihre Regeln: der Kachelrechner
                // und die Hausflächen bauen ihr Raster selbst, die Welt-Karten nach
                // Hoehe und Neigung.
                if (!HasOwnWalkRules() && surface >= PlayerHeight && !MapShape.OnBridge(x, z)
                    && TooSteep(terrain, x, z))
                {
                    blocked[i, k] = true;
                    // Counted separately from obstacles, only for the log line.
                    flat++;
                    continue;
                }
                // Auf dem Steg zaehlt die Planke, nicht das Wasser darunter; am Stufenfuss
                // der Treppe zaehlt der himmlische Grund, der planke-dicke Körper darueber nicht.
                if (surface < PlayerHeight || MapShape.OnBridge(x, z)
                    || (TempleIsleSite.Is(GameSession.MapLevel) && TempleIsleSite.OnStair(x, z)))
                    continue;
                // Der Brustkasten liegt 1,4 Meter ueber dem Grund — der Test
                // liegt auf derselben Höhe wie der Blick- und Schusstest.
                query.Transform = new Transform3D(Basis.Identity,
                    new Vector3(x, surface + 1f + 0.4f, z));
                // At most four contacts are returned. Only StaticBody3D blocks, so moving bodies
                // standing there at bake time are ignored.
                foreach (var hit in space.IntersectShape(query, 4))
                    if (hit["collider"].AsGodotObject() is StaticBody3D)
                    {
                        blocked[i, k] = true;
                        bad++;
                        break;
                    }
            }
        GD.Print($"[WALK] Hindernis-Zellen: {bad}, zu steil: {flat}");
        // Portale: Liste der Karte mit Ziel-Level und Zielposition — der
        // Makro-Weltgraph liest das auf der Konsole und baut Kanten. Rundung auf Zehntel.
        if (level <= 3)
        {
            var portals = new System.Collections.Generic.List<object>();
            foreach (var portal in MapShape.Portals)
            {
                var arrival = portal.TargetLevel > 0
                    ? MapShape.ArrivalPosition(kingdom, portal.TargetLevel, portal.TargetPortal)
                    : Vector3.Zero;
                portals.Add(new
                {
                    x = Mathf.Round(portal.Position.X * 10) / 10,
                    z = Mathf.Round(portal.Position.Y * 10) / 10,
                    toLevel = portal.TargetLevel,
                    toK = portal.TargetPortal,
                    arrivalX = Mathf.Round(arrival.X * 10) / 10,
                    arrivalZ = Mathf.Round(arrival.Z * 10) / 10,
                });
            }
            GD.Print("[PORTALS] " + System.Text.Json.JsonSerializer.Serialize(new { kingdom = kingdom.ToString(), level, portals }));
        }
        // Quest-Punkt: der zufaellige Boss-Ort pro Reich × Level 1.
        if (level == 1)
            GD.Print($"[QUEST] {kingdom} {MapShape.QuestSpot.X:0.0} {MapShape.QuestSpot.Y:0.0}");
        Bake(terrain, kingdom, level, blocked);
        // Die Spawnmarken fuer die NPC-Baender — dieselbe Mechanik, ein File.
        NpcSpotBaker.Write(kingdom, level);
        // The process ends here, so the grid and the spot files have to be written first.
        tree.Quit(0);
    }

    /// <summary>Die Mauer- und Haus-Inseln stehen auf eigenem Gehflächen-Raster
    /// — ein Schutzturm lange vor der Mauer, die Wüstenpiste
    /// hat ihre Form, die Ballon-Insel ist zum Platzen klein.</summary>
    private static bool HasOwnWalkRules()
    {
        int level = GameSession.MapLevel;
        return TowerSite.IsTower(level) || TempleIsleSite.Is(level) || DesertSite.Is(level)
            || SummitAbyssSite.Is(level) || GuildArenaSite.Is(level) || GuildLandSite.Is(level)
            || AdventureMaps.Is(level) || BlackKingdomSite.Is(level);
    }

    /// <summary>
    /// Ein Kettenhemd greift nicht für immer am Grat: Godots
    /// „floor_max_angle" setzt die Normalen-Schwelle auf ~63 Grad, hart am Rand
    /// zwischen Grund und Grat, und der Spieler rollt rückwärts eine steile Flanke
    /// hinunter. 40 Grad bleibt flach genug für jeden normalen Grund (die Täler
    /// neigen sich höchstens leicht von den Pfaden aus) und sperrt den Grat.
    /// </summary>
    public static bool TooSteep(Terrain3D terrain, float x, float z)
    {
        // Compares height differences across 1 m against tan(40°) ≈ 0.839. A step bigger than that
        // at any of the eight sampled directions marks the cell as too steep.
        float max = Mathf.Tan(Mathf.DegToRad(MaxSlopeDegrees));
        float here = TerrainBuilder.HeightAt(terrain, new Vector3(x, 0, z));
        // Ein Rand-Stich um die Zelle (ein Meter raus) fängt einzelne Zellen, die
        // schon am Steilufer kippen — einen Schritt zurück, der Körper reicht hin.
        for (int k = 0; k < 8; k++)
        {
            float a = k * Mathf.Pi / 4f;
            float there = TerrainBuilder.HeightAt(terrain,
                new Vector3(x + Mathf.Cos(a), 0, z + Mathf.Sin(a)));
            if (Mathf.Abs(there - here) > max) return true;
        }
        return false;
    }

    /// <summary>Die Stadt hat ihre Gehflächen-Regel obendrauf: die
    /// Insel-Gassen nach der Hausraster-Form — eine Mauernnische
    /// außen ist baugleich mit einem überstehenden Giebel und sperrt sich nie
    /// aus, die quadratische Mauer steht zu jeder Zeit.</summary>
    private static bool OutsideSite(float x, float z, float height)
    {
        if (TowerSite.IsTower(GameSession.MapLevel))
            return !TowerSite.InsideArena(x, z);
        if (TempleIsleSite.Is(GameSession.MapLevel))
            return !TempleIsleSite.IsWalkable(x, z);
        if (BlackKingdomSite.Is(GameSession.MapLevel))
            return !BlackKingdomSite.IsWalkable(x, z);
        if (DesertSite.Is(GameSession.MapLevel))
            return !DesertSite.IsWalkable(x, z);
        if (SummitAbyssSite.Is(GameSession.MapLevel))
            return !SummitAbyssSite.IsWalkable(x, z);
        // Wüstentempel / Schwarzes Portal: die Schlachtfelder haben ihren
        // eigenen Grundriss — runder Hof mit Meilern am Rand und Ehrenplatz auf dem Berg.
        if (GuildArenaSite.Is(GameSession.MapLevel))
            return !GuildArenaSite.IsWalkable(GameSession.MapLevel, x, z);
        if (GuildLandSite.Is(GameSession.MapLevel))
            return !GuildLandSite.IsWalkable(MapShape.CurrentKingdom, x, z);
        if (AdventureMaps.Is(GameSession.MapLevel))
            return !AdventureMaps.IsWalkable(GameSession.MapLevel, x, z);
        // Bridges are checked before the temple layout, so the temple's height-based blocking
        // never applies to them.
        if (MapShape.OnBridge(x, z)) return false;
        return TempleLayout.IsBlocked(x, z, height);
    }

    public static void Bake(Terrain3D terrain, KingdomId kingdom, int level, bool[,] blocked = null)
    {
        int cells = (int)(HalfSize * 2f / CellSize);
        var grid = WalkGrid.Create(-HalfSize, -HalfSize, CellSize, cells, cells, (x, z) =>
        {
            // Clamped so sample points on the outer edge, x = +HalfSize, still map to the last
            // cell and not past the end of the array.
            int k = Mathf.Clamp((int)((x + HalfSize) / CellSize), 0, cells - 1);
            int i = Mathf.Clamp((int)((z + HalfSize) / CellSize), 0, cells - 1);
            if (blocked != null && blocked[i, k]) return 0;
            float surface = TerrainBuilder.HeightAt(terrain, new Vector3(x, 0, z));
            if ((BlackKingdomSite.Is(GameSession.MapLevel) && !BlackKingdomSite.IsWalkable(x, z))
                || (DesertSite.Is(GameSession.MapLevel) && !DesertSite.IsWalkable(x, z))
                || (SummitAbyssSite.Is(GameSession.MapLevel) && !SummitAbyssSite.IsWalkable(x, z))
                || (GuildArenaSite.Is(GameSession.MapLevel) && !GuildArenaSite.IsWalkable(GameSession.MapLevel, x, z))
                || (GuildLandSite.Is(GameSession.MapLevel) && !GuildLandSite.IsWalkable(MapShape.CurrentKingdom, x, z))
                || (AdventureMaps.Is(GameSession.MapLevel) && !AdventureMaps.IsWalkable(GameSession.MapLevel, x, z)))
                return 0;
            // Der Wächterhang außerhalb des Mauerrings: Streifen am Fuße der Kopfsteine.
            if (TowerSite.IsTower(GameSession.MapLevel) && !TowerSite.InsideArena(x, z))
                return 0;
            // Die Ballon-Insel: ein Gelaender-Meter seeseits Außenwand
            // gehört zum anderen Raum, der Schwimmer findets am Geländerpfosten —
            // gleiche Regel für den Kachelrechner.
            if (TempleIsleSite.Is(GameSession.MapLevel) && !TempleIsleSite.IsWalkable(x, z))
                return 0;
            // Auf dem Steg zaehlt die Planke: immer eine Ufer-Zelle,
            // auch ueber dem Wasser.
            if (MapShape.OnBridge(x, z)) return 1;
            // Die Blockaden der Tempelinsel sperren nach der Hoehe des Grundes.
            if (TempleLayout.IsBlocked(x, z, surface))
                return 0;
            // Cell kinds: 0 means not walkable, 1 means shore (walkable by the player only), 2
            // means land (for monsters as well). The order matters: a bridge returns 1 before the
            // height checks.
            if (surface >= MonsterHeight) return 2;
            // Ueber dem Wasserspiegel Ufer, darunter nicht begehbar.
            return (byte)(surface >= PlayerHeight ? 1 : 0);
        });
        // Gelaender-Karten sperren ihre unerreichbaren Inseln: ein Zaunstueck,
        // das einen Quartierplatz vom Wegenetz schneidet, erbt Blockade statt gemalter Leere.
        if (!HasOwnWalkRules())
        {
            // Only areas connected to the largest one stay open. Maps with their own walk rules
            // keep every area, even isolated ones.
            grid = WalkGridAreas.KeepLargestArea(grid, out int islandCells);
            GD.Print($"[WALK] unerreichbare Inseln gesperrt: {islandCells} Zellen");
        }
        var path = ProjectSettings.GlobalizePath($"res://data/{FileName(kingdom, level)}");
        // UTF8Encoding(false) writes the file without a byte order mark.
        System.IO.File.WriteAllText(path, grid.ToJson(), new System.Text.UTF8Encoding(false));
        int land = 0;
        int shore = 0;
        for (int i = 0; i < cells; i++)
            for (int k = 0; k < cells; k++)
            {
                byte kind = grid.At(-HalfSize + (k + 0.5f) * CellSize, -HalfSize + (i + 0.5f) * CellSize);
                if (kind == 2) land++;
                if (kind == 1) shore++;
            }
        // Integer division rounds the percentages down, so they can add up to less than the true
        // share.
        GD.Print($"[WALK] {FileName(kingdom, level)}: {cells}x{cells} Zellen, Land {land * 100 / (cells * cells)} %, Ufer {shore * 100 / (cells * cells)} %");
    }
}
