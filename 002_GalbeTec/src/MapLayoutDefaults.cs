/*
 * Produces the default layout the editor starts from when a kingdom has no saved map. Create
 * applies MapShape for the kingdom first, then checks GameSession.MapLevel against special sites
 * in a fixed order, and the first match returns that site's own layout. Places without a town get
 * only a small safe zone at the player spawn. A town gets a large safe zone around the terrain
 * spawn, prop groups and NPCs turned toward that spawn, and one quest marker. Group items are
 * stored in a local frame whose +Z axis AddGroup points at the look-at point.
 */
using Godot;
using System.Collections.Generic;

public static class MapLayoutDefaults
{
    /// <summary>
    /// Town radius is used around a town spawn; the smaller portal radius is used for places
    /// without a town and for guild land.
    /// </summary>
    public const float TownSafeRadius = 56f;
    public const float PortalSafeRadius = 14f;

    // Wo die drei Haendler stehen.

    private static readonly Vector3 MerchantOffset = new Vector3(6f, 0f, -7f);
    /// <summary>
    /// Offsets from the spawn: merchant to +X, smith to -X, elder straight ahead at -Z. The
    /// merchant and smith NPCs stand exactly at their stall anchors.
    /// </summary>
    private static readonly Vector3 SmithOffset = new Vector3(-6f, 0f, -7f);
    private static readonly Vector3 ElderOffset = new Vector3(0f, 0f, -9f);

    /// <summary>
    /// X/Z are local to the group anchor, and negative Z ends up behind the anchor as seen from the
    /// spawn. Yaw is in degrees and is added to the group heading. The bench passes 90 positionally
    /// as Yaw.
    /// </summary>
    private static readonly Item[] MerchantStand =
    {
        new Item("Stall_Empty", 0f, -2.6f, Solid: true),
        new Item("Barrel", -2.1f, -2.3f, Yaw: 25f, Solid: true),
        new Item("Barrel_Apples", -3f, -1.5f, Yaw: -15f, Solid: true),
        new Item("Crate_Wooden", 2.2f, -2.4f, Yaw: 10f, Solid: true),
        new Item("FarmCrate_Carrot", 2.5f, -1.2f, Yaw: -20f),
        new Item("Chest_Wood", 3.6f, -2.8f, Yaw: -25f, Solid: true),
        new Item("Bag", -1.4f, -1.5f, Yaw: 40f),
        new Item("Bench", -4.2f, 0.8f, 90f, Solid: true),
    };

    private static readonly Item[] SmithShop =
    {
        new Item("Anvil_Log", -1.9f, -1.3f, Yaw: 15f, Solid: true),
        new Item("Workbench", 0.6f, -2.8f, Solid: true),
        new Item("WeaponStand", 3.1f, -2.2f, Yaw: -10f, Solid: true),
        new Item("Whetstone", -3.4f, -2.4f, Yaw: 30f, Solid: true),
        new Item("Bucket_Metal", -2.5f, -0.4f),
        new Item("Cauldron", 4.4f, -0.4f, Solid: true),
        new Item("Crate_Metal", 3.9f, -3.5f, Yaw: 20f, Solid: true),
    };

    /// <summary>
    /// Anchored at the spawn itself with the look-at point one unit toward -Z. That gives a heading
    /// of 180°, which mirrors the local coordinates: the table at local (0, -15) lands at spawn +
    /// (0, 0, 15). Height 0.8 lifts the tabletop items.
    /// </summary>
    private static readonly Item[] RestArea =
    {
        new Item("Table_Large", 0f, -15f, Solid: true),
        new Item("Stool", -1.2f, -13.7f, Yaw: 20f),
        new Item("Stool", 1.2f, -13.9f, Yaw: -40f),
        new Item("Mug", -0.7f, -15f, Height: 0.8f),
        new Item("Table_Plate", 0.3f, -14.8f, Height: 0.8f),
        new Item("Candle_2", 1f, -15.2f, Height: 0.8f),
    };

