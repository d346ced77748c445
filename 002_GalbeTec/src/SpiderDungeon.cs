/*
 * Builds the walkable spider dungeon for the current map level from one layout, obtained via
 * SpiderDungeonSite.For, and answers minimap color queries from that same layout. Create hides the
 * terrain and fills four mesh builders from the layout's rooms, corridors and wall faces, choosing
 * normal or boss builders by each element's Boss flag. It then turns them into mesh nodes, adds
 * the ceiling, wall collision and pillars, and puts a light on the player. All geometry shares a
 * floor height of 4 and a ceiling height of 14. SpiderDungeonMapColor reads the same layout
 * through RoomAt, Pillars and IsWalkable.
 */
using System.Collections.Generic;
using Godot;
using GalbeTec;

/// <summary>
/// Die Spinnen-Instanz in Godot begehbar: Boden und Mauern (getrennt für
/// Normal- und Bossräume), die Steindecke mit schwarzer Abdeckung darüber,
/// Mauerkollision und die Pfeiler.
/// </summary>
public static class SpiderDungeon
{
    private const string Folder = "res://assets/dungeon/";

    // Verlies (Spinnen-Akropolis): Boden/Mauern = Spinneninstanz und
    // Spinnenboss
    private const string FloorImage = Folder + "belag_boden_spinne_symbol.jpg";
    private const string WallImage = Folder + "belag_wand_spinne_klein.jpg";
    private const string BossFloorImage = Folder + "belag_boden_spinnenboss.jpg";
    private const string BossWallImage = Folder + "belag_wand_spinnenboss.jpg";

    // Wandbelag uniform, eine Kachel je 10 m. Der Boss-Ort nutzt seine eigene
    // Kachelbreite.
    private const float WallTile = 10f;
    /// <summary>
    /// Boss wall faces repeat their texture along their length at this width instead of every 10 m;
    /// vertically every face still shows exactly one tile.
    /// </summary>
    private const float BossWallTileWidth = 9.297101f;
    /// <summary>
    /// Used only for corridor floor UVs; room floors stretch one texture copy over the whole room.
    /// </summary>
    private const float FloorTile = 24f;

    /// <summary>
    /// Components above 1 scale the texture color up, which brightens the unshaded floor and wall
    /// textures.
    /// </summary>
    private static readonly Color Brighten = new(1.55f, 1.50f, 1.45f);

    /// <summary>
    /// All four builders are filled before any Build call, and the ceiling, collision and pillars
    /// are added after the floor and wall meshes. The hero light needs Player.Current to be set at
    /// call time, otherwise it is silently skipped.
    /// </summary>
    public static void Create(Node3D parent, Terrain3D terrain)
    {
        var site = SpiderDungeonSite.For(GameSession.MapLevel);
        var root = new Node3D { Name = "SpiderDungeon" };
        parent.AddChild(root);
        terrain.Visible = false;

        DungeonMeshBuilder floor = new(Unlit(FloorImage));
        DungeonMeshBuilder bossFloor = new(Unlit(BossFloorImage));
        DungeonMeshBuilder wall = new(Unlit(WallImage));
        DungeonMeshBuilder bossWall = new(Unlit(BossWallImage));
        BuildFloors(site, floor, bossFloor);
        BuildWalls(site, wall, bossWall);
        // The tuple list fixes both the node names and their order under root.
        foreach ((DungeonMeshBuilder builder, string name) in new[]
        {
            (floor, "Floor"), (bossFloor, "BossFloor"), (wall, "Walls"), (bossWall, "BossWalls"),
        })
        {
            MeshInstance3D mesh = builder.Build(name);
            // Build results are null-checked here and null ones are skipped; the ceiling's Build
            // result further down is added without such a check.
            if (mesh != null) root.AddChild(mesh);
        }
        BuildCeiling(root, site);
        BuildWallCollision(root, site);
        SpiderDungeonPillars.Create(root, site);
        AddHeroLight();
    }

