using Godot;
using GalbeTec;

/// <summary>The Black Kingdom's level: the castle on its plain, and a safe spawn.</summary>
public static class BlackKingdom
{
    private const float SpawnSafeRadius = 14f;

    public static void Create(Node parent, Terrain3D terrain)
    {
        var root = new Node3D { Name = "BlackKingdom" };
        parent.AddChild(root);
        var scene = GD.Load<PackedScene>(BlackKingdomSite.CastleModel);
        if (scene == null)
            return;
        var castle = scene.Instantiate<Node3D>();
        castle.Name = "Castle";
        var at = new Vector3(BlackKingdomSite.CastleX, 0f, BlackKingdomSite.CastleZ);
        at.Y = TerrainBuilder.HeightAt(terrain, at);
        castle.Position = at;
        root.AddChild(castle);
    }

    // Frei bleibt nur der Ankunftsplatz, ohne Ringzonen.
    public static MapLayoutData CreateLayout() => new()
    {
        SafeZone = new SafeZoneData { X = BlackKingdomSite.SpawnX, Z = BlackKingdomSite.SpawnZ, Radius = SpawnSafeRadius },
        RingZones = false,
    };
}
