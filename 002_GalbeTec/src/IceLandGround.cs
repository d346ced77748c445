/*
 * Picks terrain texture layers and map colours for the ice map from fixed-seed noise fields and
 * the site's distance functions. Choose and MapColor each classify a point with a chain of tests,
 * and the order of the tests is the priority. Both share the Patch, Drifts, IcePatches and Cracks
 * fields and their thresholds. That keeps ice patches, cracks and drifts in matching places on the
 * ground and on the map.
 */
using Godot;
using GalbeTec;

public static class IceLandGround {
    private static readonly FastNoiseLite Patches = new FastNoiseLite { Seed = 2210, NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth, Frequency = 0.05f };
    private static readonly FastNoiseLite Fine = new FastNoiseLite { Seed = 2211, NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth, Frequency = 0.18f };
    private static readonly FastNoiseLite Drifts = new FastNoiseLite { Seed = 2212, NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth, Frequency = 0.022f };
    private static readonly FastNoiseLite Cracks = new FastNoiseLite { Seed = 2213, NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth, Frequency = 0.09f };
    private static readonly FastNoiseLite IcePatches = new FastNoiseLite { Seed = 2214, NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth, Frequency = 0.035f };

    /// <summary>
    /// These ids are texture slots, and of them only SnowId and IceId are registered here.
    /// </summary>
    private const int RockId = 1, DirtId = 2, GravelId = 3, AshId = 5, DarkRockId = 6, SnowId = 8, IceId = 9;

    public static void AddTextures(Terrain3DAssets assets) {
        // Snow and Ice load the same image files and differ only in the tint and the float passed
        // to CreateTexture.
        assets.SetTextureAsset(SnowId, TerrainBuilder.CreateTexture("Snow", "res://assets/terrain/stylized_snow_alb_ht.png",
            "res://assets/terrain/stylized_snow_nrm_rgh.png", new Color(0.84f, 0.89f, 0.95f), 0.10f));
        assets.SetTextureAsset(IceId, TerrainBuilder.CreateTexture("Ice", "res://assets/terrain/stylized_snow_alb_ht.png",
            "res://assets/terrain/stylized_snow_nrm_rgh.png", new Color(0.50f, 0.72f, 0.90f), 0.07f));
    }

    /// <summary>
    /// Noise below -0.3 gives 0, noise above 0.5 gives 1, and values in between ramp smoothly.
    /// </summary>
    private static float Patch(float x, float z) => Mathf.SmoothStep(-0.3f, 0.5f, Patches.GetNoise2D(x, z));