    // Spinnenmaterial unlit und aufgehellt, sonst wird der Boden zu schwarz.
    private static StandardMaterial3D Unlit(string path) => new()
    {
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        AlbedoTexture = GD.Load<Texture2D>(path), AlbedoColor = Brighten,
        TextureRepeat = true,
    };

    /// <summary>
    /// Rooms map the texture once per room (UV 0..1 whatever their size). Corridors use world UVs
    /// measured from the layout minimum in 24 m tiles, so the pattern runs on across corridors.
    /// Example: a corridor spanning MinX+12 to MinX+36 gets U from 0.5 to 1.5.
    /// </summary>
    private static void BuildFloors(SpiderDungeonLayout layout,
        DungeonMeshBuilder floor, DungeonMeshBuilder bossFloor)
    {
        Vector2 Uv(float x, float z) => new(
            (x - layout.MinX) / FloorTile,
            (z - layout.MinZ) / FloorTile);
        // The floor height of 4 is repeated in BuildWalls, BuildWallCollision and the pillars;
        // change them together.
        float y = 4f;
        foreach (DungeonRoom room in layout.Rooms)
        {
            // Rooms are squares centred on X,Z with half side Half; X=50, Half=10 gives x from 40
            // to 60.
            float x0 = room.X - room.Half, x1 = room.X + room.Half;
            float z0 = room.Z - room.Half, z1 = room.Z + room.Half;
            (room.Boss ? bossFloor : floor).Quad(
                new Vector3(x0, y, z0), new Vector3(x1, y, z0),
                new Vector3(x1, y, z1), new Vector3(x0, y, z1),
                new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1));
        }
        foreach (DungeonCorridor corridor in layout.Corridors)
        {
            // Corridors always use the normal floor builder, including those that lead into boss
            // rooms.
            floor.Quad(
                new Vector3(corridor.MinX, y, corridor.MinZ),
                new Vector3(corridor.MaxX, y, corridor.MinZ),
                new Vector3(corridor.MaxX, y, corridor.MaxZ),
                new Vector3(corridor.MinX, y, corridor.MaxZ),
                Uv(corridor.MinX, corridor.MinZ), Uv(corridor.MaxX, corridor.MinZ),
                Uv(corridor.MaxX, corridor.MaxZ), Uv(corridor.MinX, corridor.MaxZ));
        }
    }

    // 10 m hohe Mauern — Wandbilder laufen senkrecht
    private static void BuildWalls(SpiderDungeonLayout layout,
        DungeonMeshBuilder wall, DungeonMeshBuilder bossWall)
    {
        float y0 = 4f;
        // Walls run from 4 to 14, which is exactly the ceiling height used in BuildCeiling.
        float y1 = y0 + WallTile;
        foreach (DungeonWallFace face in layout.WallFaces)
        {
            // The Euclidean length also sizes diagonal faces. Example: a 25 m normal face gives
            // uMax 2.5, and a 25 m boss face gives about 2.69.
            float length = Mathf.Sqrt(
                (face.X1 - face.X0) * (face.X1 - face.X0)
                + (face.Z1 - face.Z0) * (face.Z1 - face.Z0));
            float tile = face.Boss ? BossWallTileWidth : WallTile;
            // V is 1 at the bottom and 0 at the top, so the image stands upright with one tile
            // over the 10 m height.
            float uMax = length / tile;
            (face.Boss ? bossWall : wall).Quad(
                new Vector3(face.X0, y0, face.Z0), new Vector3(face.X1, y0, face.Z1),
                new Vector3(face.X1, y1, face.Z1), new Vector3(face.X0, y1, face.Z0),
                new Vector2(0, 1), new Vector2(uMax, 1),
                new Vector2(uMax, 0), new Vector2(0, 0));
        }
    }

    /// <summary>
    /// Steindecke zwischen den Wänden: dieselben Wand-Steine von unten, über
    /// jeden Raum und jeden Gang — darüber eine schwarze Abdeckung, die den
    /// gesamten Umriss um 6 m überragt.
    /// </summary>
    private static void BuildCeiling(Node3D root, SpiderDungeonLayout layout)
    {
        // Equals the wall top (4 + WallTile).
        float y = 14f;
        const float Tile = WallTile; // Deckenkachel = Wandkachel
        StandardMaterial3D slab = new()
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            AlbedoTexture = GD.Load<Texture2D>(WallImage),
            AlbedoColor = new Color(0.95f, 0.92f, 0.90f),
            TextureRepeat = true,
        };
        DungeonMeshBuilder slabs = new(slab);
        // Slab UVs are absolute world coordinates divided by the tile size, so adjoining room and
        // corridor slabs continue the stone pattern without seams.
        void Slab(float x0, float z0, float x1, float z1) => slabs.Quad(
            new Vector3(x0, y, z0), new Vector3(x1, y, z0),
            new Vector3(x1, y, z1), new Vector3(x0, y, z1),
            new Vector2(x0 / Tile, z0 / Tile), new Vector2(x1 / Tile, z0 / Tile),
            new Vector2(x1 / Tile, z1 / Tile), new Vector2(x0 / Tile, z1 / Tile));
        foreach (DungeonRoom room in layout.Rooms)
            Slab(room.X - room.Half, room.Z - room.Half, room.X + room.Half, room.Z + room.Half);
        foreach (DungeonCorridor corridor in layout.Corridors)
            Slab(corridor.MinX, corridor.MinZ, corridor.MaxX, corridor.MaxZ);
        root.AddChild(slabs.Build("Ceiling"));

        // Schwarze Abdeckung über den ganzen Umriss (plus 6 m),
        // 0,3 m knapp über dem Steingewölbe
        StandardMaterial3D black = new()
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            AlbedoColor = new Color(0.05f, 0.045f, 0.04f),
        };
        DungeonMeshBuilder cap = new(black);
        // The cap sits 0.3 m above the slabs, so the two planes never coincide.
        float capY = y + 0.3f;
        // All UVs are zero because the black material has no texture; the quad overhangs the
        // layout bounds by 6 m on each side.
        cap.Quad(
            new Vector3(layout.MinX - 6f, capY, layout.MinZ - 6f),
            new Vector3(layout.MaxX + 6f, capY, layout.MinZ - 6f),
            new Vector3(layout.MaxX + 6f, capY, layout.MaxZ + 6f),
            new Vector3(layout.MinX - 6f, capY, layout.MaxZ + 6f),
            Vector2.Zero, Vector2.Zero, Vector2.Zero, Vector2.Zero);
        root.AddChild(cap.Build("CeilingCap"));
    }

    /// <summary>Kollision der Verlies-Mauern: je Wandfläche eine 14 m hohe,
    /// 1 m dicke Box, um eine halbe Dicke hinter die Fläche versetzt, alle in
    /// einem Körper.</summary>
    private static void BuildWallCollision(Node3D root, SpiderDungeonLayout layout)
    {
        // Layer 1 with mask 0: other bodies collide with the walls, but the walls themselves
        // detect nothing.
        StaticBody3D wallBody = new() { Name = "DungeonWalls", CollisionLayer = 1, CollisionMask = 0 };
        const float Height = 14f;
        float floorY = 4f;
        foreach (DungeonWallFace face in layout.WallFaces)
        {
            // A face whose Z extent is under 1 mm counts as running along X. Every other face is
            // sized along Z from its Z extent alone.
            bool horizontal = Mathf.Abs(face.Z1 - face.Z0) < 0.001f;
            float length = horizontal
                ? Mathf.Abs(face.X1 - face.X0) : Mathf.Abs(face.Z1 - face.Z0);
            Vector3 normal = new Vector3(face.NormalX, 0f, face.NormalZ);
            // Shifting by half the normal moves a 1 m box back so that, for a unit normal, its
            // front side lies on the wall plane. The Y centre is 4 + 7 - 2 = 9, so the box spans 2
            // to 16, reaching 2 m below the floor and 2 m above the ceiling.
            Vector3 center = new(
                (face.X0 + face.X1) * 0.5f - normal.X * 0.5f,
                floorY + Height * 0.5f - 2f,
                (face.Z0 + face.Z1) * 0.5f - normal.Z * 0.5f);
            wallBody.AddChild(new CollisionShape3D
            {
                Shape = new BoxShape3D
                {
                    Size = horizontal ? new Vector3(length, Height, 1f) : new Vector3(1f, Height, length),
                },
                Position = center,
            });
        }
        root.AddChild(wallBody);
    }

    // Ein warmes Omni-Licht direkt beim Spieler
    private static void AddHeroLight()
    {
        // The light is a child of the player, so it moves with them; its offset is 3 m up and 1 m
        // along the player's local Z.
        Player hero = Player.Current;
        if (hero == null) return;
        OmniLight3D light = new OmniLight3D
        {
            Name = "HeroLight",
            LightColor = new Color(1f, 0.93f, 0.82f),
            LightEnergy = 1.4f,
            OmniRange = 16f,
            Position = new Vector3(0f, 3f, 1f),
        };
        hero.AddChild(light);
    }
}

