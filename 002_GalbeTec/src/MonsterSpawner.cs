using System;
using Godot;
using GalbeTec;

/// <summary>
/// Monster auf den Karten verteilen: Zonen-Rudel kommen als reine Item-Liste
/// ins MonsterField, Figuren entstehen erst, wenn jemand in die Nähe kommt.
/// </summary>
public static class MonsterSpawner
{
    /// <summary>Versuche je Monster gegen stehende Gebäude und Zufallsfehler.</summary>
    private const int AttemptsPerMonster = 40;
    private const float MinSpawnHeight = 2.5F;
    /// <summary>Freiraum um die Sicherheitszone über ihren Radius hinaus.</summary>
    private const float SafeMargin = 6F;

    private static int _nextPack;

    /// <summary>Liegt dieser Bodenpunkt in der Sicherheitszone?</summary>
    private static bool InSafeArea(Vector3 ground)
    {
        // Zusätzliche geschützte Orte halten ebenfalls frei.
        if (SafeZone.InExtra(ground, SafeMargin))
            return true;
        // Ohne aktive Sicherheitszone ist sonst nichts gesperrt.
        if (!SafeZone.Active)
            return false;
        float dx = ground.X - SafeZone.Center.X;
        float dz = ground.Z - SafeZone.Center.Z;
        float limit = SafeZone.Radius + SafeMargin;
        return dx * dx + dz * dz <= limit * limit;
    }

    /// <summary>Alle Zonen verteilen und den Monster-Knoten anlegen.</summary>
    public static void Create(Node parent, Terrain3D terrain, int seed, MapLayoutData layout)
    {
        // Offset from the map seed so that this stream differs from others seeded with the plain
        // map seed.
        RandomNumberGenerator rng = new() { Seed = (ulong)seed + 777 };
        Vector3 spawn = TerrainBuilder.SpawnPoint(seed);
        if (layout.RingZones)
        {
            System.Diagnostics.Stopwatch timing = System.Diagnostics.Stopwatch.StartNew();
            MonsterField field = new() { Name = "MonsterField" };
            field.Setup(terrain);
            parent.AddChild(field);
            // Rudelplätze halten Abstand zueinander.
            PackSpacing spacing = new();
            foreach (SpawnZone zone in MonsterData.ZonesFor(GameSession.MapLevel))
                Place(field, terrain, seed, rng, spawn, zone, spacing);
            if (DebugEnv.Get("OBVERIO_TIMING") == "1")
                GD.Print($"[MONSTER] {field.PackCount} Rudel-Plätze, {timing.ElapsedMilliseconds} ms");
        }
        int count = 0;
        foreach (MapObject obj in layout.Objects)
        {
            if (obj.Type != "spawner")
                continue;
            MonsterInfo info = MonsterData.Get(obj.Id);
            if (info == null || !info.Released)
                continue;
            // Numbers only the spawners that are actually used, which keeps the names consecutive.
            count++;
            PlaceAt(parent, terrain, rng, obj, info, count);
        }
    }

    /// <summary>Monster im kreisrunden Gebiet eines Spawners.</summary>
    private static void PlaceAt(Node parent, Terrain3D terrain, RandomNumberGenerator rng, MapObject obj, MonsterInfo info, int number)
    {
        // Karte 4: Monster greifen nicht von sich aus an.
        if (GameSession.MapLevel == 4)
            info = info with { Aggressive = false };
        int spawned = 0;
        // Gives up after 30 tries per wanted monster, so a spawner over low or protected ground
        // may place fewer.
        for (int attempt = 0; attempt < obj.Count * 30 && spawned < obj.Count; attempt++)
        {
            float angle = rng.RandfRange(0, Mathf.Tau);
            // Taking the square root of a uniform value spreads points evenly over the disc area
            // and keeps them from bunching at the centre.
            float dist = Mathf.Sqrt(rng.Randf()) * obj.Radius;
            Vector3 ground = new(obj.X + Mathf.Cos(angle) * dist, 0, obj.Z + Mathf.Sin(angle) * dist);
            ground.Y = TerrainBuilder.HeightAt(terrain, ground);
            // Nicht zu tief und nicht in der Sicherheitszone.
            if (ground.Y < MinSpawnHeight || InSafeArea(ground))
                continue;
            spawned++;
            Monster monster = new() { Name = $"Spawner{number}_{info.Id}{spawned}" };
            parent.AddChild(monster);
            monster.Setup(terrain, info, obj.Wander, ground, rng.Randi());
        }
    }

    /// <summary>Nächste Rudel-Nummer.</summary>
    public static int NextPackId() => ++_nextPack;

    /// <summary>Freier Punkt nahe einem Rudelplatz; sonst der Platz selbst.</summary>
    public static Vector3 SpotNear(Terrain3D terrain, RandomNumberGenerator rng, Vector3 ground)
    {
        for (int attempt = 0; attempt < 12; attempt++)
        {
            float angle = rng.RandfRange(0, Mathf.Tau);
            // The 2.5 to 3.8 m spread reuses MinSpawnHeight as the minimum distance.
            float distance = rng.RandfRange(MinSpawnHeight, 3.8F);
            Vector3 at = new(ground.X + Mathf.Cos(angle) * distance, 0, ground.Z + Mathf.Sin(angle) * distance);
            at.Y = TerrainBuilder.HeightAt(terrain, at);
            if (at.Y >= MinSpawnHeight && !InSafeArea(at))
                return at;
        }
        // After 12 failed tries, the member shares the pack's own point.
        return ground;
    }

    /// <summary>Plätze einer Zone als Posten vormerken; MonsterField holt nur die, die in die Nähe kommen.</summary>
    private static void Place(
        MonsterField field, Terrain3D terrain, int seed,
        RandomNumberGenerator rng, Vector3 spawn, SpawnZone zone,
        PackSpacing spacing)
    {
        int spawned = 0;
        for (int attempt = 0; attempt < zone.Count * AttemptsPerMonster && spawned < zone.Count; attempt++)
        {
            float angle = rng.RandfRange(0, Mathf.Tau);
            float dist = zone.RollDistance(rng.Randf());
            // A zone centre of exactly (0, 0) means "around the spawn point", so a zone can never
            // be centred on the world origin itself.
            float centerX = zone.CenterX != 0 || zone.CenterZ != 0 ? zone.CenterX : spawn.X;
            float centerZ = zone.CenterX != 0 || zone.CenterZ != 0 ? zone.CenterZ : spawn.Z;
            Vector3 ground = new(centerX + Mathf.Cos(angle) * dist, 0, centerZ + Mathf.Sin(angle) * dist);
            if (!zone.InArea(ground.X, ground.Z) || InSafeArea(ground))
                continue;
            if (!spacing.IsFree(ground.X, ground.Z)
                || !GroundSampler.IsGood(terrain, seed, ref ground))
                continue;
            // Claims the spacing only after all checks pass, so rejected points never block later
            // ones.
            spacing.Claim(ground.X, ground.Z);
            spawned++;
            if (spawned == 1 && DebugEnv.Get("OBVERIO_TIMING") == "1")
                GD.Print($"[MONSTER] erstes Rudel {zone.BaseName}: {ground.X:0}/{ground.Z:0}");
            // The seed is drawn here once and stored, so the pack looks the same each time it is
            // activated.
            field.Add(zone, ground, spawned, rng.Randi());
        }
        if (spawned < zone.Count)
            GD.Print($"[Monster] {zone.BaseName}: nur {spawned} von {zone.Count} Plätzen gefunden");
    }
}