    /// <summary>
    /// Returns two texture ids and a float weight, and the first test that matches decides. The
    /// final return is the default snow.
    /// </summary>
    public static (int, int, float) Choose(float x, float z, float slope) {
        float patch = Patch(x, z), fine = Fine.GetNoise2D(x, z);
        float land = IceLandSite.LandDistance(x, z);
        // Any point beyond 236 on either axis is border ground and wins over every other rule.
        if (Mathf.Max(Mathf.Abs(x), Mathf.Abs(z)) > 236f) return (DarkRockId, SnowId, 0.35f + patch * 0.4f);
        if (land < -0.5f) return (IceId, GravelId, 0.35f + patch * 0.3f);
        if (land < 6f || slope > 0.9f) return (DarkRockId, IceId, 0.25f + fine * 0.2f);
        if (slope > 0.55f) return (RockId, DarkRockId, 0.3f + fine * 0.25f);
        foreach (var p in IceLandSite.Portals) {
            float d = new Vector2(x - p.X, z - p.Z).Length();
            // Near a portal the weight ramps from 0 at distance 4 to 1 at 8, so at distance 6 it
            // is 0.5.
            if (d < 8f) return (RockId, GravelId, Mathf.SmoothStep(4f, 8f, d));
        }
        foreach (var q in IceLandSite.SpawnSpots) {
            float d = new Vector2(x - q.X, z - q.Z).Length();
            // Only spawn spots of kind camp change the texture. Their weight stays 0 until 2.5
            // inside the edge and reaches 0.7 at the rim.
            if (q.Kind == "camp" && d < q.Radius) return (GravelId, AshId, Mathf.SmoothStep(q.Radius - 2.5f, q.Radius, d) * 0.7f);
        }
        float edge = TerrainBuilder.PathEdgeDistance(x, z);
        if (edge < 2.6f) return (AshId, GravelId, Mathf.SmoothStep(0.6f, 2.6f, edge) * 0.7f);
        if (slope > 0.35f) return (IceId, RockId, Mathf.SmoothStep(0.35f, 0.55f, slope) * 0.6f);
        if (land < 11f) return (DirtId, SnowId, Mathf.SmoothStep(5f, 11f, land) * 0.7f + patch * 0.15f);

        float icePatch = IcePatches.GetNoise2D(x, z);
        if (icePatch > 0.32f) {
            float crackField = Cracks.GetNoise2D(x, z);
            // Keeping only points where the crack noise is near zero turns it into thin winding
            // lines inside ice patches.
            bool crack = Mathf.Abs(crackField) < 0.035f;
            if (crack) return (IceId, DarkRockId, 0.6f);
            // The reversed SmoothStep edges make the weight fall from 0.5 at the patch edge (0.32)
            // to 0 at 0.5 and beyond.
            return (IceId, SnowId, Mathf.SmoothStep(0.5f, 0.32f, icePatch) * 0.5f);
        }
        float drift = Drifts.GetNoise2D(x, z);
        // The drift weight grows as drift falls: -0.25 gives 0.45 plus the fine term, and -0.6
        // gives 0.87. The clamp caps it at 0.9.
        if (drift < -0.25f) return (AshId, SnowId, Mathf.Clamp(0.45f + (drift + 0.25f) * -1.2f + fine * 0.15f, 0f, 0.9f));
        return (SnowId, IceId, Mathf.Clamp(0.05f + patch * 0.30f + fine * 0.10f, 0f, 1f));
    }

    public static Color MapColor(float x, float z, float height, float slope) {
        float patch = Patch(x, z);
        // Bridges come first, and 3.9 is half the 7.8 bridge deck width, so decks show over both
        // water and land.
        float bridge = IceLandSite.BridgeDistance(x, z, out _);
        if (bridge < 3.9f) return new Color(0.62f, 0.52f, 0.40f);
        float land = IceLandSite.LandDistance(x, z);
        // Water is tested before the outer border here, unlike in Choose, so water beyond 236
        // still shows as water.
        if (land < -0.5f) return new Color(0.20f, 0.40f, 0.58f).Lerp(new Color(0.30f, 0.52f, 0.68f), patch * 0.4f);
        if (Mathf.Max(Mathf.Abs(x), Mathf.Abs(z)) > 236f) return new Color(0.45f, 0.50f, 0.58f).Lerp(new Color(0.90f, 0.94f, 0.98f),
            Mathf.Clamp((height - 20f) / 50f, 0f, 1f));
        if (land < 5f || slope > 0.9f) return new Color(0.30f, 0.38f, 0.48f);
        if (slope > 0.55f) return new Color(0.50f, 0.52f, 0.56f);
        // Snow is the base colour, and later lines overwrite or blend it. Cracks override ice
        // patches, which override drifts.
        Color c = new Color(0.93f, 0.96f, 1f);
        if (Drifts.GetNoise2D(x, z) < -0.25f) c = new Color(0.72f, 0.75f, 0.80f);
        if (IcePatches.GetNoise2D(x, z) > 0.32f) {
            c = new Color(0.55f, 0.78f, 0.94f);
            if (Mathf.Abs(Cracks.GetNoise2D(x, z)) < 0.035f) c = new Color(0.30f, 0.45f, 0.62f);
        }
        // The shore tint peaks at half strength at LandDistance 5 and fades out by 11.
        if (land < 11f) c = c.Lerp(new Color(0.55f, 0.50f, 0.46f), Mathf.SmoothStep(11f, 5f, land) * 0.5f);
        if (slope > 0.35f) c = c.Lerp(new Color(0.55f, 0.72f, 0.88f), 0.5f);
        if (MapShape.DistanceToPath(x, z) < 2f) c = c.Lerp(new Color(0.60f, 0.62f, 0.66f), 0.6f);
        return c;
    }
}