/// <summary>
/// Minikarten-Farben: Steinboden hell, die Mauern fast schwarz, Pfeiler dunkel.
/// </summary>
public static class SpiderDungeonMapColor
{
    private static readonly Color Wall = new(0.070f, 0.070f, 0.080f);
    private static readonly Color Stone = new(0.50f, 0.48f, 0.44f);
    private static readonly Color Pillar = new(0.25f, 0.24f, 0.23f);
    private static readonly Color BossStone = new(0.46f, 0.38f, 0.30f);

    /// <summary>
    /// Bodenkacheln wechseln im 4-m-Raster, Bossräume wärmer, Pfeiler dunkel,
    /// Mauern fast schwarz.
    /// </summary>
    public static Color At(int level, float x, float z)
    {
        SpiderDungeonLayout layout = SpiderDungeonSite.For(level);
        Color baseColor;
        int roomIndex = layout.RoomAt(x, z);
        if (roomIndex >= 0 && layout.Rooms[roomIndex].Boss)
            baseColor = BossStone;
        else
            baseColor = Stone;
        foreach (DungeonPillar pillar in layout.Pillars)
        {
            // The square test with half-width 1.6 is a little wider than the 1.45 m pillar base
            // radius.
            if (Mathf.Abs(x - pillar.X) < 1.6f && Mathf.Abs(z - pillar.Z) < 1.6f)
                return Pillar;
        }
        if (!layout.IsWalkable(x, z))
            return Wall;
        // 4-m-Kachelraster: jede zweite Kachel etwas dunkler
        float shade = (Mathf.FloorToInt(x / 4f) + Mathf.FloorToInt(z / 4f)) % 2 == 0
            ? 1.00f : 0.92f;
        return baseColor * shade;
    }
}

