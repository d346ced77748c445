using System.Collections.Generic;
using System.Globalization;
using Godot;
using GalbeTec;

public static class TerrainBuilder
{
    /// <summary>Geometric sea level; the water volume surface sits every-so-slightly above it.</summary>
    public const float WaterLevel = 0.8f;

    private const string GrassAlbedoPath = "res://assets/terrain/stylized_grass_alb_ht.png";
    private const string GrassNormalPath = "res://assets/terrain/stylized_grass_nrm_rgh.png";
    private const string RockAlbedoPath = "res://assets/terrain/stylized_rock_alb_ht.png";
    private const string RockNormalPath = "res://assets/terrain/stylized_rock_nrm_rgh.png";
    private const string DirtAlbedoPath = "res://assets/terrain/stylized_dirt_alb_ht.png";
    private const string DirtNormalPath = "res://assets/terrain/stylized_dirt_nrm_rgh.png";

    // Heightmap edge length, addressed in whole-metre world coordinates.
    private static int HeightmapSize =>
        SummitAbyssSite.Is(GameSession.MapLevel) ? 1024
        : GuildArenaSite.Is(GameSession.MapLevel) ? 256
        : AdventureMaps.Is(GameSession.MapLevel) ? AdventureMaps.HeightmapSizeOf(GameSession.MapLevel)
        : 512;

    // Meadow ground must stay a walkable plateau: low base height with only gentle roll on top.
    // These must remain calm: rougher ground fights character regeneration, collision and the NavMeshes.
    private const float MeadowBase = 3.0f;
    private const float MeadowRoll = 4.2f;
    private const float PathRoll = 0.8f;

    private const float RiverBedHeight = 0.0f;     // valley floor at sea level: the river lies in a depression
    private const float RiverBedHalfWidth = 4.0f;  // flat central bottom inside the carved bed
    private const float RiverBankWidth = 26.0f;    // valley slopes rising from the bed up to full height

    private const float MountainRamp = 50.0f;
    private const float MountainHeight = 72.0f;

    /// <summary>Terrain inside this radius of a path point is filled to a common level, so paths are flat.</summary>
    private const float PathFlatNear = 3.5f;
    private const float PathFlatFar = 24.0f;

    /// <summary>Broad plateau footprints blended into the roll to break up the flat spread of the meadow.</summary>
    private sealed record Hill(float X, float Z, float Amplitude, float Radius);

    private sealed record TerraceProfile(float Start, (float Distance, float Half, float Delta)[] Steps);

    private const int HillCount = 16;

    private const int GrassId = 0;
    private const int RockId = 1;
    internal const int RockTextureId = 1;
    internal const int GrassTextureId = 0;
    private const int DirtId = 2;

    private const float PathHalfWidth = 1.4f;
    private const float PathFadeWidth = 4.2f;

    private static readonly FastNoiseLite WearNoise = new FastNoiseLite { Seed = 31, NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth, Frequency = 0.08f };
    private static readonly FastNoiseLite EdgeNoise = new FastNoiseLite { Seed = 77, NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth, Frequency = 0.3f };

    /// <summary>Altitude terracing profiles, in metres of terrain height above sea level.</summary>
    private static readonly TerraceProfile Level1Profile = new TerraceProfile(15f,
        new[] {
            (68f, 8f, -4f), (98f, 9f, -3f), (120f, 14f, -3f), (146f, 11f, 5f), (172f, 10f, -5f)
        });

    private static readonly TerraceProfile Level2Profile = new TerraceProfile(7f,
        new[] { (82f, 10f, -4f), (142f, 12f, 4f), (168f, 8f, -3f) });

    private static readonly TerraceProfile Level3Profile = new TerraceProfile(7f,
        new[] { (78f, 10f, -3f), (126f, 10f, 3.5f), (162f, 9f, -3.5f) });

    private static readonly TerraceProfile NoProfile = new TerraceProfile(3f, System.Array.Empty<(float, float, float)>());

