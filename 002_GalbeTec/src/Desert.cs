/*
 * Builds the desert map's scenery under one node: palms around each oasis, a teleporter NPC, and a
 * cave whose portal leads toward the spider den's level. Each piece is set on the terrain height.
 * CreateLayout only returns layout data: one safe zone around the arrival spot.
 */
using Godot;
using GalbeTec;

public static class Desert
{
    private const int PalmsPerOasis = 9;
    private const float PortalSafeRadius = 14f;

    public static void Create(Node parent, Terrain3D terrain)
    {
        var root = new Node3D { Name = "Desert" };
        parent.AddChild(root);
        // The fixed seed puts the palms in the same spots on every load. All oases share this
        // generator, so changing one oasis shifts the palms of every oasis after it.
        var rng = new RandomNumberGenerator { Seed = 8888 };
        foreach (var oasis in DesertSite.Oases)
            AddPalms(root, terrain, rng, oasis);
        var (caveX, caveZ, caveYaw) = DesertSite.Cave;
        var caveAt = new Vector3(caveX, 0f, caveZ);
        caveAt.Y = TerrainBuilder.HeightAt(terrain, caveAt);
        var (teleporterX, teleporterZ) = DesertSite.TeleporterSpot;
        var teleporterSpot = new Vector3(teleporterX, 0f, teleporterZ);
        Npc.Create(root, terrain, teleporterSpot, Mathf.Atan2(-teleporterSpot.X, -teleporterSpot.Z),
            NpcKind.Teleporter, DialogWindow.NpcNameKey(NpcKind.Teleporter), new Color("7fb6e8"));
        int portalIndex = PortalData.IndexTo(GameSession.Kingdom, DesertSite.Level, SpiderDenSite.Level);
        root.AddChild(DesertCave.Create(caveAt, caveYaw, portalIndex));
    }

    // Frei bleibt nur der Ankunftsplatz, ohne Ringzonen.
    public static MapLayoutData CreateLayout()
    {
        var arrival = MapShape.ArrivalPosition(GameSession.Kingdom, 8,
            DesertSite.CornerOf(GameSession.Kingdom));
        return new()
        {
            SafeZone = new SafeZoneData { X = arrival.X, Z = arrival.Z, Radius = PortalSafeRadius },
            RingZones = false,
        };
    }

    private static void AddPalms(Node3D root, Terrain3D terrain, RandomNumberGenerator rng, DesertSite.Oasis oasis)
    {
        // Stops after nine palms or 72 tries. A spot lower than 1.8 uses up a try without a palm,
        // so an oasis on low ground can end with fewer than nine. Example: radius 5 gives palms
        // 6.5 to 13 from the centre.
        for (int placed = 0, attempts = 0; attempts < 72 && placed < PalmsPerOasis; attempts++)
        {
            // Zufällig rings um den Teich, aber nicht zu tief.
            float angle = rng.RandfRange(0f, Mathf.Tau);
            float distance = oasis.Radius + rng.RandfRange(1.5f, 8.0f);
            var position = new Vector3(oasis.X + Mathf.Cos(angle) * distance, 0f, oasis.Z + Mathf.Sin(angle) * distance);
            position.Y = TerrainBuilder.HeightAt(terrain, position);
            if (position.Y < 1.8f)
                continue;
            var palm = DesertPalm.Create(rng, rng.RandfRange(5.0f, 7.5f));
            palm.Position = position;
            root.AddChild(palm);
            placed++;
        }
    }
}