/// <summary>
/// Die Pfeiler des Verlieses: Steinstämme mit Basis und Kapitell, mit dem
/// Wandbelag ihres Raumes, matt und leicht selbstleuchtend, dazu ihre Kollision.
/// </summary>
public static class SpiderDungeonPillars
{
    /// <summary>
    /// Collision uses this radius plus 0.1 m, so 1.1 m.
    /// </summary>
    private const float Radius = 1f;     // 1 m Radius - 2 m breit
    private const float BodyHeight = 10f; // Pfeiler 10 m hoch
    private const float BaseRadius = 1.45f; // 1,45 m Radius, 0,70 m hohe Basis
    private const float BaseHeight = 0.7f;
    private const float Height = BodyHeight; // Kollisionshöhe: der Pfeilerstamm

    /// <summary>
    /// Pillars are split into a normal group and a boss group. Each group gets three MultiMesh
    /// nodes (shaft, base, capital); collision for all pillars goes into one shared body.
    /// </summary>
    public static void Create(Node3D root, SpiderDungeonLayout layout)
    {
        // The same texture files that SpiderDungeon uses for its normal and boss walls.
        Material stoneBanner = Glowing("res://assets/dungeon/belag_wand_spinne_klein.jpg");
        Material bossBanner = Glowing("res://assets/dungeon/belag_wand_spinnenboss.jpg");
        const float bottom = 4f;
        // The shaft centre is 9, so the shaft spans 4 to 14, from floor to ceiling.
        const float centerY = bottom + BodyHeight * 0.5f;
        foreach (bool boss in new[] { false, true })
        {
            List<DungeonPillar> spots = new();
            foreach (DungeonPillar pillar in layout.Pillars)
            {
                if (pillar.Boss == boss)
                    spots.Add(pillar);
            }
            // A group without pillars adds no nodes at all.
            if (spots.Count == 0) continue;
            CylinderMesh shaft = new()
            {
                TopRadius = Radius, BottomRadius = Radius,
                Height = BodyHeight, RadialSegments = 12, Rings = 1,
                Material = boss ? bossBanner : stoneBanner,
            };
            // One short cylinder serves as both base and capital. Its centres are 4.35 (spanning 4
            // to 4.7) and 13.65 (spanning 13.3 to 14).
            CylinderMesh cap = new()
            {
                TopRadius = BaseRadius, BottomRadius = BaseRadius,
                Height = BaseHeight, RadialSegments = 12, Rings = 1,
                Material = boss ? bossBanner : stoneBanner,
            };
            root.AddChild(Many(boss ? "BossPillars" : "Pillars", shaft, spots, centerY));
            root.AddChild(Many(boss ? "BossPillarBases" : "PillarBases", cap, spots, bottom + BaseHeight * 0.5f));
            root.AddChild(Many(boss ? "BossPillarCaps" : "PillarCaps", cap, spots, bottom + BodyHeight - BaseHeight * 0.5f));
        }

        // The cylinders have radius 1.1 and height 10 and are centred at 9, matching the shaft and
        // not the wider base.
        StaticBody3D bodies = new() { Name = "PillarBodies", CollisionLayer = 1, CollisionMask = 0 };
        foreach (DungeonPillar pillar in layout.Pillars)
        {
            bodies.AddChild(new CollisionShape3D
            {
                Shape = new CylinderShape3D { Radius = Radius + 0.1f, Height = Height },
                Position = new Vector3(pillar.X, bottom + Height * 0.5f, pillar.Z),
            });
        }
        root.AddChild(bodies);
    }