    /// <summary>Height of the interior ridges.</summary>
    private const float RidgeHeight = 26.0f;

    public static Terrain3D Create(Node parent, KingdomId kingdom, int seed)
    {
        // Everything below reads MapShape, including the heights, hills, portals and paint passes,
        // so the kingdom must be selected before any of it runs.
        MapShape.Use(kingdom);
        Terrain3D terrain = Terrain3D.Instantiate();
        terrain.Name = "Terrain3D";
        terrain.FreeEditorTextures = false;

        // The mesh stops at the boundary mountain band, and view distance is a quality setting.
        (int lods, int size) = GraphicsSettings.ViewDistance switch {
            0 => (4, 24),
            1 => (5, 32),
            _ => (6, 48)
        };
        terrain.MeshLods = lods;
        // Temple Isle needs a mesh size of at least 48 whatever the view distance setting.
        terrain.MeshSize = TempleIsleSite.Is(GameSession.MapLevel) ? Mathf.Max(size, 48) : size;

        parent.AddChild(terrain, true);

        // Height-blended splat rendering (dual-scaled terrain-asset setups): grass on the
        // uplands, rock up the steep cliffs. Unmasked overlap means both textures contribute.
        Terrain3DMaterial material = terrain.Material;
        // The world-space layer must not show a flat cosmos past the (small) terrain.
        material.WorldBackground = Terrain3DMaterial.WorldBackgroundEnum.None;
        material.AutoShaderEnabled = true;
        material.DualScalingEnabled = true;
        material.MacroVariationEnabled = DebugEnv.Get("OBVERIO_NOMACRO") != "1";
        // On slopes the auto shader shows the rock as the base and the grass as the overlay. The
        // ids must match the texture slots set below.
        material.SetShaderParam("auto_base_texture", RockTextureId);
        material.SetShaderParam("auto_overlay_texture", GrassTextureId);
        material.SetShaderParam("auto_slope", 2.5f);
        material.SetShaderParam("blend_sharpness", 0.3f);

        Terrain3DAssets assets = terrain.Assets;
        assets.SetTextureAsset(GrassId, CreateTexture("Grass", GrassAlbedoPath, GrassNormalPath, DebugTint("OBVERIO_GRASSTINT", GrassTint(kingdom)), 0.10f));
        assets.SetTextureAsset(RockId, CreateTexture("Rock", RockAlbedoPath, RockNormalPath, RockColor(kingdom), 0.06f));
        assets.SetTextureAsset(DirtId, CreateTexture("Dirt", DirtAlbedoPath, DirtNormalPath, DebugTint("OBVERIO_DIRTTINT", DirtTint(kingdom)), 0.16f));

        // Each site's class adds its extra texture slots after ids 0 to 2.
        if (GameSession.MapLevel == 4) {
            GmIsland.AddTextures(assets);
        } else if (DesertSite.Is(GameSession.MapLevel)) {
            DesertGround.AddTextures(assets);
        } else if (SummitAbyssSite.Is(GameSession.MapLevel)) {
            SummitAbyssGround.AddTextures(assets);
        } else if (GuildArenaSite.Is(GameSession.MapLevel)) {
            GuildArenaGround.AddTextures(assets);
        } else if (AdventureMaps.Is(GameSession.MapLevel)) {
            AdventureGround.AddTextures(assets);
        } else if (GuildLandSite.Is(GameSession.MapLevel)) {
            GuildLandGround.AddTextures(assets, kingdom);
        } else {
            TerrainMountains.AddTextures(assets, kingdom);
        }

        // Fine collision regions clamp the steep mountain walls far better than the coarse default.
        terrain.RegionSize = Terrain3D.RegionSizeEnum.Size256;

        // The region size must already be set when the images are imported, because the import
        // splits the map into regions of that size.
        Image heightmap = CreateHeightmap(seed);
        Godot.Collections.Array maps = new Godot.Collections.Array { heightmap, default(Variant), default(Variant) };
        Godot.Collections.Array alphaMaps = maps;
        Vector3 origin = new Vector3(-HeightmapSize / 2f, 0f, -HeightmapSize / 2f);
        // Slot 0 of the array is the height map; the two empty slots leave the control and color
        // maps at their defaults. The origin shifts the image so that pixel (0, 0) lands on world
        // (-size/2, -size/2), the same mapping CreateHeightmap uses. For a 512 map, pixel 0 is
        // world -256 and pixel 511 is world 255.
        terrain.Data.ImportImages(alphaMaps, origin, 0.0, 1.0);

        // Dry the lower grassland first so path dirt and site detail stay placed on top of it.
        TerrainDryEarth.Paint(terrain, HeightmapSize, DirtId, GrassId);
        PaintPaths(terrain);
        if (GameSession.MapLevel == 4) {
            GmIsland.PaintZones(terrain);
        }
        foreach (PortalInfo portal in MapShape.Portals) {
            PaintDisc(terrain, portal.Position, 7f, 12f);
        }
        // The ravine village (Level 6) sits on a fixed bowl floor; its ground is placed there, not
        // at a path point, so its level-patch footprint is painted explicitly (see RavineVillageSite).
        if (RavineVillageSite.Is(GameSession.MapLevel)) {
            PaintDisc(terrain, new Vector2(-176f, -184f), 12f, 20f);
        }
        if (MapShape.HasTemple) {
            PaintDisc(terrain, MapShape.TempleCenter, 21.5f, 22.5f);
        }
        // This runs after the path and disc passes, so the river bed's rock replaces any dirt they
        // laid within 7 m of the water.
        PaintRiverBed(terrain, seed);

        if (MapShape.HasTemple) {
            // This runs after PaintRiverBed so the isles and cliff tops get back plain grass where
            // the rock band reached them.
            PaintTempleGrass(terrain);
        }
        // These are the same maps that receive their own textures above; every other map takes the
        // shared mountain painting.
        if (GameSession.MapLevel != 4 && !DesertSite.Is(GameSession.MapLevel) && !SummitAbyssSite.Is(GameSession.MapLevel) && !GuildArenaSite.Is(GameSession.MapLevel) && !GuildLandSite.Is(GameSession.MapLevel) && !AdventureMaps.Is(GameSession.MapLevel)) {
            TerrainMountains.Paint(terrain, seed);
        }
        if (AdventureMaps.Is(GameSession.MapLevel)) {
            AdventureGround.Paint(terrain);
        }
        if (GuildLandSite.Is(GameSession.MapLevel)) {
            GuildLandGround.Paint(terrain, kingdom, DirtId, GrassId);
        }
        if (SummitAbyssSite.Is(GameSession.MapLevel)) {
            SummitAbyssGround.Paint(terrain);
        }
        if (GuildArenaSite.Is(GameSession.MapLevel)) {
            GuildArenaGround.Paint(terrain);
        }
        if (TempleIsleSite.Is(GameSession.MapLevel)) {
            TempleIsleGround.Paint(terrain, DirtId);
        }
        if (DesertSite.Is(GameSession.MapLevel)) {
            DesertGround.Paint(terrain);
        }

        // Every height and control write must come before this call. It rebuilds the derived data
        // from them.
        terrain.Data.UpdateMaps(Terrain3DRegion.MapType.Max, true, false);
        return terrain;
    }

