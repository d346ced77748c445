using Godot;
using GalbeTec;

/// <summary>
/// The adventure maps' painted surface: every terrain cell gets a base
/// texture, an overlay and a blend, chosen band by band from the level's
/// lava, bridges, camps, paths and slope.
/// </summary>
public static class AdventureGround
{
    // Terrain3D slot ids, in the order AddTextures() registers them.
    private const int GrassId = 0;
    private const int RockId = 1;
    private const int DirtId = 2;
    private const int GravelId = 3;
    private const int SandId = 4;
    private const int AshId = 5;
    private const int DarkRockId = 6;
    private const int LavaId = 7;

    public static void AddTextures(Terrain3DAssets assets)
    {
        GuildArenaGround.AddTextures(assets);
        if (IceLandSite.Is(GameSession.MapLevel))
        {
            IceLandGround.AddTextures(assets);
        }
    }

    /// <summary>Once the map's height data is in place.</summary>
    public static void Paint(Terrain3D terrain)
    {
        int level = GameSession.MapLevel;
        if (SpiderDungeonSite.Is(level))
        {
            return;
        }
        int half = AdventureMaps.HeightmapSizeOf(level) / 2;
        // The grid is the painted span plus one cell on each side, so every painted cell has all
        // four neighbours. A heightmap size of 256 gives half 128 and a 258 by 258 grid.
        int size = half * 2 + 2;
        var heights = new float[size, size];
        for (int j = 0; j < size; j++)
        {
            for (int i = 0; i < size; i++)
            {
                // Cell centres, with one cell of margin on every side for the slope.
                heights[i, j] = AdventureMaps.Height(level, i - half - 1 + 0.5f, j - half - 1 + 0.5f);
            }
        }
        var data = terrain.Data;
        // Auto shading is switched off so the painted overlay id and blend
        // are kept as they are instead of being derived from the slope.
        for (int z = -half; z < half; z++)
        {
            for (int x = -half; x < half; x++)
            {
                // Grid index of this cell's centre, offset by the one-cell margin: x = -half maps
                // to 1, so ci - 1 stays at 0.
                int ci = x + half + 1;
                int cj = z + half + 1;
                // Central differences over two cells, halved to give rise per metre along each
                // axis.
                float dx = (heights[ci + 1, cj] - heights[ci - 1, cj]) * 0.5f;
                float dz = (heights[ci, cj + 1] - heights[ci, cj - 1]) * 0.5f;
                // Slope is the gradient's length, so 0.3 means about 0.3 m of rise per metre, in
                // any direction.
                float slope = Mathf.Sqrt(dx * dx + dz * dz);
                // Bands are picked at the cell centre (x + 0.5), while the control map is written
                // at the cell's corner position below.
                var band = level switch
                {
                    SpiderDenSite.Level => SpiderDen(x + 0.5f, z + 0.5f, heights[ci, cj]),
                    OrcValleySite.Level => OrcValley(x + 0.5f, z + 0.5f, slope),
                    IceLandSite.Level => IceLandGround.Choose(x + 0.5f, z + 0.5f, slope),
                    _ => FireLand(x + 0.5f, z + 0.5f, slope),
                };
                int id = band.Item1;
                int overlay = band.Item2;
                float overlayWeight = band.Item3;
                var position = new Vector3(x, 0f, z);
                // Auto must be cleared before the ids and blend are written, or the terrain would
                // derive the overlay from slope and ignore them.
                data.SetControlAuto(position, false);
                data.SetControlBaseId(position, id);
                data.SetControlOverlayId(position, overlay);
                // Band functions can return blends outside 0..1 (noise added to a base), so the
                // blend is clamped here.
                data.SetControlBlend(position, Mathf.Clamp(overlayWeight, 0f, 1f));
            }
        }
    }

    /// <summary>Low-frequency grain every band shares, 0..1.</summary>
    static float Patch(float x, float z) => Mathf.SmoothStep(-0.3f, 0.5f, Patches.GetNoise2D(x, z));