    /// <summary>
    /// Each spot becomes one instance with identity rotation and only a translation, so every
    /// pillar shares the same orientation; shadow casting is off for the whole node.
    /// </summary>
    private static MultiMeshInstance3D Many(string name, Mesh mesh,
        List<DungeonPillar> spots, float centerY)
    {
        MultiMesh multi = new()
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            Mesh = mesh,
            InstanceCount = spots.Count,
        };
        for (int index = 0; index < spots.Count; index++)
        {
            multi.SetInstanceTransform(index, new Transform3D(
                Basis.Identity, new Vector3(spots[index].X, centerY, spots[index].Z)));
        }
        return new MultiMeshInstance3D { Name = name, Multimesh = multi, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
    }

    /// <summary>
    /// Unlike the unshaded walls, this material is lit. It also feeds the texture into emission at
    /// energy 0.12, so pillars glow slightly, and Uv1Scale repeats the texture 3 times around and 2
    /// times up.
    /// </summary>
    private static StandardMaterial3D Glowing(string path)
    {
        Texture2D image = GD.Load<Texture2D>(path);
        return new StandardMaterial3D
        {
            // Wandbild wie an den Mauern, aber abgedunkelt und matt
            AlbedoTexture = image,
            AlbedoColor = new Color(0.62f, 0.58f, 0.55f),
            Uv1Scale = new Vector3(3f, 2f, 1f),
            EmissionEnabled = true,
            Emission = new Color(0.55f, 0.52f, 0.50f),
            EmissionTexture = image,
            EmissionEnergyMultiplier = 0.12f,
            Roughness = 1f,
        };
    }
}