    /// <summary>Signed distance from the river centreline (negative inside the channel).</summary>
    public static float RiverDistance(float x, float z, int seed)
    {
        return MapShape.WaterDistance(x, z);
    }

    /// <summary>The gameplay login point at the town centre of the current map.</summary>
    public static Vector3 SpawnPoint(int seed)
    {
        return new Vector3(MapShape.Town.X, 0f, MapShape.Town.Y);
    }

    /// <summary>Terrain height below <paramref name="position"/>, 0 if nothing is loaded.</summary>
    public static float HeightAt(Terrain3D terrain, Vector3 position)
    {
        // A NaN result means there is no terrain data at that point. It is returned as 0.
        float height = (float)terrain.Data.GetHeight(position);
        return float.IsNaN(height) ? 0.0f : height;
    }

    private static Image CreateHeightmap(int seed)
    {
        FastNoiseLite rolls = new FastNoiseLite {
            Seed = seed,
            NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth,
            FractalType = FastNoiseLite.FractalTypeEnum.Fbm,
            FractalOctaves = 3,
            Frequency = 0.012f
        };
        FastNoiseLite ridges = new FastNoiseLite {
            Seed = seed + 50,
            NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth,
            FractalType = FastNoiseLite.FractalTypeEnum.Fbm,
            FractalOctaves = 4,
            Frequency = 0.02f
        };

        List<Hill> hills = PlanHills(seed);

        Image image = Image.CreateEmpty(HeightmapSize, HeightmapSize, false, Image.Format.Rf);
        int half = HeightmapSize / 2;
        for (int z = 0; z < HeightmapSize; z++) {
            for (int x = 0; x < HeightmapSize; x++) {
                int worldX = x - half;
                int worldZ = z - half;
                // The Rf image stores one float per pixel, so only the red channel carries the
                // height in metres.
                image.SetPixel(x, z, new Color(HeightAtPoint(worldX, worldZ, seed, rolls, ridges, hills), 0.0f, 0.0f, 1.0f));
            }
        }
        return image;
    }