    /// <summary>
    /// Spider's Den: gravel over dark rock in the corridors, ash in the
    /// niches, rock and dirt at the gate, a gravel crust in a grid over the
    /// chambers' rock, and dark rock with ash outside the den.
    /// </summary>
    static (int, int, float) SpiderDen(float x, float z, float height)
    {
        if (!SpiderDenSite.Inside(x, z))
        {
            // Higher ground outside the den shows less ash: 0.15 above 8 m, 0.35 below.
            return (DarkRockId, AshId, height > 8f ? 0.15f : 0.35f);
        }
        // An empty kind counts as corridor and "brood" as niche; any other kind passes through
        // unchanged.
        string kind = SpiderDenSite.KindAt(x, z) switch { "" => "corridor", "brood" => "niche", var k => k };
        // Distance from the middle of a 2 m tile along each axis; above 0.82 only within about
        // 0.18 m of a tile edge, which draws a thin grid line.
        bool crust = Mathf.Min(Mathf.Abs(Mathf.PosMod(x, 2f) - 1f), Mathf.Abs(Mathf.PosMod(z, 2f) - 1f)) > 0.82f;
        return kind switch
        {
            "corridor" => (GravelId, DarkRockId, 0.35f + Patch(x, z) * 0.2f),
            "niche" => (AshId, GravelId, 0.3f),
            "gate" => (RockId, DirtId, 0.25f + Patch(x, z) * 0.2f),
            _ when crust => (GravelId, DarkRockId, 0.4f),
            _ => (RockId, GravelId, 0.15f + (Patch(x, z) * 0.35f)),
        };
    }

    /// <summary>
    /// Vale Of War: lava-lit rock on the steep outer rim, dirt on the
    /// bridges, sand on the shores and slopes, ash around the camps, gravel
    /// at the portals, and grass with dirt along the paths elsewhere.
    /// </summary>
    static (int, int, float) OrcValley(float x, float z, float slope)
    {
        float land = OrcValleySite.LandDistance(x, z);
        float patch = Patch(x, z);
        // The rim test comes first, so steep ground within 18 m of the extent is lava-lit even on
        // bridges or shores.
        if (Mathf.Max(Mathf.Abs(x), Mathf.Abs(z)) > OrcValleySite.HalfSize - 18f && slope > 0.3f)
        {
            return (LavaId, RockId, 0.4f + (Fine.GetNoise2D(x, z) * 0.3f));
        }
        if (OrcValleySite.BridgeDistance(x, z, out _) < OrcValleySite.BridgeHalf + 1.2f)
        {
            return (DirtId, GravelId, 0.25f);
        }
        // Negative land distance is off the land; this branch must stay before the shore test,
        // which would also catch it.
        if (land < -1f)
        {
            return (GravelId, ZuberaRetreat.Open ? RockId : SandId, 0.4f + (patch * 0.3f));
        }
        if (land < OrcValleySite.BankWidth || slope > 0.55f)
        {
            return (SandId, RockId, Mathf.SmoothStep(0.5f, 1.4f, slope) * 0.6f + (Fine.GetNoise2D(x, z) * 0.15f));
        }
        foreach (var spot in OrcValleySite.SpawnSpots)
        {
            var delta = new Vector2(x - spot.X, z - spot.Z);
            float distance = delta.Length();
            // The first camp in the list whose disc holds the cell wins; only its inner 1.2 m gets
            // the heavy dirt blend.
            if (spot.Kind == "camp" && distance < spot.Radius + 2f)
            {
                // The ash disc is the clearance around the camp.
                return (AshId, DirtId, distance < 1.2f ? 0.8f : 0.1f);
            }
        }
        foreach (var portal in OrcValleySite.Portals)
        {
            var delta = new Vector2(x - portal.X, z - portal.Z);
            float distance = delta.Length();
            if (distance < 9f)
            {
                // Gravel fully inside 6 m, fading to dirt by 9 m.
                return (GravelId, DirtId, Mathf.SmoothStep(6f, 9f, distance));
            }
        }
        float path = TerrainBuilder.PathEdgeDistance(x, z);
        if (path < 3.2f)
        {
            return (GrassId, DirtId, Mathf.SmoothStep(1.2f, 3.2f, path));
        }
        // SmoothStep with the edges reversed rises as land falls, so cells nearer the edge than a
        // third of RimRunWidth lose up to 0.5 of the dirt blend.
        float lava = Mathf.SmoothStep((OrcValleySite.HalfSize - OrcValleySite.RimStart), (OrcValleySite.HalfSize - OrcValleySite.RimStart) / 3f, land) * 0.5f;
        return (GrassId, DirtId, Mathf.Clamp(0.82f + (patch * 0.18f) - lava, 0f, 1f));
    }