    // Was der Editor vorfindet, wenn ein Reich noch keine Karte hat.
    public static MapLayoutData Create(KingdomId kingdom)
    {
        // An enum value of 0 gives region level 1; it is used only for TerrainBuilder.SpawnPoint.
        int regionLevel = (int)kingdom + 1;

        // Runs ahead of every branch, so PlayerSpawn, HasTown and QuestSpot are read only after
        // this call.
        MapShape.Use(kingdom);

        // Dispatch depends on GameSession.MapLevel rather than the kingdom argument, and order
        // matters because the first matching check wins.
        if (GameSession.MapLevel == 4)
            return GmIsland.CreateLayout();
        if (BlackKingdomSite.Is(GameSession.MapLevel))
            return BlackKingdom.CreateLayout();
        if (DesertSite.Is(GameSession.MapLevel))
            return Desert.CreateLayout();
        if (GuildArenaSite.Is(GameSession.MapLevel))
            return GuildArena.CreateLayout();
        if (GuildLandSite.Is(GameSession.MapLevel))
        {
            Vector3 cell = MapShape.PlayerSpawn;
            return new MapLayoutData
            {
                SafeZone = new SafeZoneData { X = cell.X, Z = cell.Z, Radius = PortalSafeRadius },
            };
        }
        if (AdventureMaps.Is(GameSession.MapLevel))
            return AdventureWorld.CreateLayout();
        if (SummitAbyssSite.Is(GameSession.MapLevel))
            return SummitAbyss.CreateLayout();

        // Ein Ort ohne Dorf bekommt keine Auslage, nur eine Schutzzone am Spawn.
        if (!MapShape.HasTown)
        {
            Vector3 cell = MapShape.PlayerSpawn;
            return new MapLayoutData
            {
                SafeZone = new SafeZoneData { X = cell.X, Z = cell.Z, Radius = PortalSafeRadius },
            };
        }

        // The town spawn comes from TerrainBuilder, not from MapShape.PlayerSpawn as in the
        // town-less case.
        Vector3 spawn = TerrainBuilder.SpawnPoint(regionLevel);

        var layout = new MapLayoutData
        {
            SafeZone = new SafeZoneData { X = spawn.X, Z = spawn.Z, Radius = TownSafeRadius },
        };

        AddGroup(layout, spawn + MerchantOffset, spawn, MerchantStand);
        AddGroup(layout, spawn + SmithOffset, spawn, SmithShop);
        AddGroup(layout, spawn, spawn - new Vector3(0f, 0f, 1f), RestArea);
        // Each dummy is a one-item group at the local origin, so it sits on its anchor, turned
        // toward the spawn; the second is turned 25° further.
        AddGroup(layout, spawn + new Vector3(-17f, 0f, -13f), spawn, new[] { new Item("Dummy", 0f, 0f, Solid: true) });
        AddGroup(layout, spawn + new Vector3(-13f, 0f, -17f), spawn, new[] { new Item("Dummy", 0f, 0f, 25f, Solid: true) });

        AddNpc(layout, spawn + MerchantOffset, spawn, NpcKind.Merchant);
        AddNpc(layout, spawn + SmithOffset, spawn, NpcKind.Blacksmith);
        AddNpc(layout, spawn + ElderOffset, spawn, NpcKind.Elder);

        // QuestSpot's Y component becomes the map Z coordinate.
        layout.Objects.Add(new MapObject
        {
            Type = "marker", Id = "q_river",
            X = MapShape.QuestSpot.X, Z = MapShape.QuestSpot.Y, Radius = 5f,
        });
        return layout;
    }

    // Dreht alle Gegenstaende einer Auslage in Richtung des Blickpunkts.
    private static void AddGroup(MapLayoutData layout, Vector3 anchor, Vector3 lookAt,
        IEnumerable<Item> items)
    {
        // Flattened to the ground plane; if the anchor coincides with the look-at point, the
        // heading falls back to 0.
        Vector3 facing = lookAt - anchor;
        facing.Y = 0f;
        // Example: the merchant anchor is spawn + (6, 0, -7), so facing = (-6, 0, 7) and heading =
        // atan2(-6, 7) ≈ -40.6°.
        float heading = facing.LengthSquared() > 0.0001f ? Mathf.Atan2(facing.X, facing.Z) : 0f;
        var rotation = new Basis(Vector3.Up, heading);

        foreach (Item item in items)
        {
            // Because heading = atan2(x, z), this rotation maps local +Z onto the facing
            // direction.
            Vector3 position = anchor + rotation * new Vector3(item.X, 0f, item.Z);
            layout.Objects.Add(new MapObject
            {
                Type = "prop", Id = item.Model,
                X = position.X, Z = position.Z, YOffset = item.Height,
                Yaw = Mathf.RadToDeg(heading) + item.Yaw, Solid = item.Solid,
            });
        }
    }

    // Der Kopf schaut auf den Platz. Mesh-Yaw 0 ist „schaut nach -Z".
    private static void AddNpc(MapLayoutData layout, Vector3 position, Vector3 lookAt, NpcKind kind)
    {
        Vector3 toLookAt = lookAt - position;
        // Negating the vector turns the model's -Z front toward the spawn. For the merchant,
        // toLookAt = (-6, 0, 7), which gives atan2(6, -7) ≈ 139.4°.
        layout.Objects.Add(new MapObject
        {
            Type = "npc", Id = kind.ToString(),
            X = position.X, Z = position.Z,
            Yaw = Mathf.RadToDeg(Mathf.Atan2(-toLookAt.X, -toLookAt.Z)),
        });
    }

    /// <summary>
    /// Yaw, Solid and Height default to no extra turn, no collision and ground level.
    /// </summary>
    private sealed record Item(string Model, float X, float Z, float Yaw = 0f, bool Solid = false, float Height = 0f);
}