    private static float HeightAtPoint(float x, float z, int seed, FastNoiseLite rolls, FastNoiseLite ridges, List<Hill> hills)
    {
        // Each site below returns its own height and skips all the shared shaping that follows.
        // The first site that matches wins.
        if (TowerSite.IsTower(GameSession.MapLevel)) {
            return 4.0f;
        }

        if (TempleIsleSite.Is(GameSession.MapLevel)) {
            return TempleIsleSite.Height(x, z);
        }

        if (BlackKingdomSite.Is(GameSession.MapLevel)) {
            return BlackKingdomSite.Height(x, z);
        }

        if (DesertSite.Is(GameSession.MapLevel)) {
            return DesertSite.Height(x, z);
        }

        if (GuildArenaSite.Is(GameSession.MapLevel)) {
            return GuildArenaSite.Height(GameSession.MapLevel, x, z);
        }

        if (GuildLandSite.Is(GameSession.MapLevel)) {
            return GuildLandSite.Height(MapShape.CurrentKingdom, x, z);
        }

        if (AdventureMaps.Is(GameSession.MapLevel)) {
            return AdventureMaps.Height(GameSession.MapLevel, x, z);
        }

        if (SummitAbyssSite.Is(GameSession.MapLevel)) {
            return SummitAbyssSite.Height(x, z);
        }

        // This maps noise from [-1, 1] to [0, 1]. The meadow roll then adds 0 to 4.2 * 0.7 = 2.94
        // m, and on paths the roll adds 0 to 0.8 m.
        float rolling = rolls.GetNoise2D(x, z) * 0.5f + 0.5f;
        float edge = Mathf.Max(Mathf.Abs(x), Mathf.Abs(z));

        float baseHeight = MeadowBase;
        if (MapShape.HasTown) {
            // The terrace edges wander with noise, so the meadow extent varies with the direction.
            float radius = ridges.GetNoise2D(x * 0.5f - 40.0f, z * 0.5f + 70.0f) * 16.0f
                * Mathf.SmoothStep(40.0f, 100.0f, edge);
            // This averages the square (Chebyshev) distance and the round distance, so the
            // terraces run in rounded squares around the centre.
            float slant = edge * 0.5f + new Vector2(x, z).Length() * 0.5f;
            baseHeight = TerraceHeight(slant + radius, MapShape.DistanceToPath(x, z));
        }

        float height = baseHeight + rolling * MeadowRoll * 0.7f;

        // Broad plateau bumps on the outer meadow, faded in toward the rising mountain bands.
        float plateaus = Mathf.SmoothStep(70.0f, 110.0f, edge);
        foreach (Hill hill in hills) {
            float dx = (x - hill.X) / hill.Radius;
            float dz = (z - hill.Z) / hill.Radius;
            height += hill.Amplitude * plateaus * Mathf.Exp(-(dx * dx + dz * dz));
        }

        float distance = Mathf.Max(Mathf.Abs(x), Mathf.Abs(z)) + ridges.GetNoise2D(x * 0.7f + 90.0f, z * 0.7f) * 22.0f;
        float mountain = Mathf.SmoothStep(MapShape.EdgeStart, MapShape.EdgeStart + MountainRamp, distance);
        // Ridged octaves (1 - |n|): sharper and more peak-like at altitude, still noise, still readable.
        float ridged = 0.65f + 0.7f * (1.0f - Mathf.Abs(ridges.GetNoise2D(x, z)));
        // Squaring the ramp keeps the band's foot low. Halfway up the ramp the value is 0.5² =
        // 0.25. Because |n| lies in [0, 1], ridged lies in [0.65, 1.35], so the band tops out near
        // 72 * 1.35 = 97.2 m before EdgeMountainFactor.
        height += MountainHeight * mountain * mountain * ridged * MapShape.EdgeMountainFactor(x);

        // Interior mountain ranges (separate noise frequencies from the boundary band).
        height += MapShape.BumpHeight(x, z) * (0.8f + 0.4f * (1.0f - Mathf.Abs(ridges.GetNoise2D(x * 0.9f, z * 0.9f))));
        height += RidgeHeight * MapShape.RidgeInfluence(x, z) * (0.55f + 0.9f * (1.0f - Mathf.Abs(ridges.GetNoise2D(x * 1.3f, z * 1.3f + 40.0f))));

        // Keep the gentler rolling relief along the path so the player can walk over the mountains.
        float pathHeight = baseHeight + rolling * PathRoll;
        float nearPath = Mathf.SmoothStep(PathFlatNear, PathFlatFar, MapShape.DistanceToPath(x, z));
        // Within 3.5 m of a path the ground is entirely pathHeight, and from 24 m out it is the
        // full relief. The mountains, ridges and hills added above therefore never reach the
        // walked line.
        height = Mathf.Lerp(pathHeight, height, nearPath);

        // The river lies in a valley around sea level: the bed sits at RiverBedHeight through its
        // centre and the banks climb up to full terrain height away from it.
        float water = MapShape.WaterDistance(x, z);
        if (water < RiverBankWidth) {
            // Within 4 m of the centreline the ground is at 0 m, which is below WaterLevel, so the
            // channel holds water. At 26 m the ground is back at full height.
            float bank = Mathf.SmoothStep(RiverBedHalfWidth, RiverBankWidth, water);
            height = Mathf.Lerp(RiverBedHeight, height, bank);
        }

        // Around Temple Isle the ground settles to a 12 m plateau, its margin widening away from the river.
        if (MapShape.HasTemple) {
            float templeWater = MapShape.TempleDistance(x, z);
            // The margin is 3 m where the river is within 10 m and widens to 26 m from 34 m out.
            float ringBank = Mathf.Lerp(3.0f, RiverBankWidth, Mathf.SmoothStep(10.0f, 34.0f, water));
            height = Mathf.Lerp(12.0f, height, Mathf.SmoothStep(PathFlatFar, PathFlatFar + ringBank, templeWater));
        }

        if (MapShape.HasTemple) {
            // The isle itself has a level top at the plateau height.
            float offset = new Vector2(x - MapShape.TempleIsland.X, z - MapShape.TempleIsland.Y).Length();
            // The ground is exactly 12 m within 8 m of the isle centre and untouched beyond 12 m.
            height = Mathf.Lerp(12.0f, height, Mathf.SmoothStep(8.0f, 12.0f, offset));
        }
        height = TempleLayout.ApplyIsland2(x, z, height);
        height = TempleLayout.CarveBridge2(x, z, height);

        if (MapShape.HasTown) {
            // The town interior sits on a level floor, blending into the terrain further out.
            height = Mathf.Lerp(15f, height, Mathf.SmoothStep(58f, 92f, edge));
        }

        // Flatten a level patch around each portal pillar group.
        float portal = MapShape.DistanceToPortal(x, z);
        // PathFlatNear is used here as a height. Ground within 13 m of a portal is set to 3.5 m
        // and blends back by 31 m. It is applied after the town floor, so a portal pad overrides
        // the other shapes, and only the ravine village applies after it.
        height = Mathf.Lerp(PathFlatNear, height, Mathf.SmoothStep(13f, 31f, portal));
        if (RavineVillageSite.Is(GameSession.MapLevel)) {
            height = RavineVillageSite.Apply(x, z, height);
        }

        return height;
    }