    /// <summary>
    /// The volcano: gravel on the bridges, lava in the basins with ash and
    /// dark rock on their shores, dark rock around the crater, rock and
    /// gravel at the camp, gravel on the paths, and dark rock with gravel
    /// or ash patches elsewhere.
    /// </summary>
    static (int, int, float) FireLand(float x, float z, float slope)
    {
        float lava = FireLandSite.LavaDistance(x, z);
        float bridge = FireLandSite.BridgeDistance(x, z, out _);
        // Bridges are checked before lava so a bridge over a basin stays gravel.
        if (bridge < 3.7f)
        {
            return (GravelId, RockId, 0.3f);
        }
        if (lava < 0f)
        {
            // Blend is 0 deep in the basin (below -2) and 1 at -0.3, so ash shows only at the
            // basin's edge.
            return (LavaId, AshId, Mathf.SmoothStep(-2f, -0.3f, lava));
        }
        if (lava < 5f)
        {
            return (AshId, DarkRockId, Mathf.SmoothStep(0.5f, 5f, lava));
        }
        float crater = new Vector2(x - FireLandSite.CraterCenter.Item1, z - FireLandSite.CraterCenter.Item2).Length();
        // Crater is tested before the camp, so where both discs overlap the crater's look wins.
        if (crater < 23f)
        {
            return (DarkRockId, AshId, Mathf.SmoothStep(17f, 23f, crater) * 0.7f);
        }
        float camp = new Vector2(x - FireLandSite.CampCenter.Item1, z - FireLandSite.CampCenter.Item2).Length();
        if (camp < 22f)
        {
            // Base 0.35 plus up to 0.3 from noise and up to 0.3 at the rim can exceed 1; Paint
            // clamps it.
            return (RockId, GravelId, 0.35f + (Patch(x, z) * 0.3f) + Mathf.SmoothStep(18f, 22f, camp) * 0.3f);
        }
        float path = TerrainBuilder.PathEdgeDistance(x, z);
        if (path < 2.6f)
        {
            return (GravelId, AshId, Mathf.SmoothStep(0.8f, 2.6f, path));
        }
        if (slope > 0.6f)
        {
            return (DarkRockId, GravelId, 0.2f);
        }
        float patch = Patch(x, z);
        float fine = Fine.GetNoise2D(x, z);
        if (patch > 0.8f && fine > 0.15f)
        {
            return (AshId, DarkRockId, 0.55f);
        }
        return (DarkRockId, GravelId, Mathf.Clamp(0.3f + (patch * 0.3f) + (fine * 0.12f), 0f, 1f));
    }