    /// <summary>
    /// Paint the river bed as plain rock, without the auto shader, within 7 m of the water line.
    /// </summary>
    private static void PaintRiverBed(Terrain3D terrain, int seed)
    {
        GalbeTec.Terrain3DData data = terrain.Data;
        int half = HeightmapSize / 2;
        for (int z = -half; z < half; z++) {
            for (int x = -half; x < half; x++) {
                // The river bed is carved flat out to 4 m, so the 7 m rock band also covers the
                // first part of each bank slope.
                if (MapShape.WaterDistance(x + 0.5f, z + 0.5f) >= 7.0f) {
                    continue;
                }
                Vector3 samplePosition = new Vector3(x, 0.0f, z);
                data.SetControlAuto(samplePosition, false);
                data.SetControlBaseId(samplePosition, RockId);
            }
        }
    }

    /// <summary>
    /// Distance of a world (x, z) from the nearest walked path, in metres, with a small
    /// noise displacement so the dirt footprint has a soft, natural edge.
    /// </summary>
    public static float PathEdgeDistance(float x, float z)
    {
        return MapShape.DistanceToPath(x, z) + EdgeNoise.GetNoise2D(x, z) * 0.9f;
    }

    private static void PaintPaths(Terrain3D terrain)
    {
        GalbeTec.Terrain3DData data = terrain.Data;
        int half = HeightmapSize / 2;
        for (int worldZ = -half; worldZ < half; worldZ++) {
            for (int worldX = -half; worldX < half; worldX++) {
                // This samples the cell centre but writes at the integer corner, the same as the
                // river and grass passes.
                float distance = PathEdgeDistance(worldX + 0.5f, worldZ + 0.5f);
                if (distance >= PathFadeWidth) {
                    continue;
                }

                Vector3 position = new Vector3(worldX, 0.0f, worldZ);
                // Breadcrumbs are eroded down to sparse patches instead of a solid band.
                float breadcrumb = Mathf.Clamp(0.55f + WearNoise.GetNoise2D(worldX * 1.0f, worldZ * 1.0f) * 1.1f, 0.0f, 1.0f);
                float strength = Mathf.Clamp(Mathf.SmoothStep(PathHalfWidth, PathFadeWidth, distance) + (1.0f - breadcrumb) * 0.75f, 0.0f, 1.0f);
                // The blend value is the share of grass over dirt. Taking the minimum keeps a path
                // from turning greener than the dry earth painted before it.
                PaintDirt(data, position, Mathf.Min(strength, TerrainDryEarth.GrassBlend(worldX + 0.5f, worldZ + 0.5f)));
            }
        }
    }

    /// <summary>
    /// Lay a dirt disc with a soft edge, fading into grass between the inner and outer radius.
    /// </summary>
    private static void PaintDisc(Terrain3D terrain, Vector2 center, float inner, float outer)
    {
        GalbeTec.Terrain3DData data = terrain.Data;
        int extent = Mathf.CeilToInt(outer);
        for (int dz = -extent; dz <= extent; dz++) {
            for (int dx = -extent; dx <= extent; dx++) {
                float distance = Mathf.Sqrt(dx * dx + dz * dz);
                if (distance >= outer) {
                    continue;
                }
                // The blend is 0 (full dirt) inside the inner radius and rises to full grass at
                // the outer radius. The square loop reaches ceil(outer) so it covers the whole
                // disc.
                PaintDirt(data, new Vector3(center.X + dx, 0.0f, center.Y + dz), Mathf.SmoothStep(inner, outer, distance));
            }
        }
    }

    /// <summary>
    /// Keep plain grass over Temple Isle, the second isle and the temple cliff top beside the river.
    /// </summary>
    private static void PaintTempleGrass(Terrain3D terrain)
    {
        GalbeTec.Terrain3DData data = terrain.Data;
        int half = HeightmapSize / 2;
        for (int worldZ = -half; worldZ < half; worldZ++) {
            for (int worldX = -half; worldX < half; worldX++) {
                Vector2 sample = new Vector2(worldX + 0.5f, worldZ + 0.5f);
                bool onIsle = (sample - MapShape.TempleIsland).Length() < 15.0f;
                bool onIsle2 = (sample - TempleLayout.Island2Center).Length() < 14.0f;
                bool onCliffTop = MapShape.TempleDistance(sample.X, sample.Y) < 36.0f
                    && MapShape.WaterDistance(sample.X, sample.Y) < RiverBankWidth;
                if (!onIsle && !onIsle2 && !onCliffTop) {
                    continue;
                }
                Vector3 position = new Vector3(worldX, 0.0f, worldZ);
                data.SetControlAuto(position, false);
                data.SetControlBaseId(position, GrassId);
                data.SetControlOverlayId(position, GrassId);
                // Base and overlay are both grass with the auto shader off, so neither rock nor
                // dirt shows through here.
                data.SetControlBlend(position, 0.0);
            }
        }
    }