    /// <summary>The minimap's stand-in for the textures above.</summary>
    public static Color MapColor(float x, float z, float height, float slope)
    {
        int level = GameSession.MapLevel;
        float patch = Patch(x, z);
        // Dungeon and ice levels are checked before the level numbers, as their own colour sources
        // take priority.
        if (SpiderDungeonSite.Is(level))
        {
            return SpiderDungeonMapColor.At(level, x, z);
        }
        if (IceLandSite.Is(level))
        {
            return IceLandGround.MapColor(x, z, height, slope);
        }
        if (level == SpiderDenSite.Level)
        {
            if (!SpiderDenSite.Inside(x, z))
            {
                // Outside the den the colour brightens with height, reaching full at 34 m and flat
                // below 4 m.
                return new Color(0.05f, 0.05f, 0.06f, 1f).Lerp(new Color(0.16f, 0.15f, 0.15f, 1f), Mathf.Clamp((height - 4f) / 30f, 0f, 1f));
            }
            return new Color(0.52f, 0.5f, 0.46f, 1f).Lerp(new Color(0.4f, 0.38f, 0.34f, 1f), patch * 0.5f);
        }
        if (level == OrcValleySite.Level)
        {
            if (OrcValleySite.BridgeDistance(x, z, out _) < OrcValleySite.BridgeHalf + 1.2f)
            {
                return new Color(0.55f, 0.4f, 0.24f, 1f);
            }
            if (OrcValleySite.LandDistance(x, z) < OrcValleySite.BankWidth || slope > 0.6f)
            {
                return new Color(0.66f, 0.56f, 0.4f, 1f).Lerp(new Color(0.42f, 0.36f, 0.28f, 1f), Mathf.SmoothStep(0.6f, 1.6f, slope) * 0.6f);
            }
            var colour = new Color(0.27f, 0.42f, 0.17f, 1f).Lerp(new Color(0.42f, 0.42f, 0.22f, 1f), patch * 0.45f);
            if (MapShape.DistanceToPath(x, z) < 2f)
            {
                colour = colour.Lerp(new Color(0.58f, 0.46f, 0.3f, 1f), 0.7f);
            }
            foreach (var spot in OrcValleySite.SpawnSpots)
            {
                if (spot.Kind == "camp")
                {
                    var delta = new Vector2(x - spot.X, z - spot.Z);
                    if (delta.Length() < spot.Radius)
                    {
                        // Camps tint the map green, unlike the ash the painted ground gives them.
                        colour = colour.Lerp(new Color(0.6f, 0.9f, 0.4f, 1f), 0.5f);
                    }
                }
            }
            return colour;
        }
        float lava = FireLandSite.LavaDistance(x, z);
        if (FireLandSite.BridgeDistance(x, z, out _) < FireLandSite.BridgeHalf + 1.2f)
        {
            return new Color(0.55f, 0.53f, 0.5f, 1f);
        }
        if (lava < 0f)
        {
            return new Color(1f, 0.5f, 0.1f, 1f);
        }
        Color ground = new Color(0.3f, 0.26f, 0.23f, 1f).Lerp(new Color(0.2f, 0.17f, 0.16f, 1f), patch * 0.6f);
        if (lava < FireLandSite.Clearance + 2f)
        {
            ground = ground.Lerp(new Color(0.55f, 0.22f, 0.08f, 1f), 0.5f);
        }
        if (MapShape.DistanceToPath(x, z) < 1.8f)
        {
            ground = ground.Lerp(new Color(0.55f, 0.53f, 0.5f, 1f), 0.6f);
        }
        var toCamp = new Vector2(x - FireLandSite.CampCenter.Item1, z - FireLandSite.CampCenter.Item2);
        if (toCamp.Length() < FireLandSite.CampRadius)
        {
            ground = ground.Lerp(new Color(0.5f, 0.5f, 0.48f, 1f), 0.5f);
        }
        return ground;
    }

    /// <summary>
    /// Fixed seeds keep the painted ground and the minimap matching across runs.
    /// </summary>
    static readonly FastNoiseLite Patches = new()
    {
        Seed = 1510,
        NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth,
        Frequency = 0.04f,
    };

    /// <summary>
    /// Four times the patch frequency, for small-scale variation.
    /// </summary>
    static readonly FastNoiseLite Fine = new()
    {
        Seed = 1511,
        NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth,
        Frequency = 0.16f,
    };
}