    private static void PaintDirt(GalbeTec.Terrain3DData data, Vector3 position, float grassBlend)
    {
        // The auto shader is turned off here so the explicit dirt and grass ids are not replaced
        // by the slope-based rock.
        data.SetControlAuto(position, false);
        data.SetControlBaseId(position, DirtId);
        data.SetControlOverlayId(position, GrassId);
        data.SetControlBlend(position, grassBlend);
    }

    /// <summary>
    /// Kingdom identity for the meadow, applied as the texture tint so the continents read
    /// differently at a glance.
    /// </summary>
    private static Color GrassTint(KingdomId kingdom)
    {
        switch (kingdom) {
            // Channels above 1 brighten the albedo, so every kingdom's grass is pushed toward red
            // and away from blue.
            case KingdomId.Red: return new Color(1.36f, 0.86f, 0.52f, 1.0f);
            case KingdomId.Blue: return new Color(1.20f, 0.88f, 0.60f, 1.0f);
            default: return new Color(1.30f, 0.88f, 0.56f, 1.0f);
        }
    }

    /// <summary>Debug builds only: an "r,g,b" environment override for a tint.</summary>
    private static Color DebugTint(string variable, Color fallback)
    {
        // Outside debug builds the fallback is always used. In debug builds, anything that is not
        // exactly three invariant-culture floats also falls back.
        if (OS.IsDebugBuild()) {
            string value = OS.GetEnvironment(variable);
            string[] parts = value.Split(',');
            if (parts.Length == 3
                && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float red)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float green)
                && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float blue)) {
                return new Color(red, green, blue, 1.0f);
            }
        }
        return fallback;
    }

    private static Color DirtTint(KingdomId kingdom)
    {
        return new Color(1.14f, 1.02f, 0.76f, 1.0f);
    }

    public static Color RockColor(KingdomId kingdom)
    {
        if (kingdom == KingdomId.Red) return new Color(0.80f, 0.72f, 0.64f, 1.0f);
        if (kingdom == KingdomId.Blue) return new Color(0.72f, 0.74f, 0.74f, 1.0f);
        return new Color(0.78f, 0.74f, 0.66f, 1.0f);
    }

    internal static Terrain3DTextureAsset CreateTexture(string assetName, string albedoPath, string normalPath, Color tint, float uvScale)
    {
        Terrain3DTextureAsset asset = Terrain3DTextureAsset.Instantiate();
        asset.Name = assetName;
        asset.AlbedoTexture = GD.Load<Texture2D>(albedoPath);
        asset.NormalTexture = GD.Load<Texture2D>(normalPath);
        asset.AlbedoColor = tint;
        asset.NormalDepth = 1.0;
        asset.UvScale = uvScale;
        asset.DetilingRotation = 0.0;
        return asset;
    }

    /// <summary>Gentle hills in the outer meadow, clear of paths, portals and water.</summary>
    private static List<Hill> PlanHills(int seed)
    {
        // The RNG is seeded from the map seed, so the same seed always gives the same hills.
        RandomNumberGenerator random = new RandomNumberGenerator { Seed = (ulong)seed * 977 + 11 };
        List<Hill> hills = new List<Hill>();
        int attempts = 0;
        // Generation stops after 400 candidates, so fewer than 16 hills can come back when the map
        // leaves little room. Rejected candidates still consume draws, so changing any test or the
        // order of the draws moves every later hill for the same seed.
        while (attempts++ < 400 && hills.Count < HillCount) {
            float x = random.RandfRange(-190.0f, 190.0f);
            float z = random.RandfRange(-190.0f, 190.0f);
            // Only the outer meadow rises; the inner ground stays clear.
            if (Mathf.Max(Mathf.Abs(x), Mathf.Abs(z)) < 85.0f) {
                continue;
            }
            Vector2 point = new Vector2(x, z);
            if (MapShape.DistanceToPath(point.X, point.Y) < PathFlatFar || MapShape.DistanceToPortal(point.X, point.Y) < 45.0f) {
                continue;
            }
            if (MapShape.WaterDistance(x, z) < 40f) {
                continue;
            }
            hills.Add(new Hill(x, z, random.RandfRange(6.0f, 13.0f), random.RandfRange(16.0f, 30.0f)));
        }
        return hills;
    }

    /// <summary>
    /// The stepped altitude profile of the current realm: starting from the profile's base height,
    /// each step raises or lowers the ground by its delta across a band around its distance.
    /// </summary>
    private static float TerraceHeight(float distance, float pathDistance)
    {
        // Steps are stretched wide near the paths so they stay walkable, and steeper away from them.
        float gradient = Mathf.Lerp(2.2f, 0.7f, Mathf.SmoothStep(2f, 22f, pathDistance));
        float height = Profile.Start;
        foreach ((float edge, float half, float delta) in Profile.Steps) {
            float rise = half * gradient;
            // This is an example with Level2's first step (82, 10, -4). Far from paths the
            // gradient is 0.7, so the 4 m drop spreads over 75 to 89. Near a path the gradient is
            // 2.2, so it spreads over 60 to 104. Past the last step, Level2 settles at 7 - 4 + 4 -
            // 3 = 4 m.
            height += delta * Mathf.SmoothStep(edge - rise, edge + rise, distance);
        }
        return height;
    }

    /// <summary>
    /// Level 4 uses no steps, so TerraceHeight returns a flat 3 m there. Any level that is not
    /// listed uses Level1.
    /// </summary>
    private static TerraceProfile Profile => GameSession.MapLevel switch {
        2 => Level2Profile,
        3 => Level3Profile,
        4 => NoProfile,
        _ => Level1Profile
    };
}
