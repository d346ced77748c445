/*
 * Paints rock and snow over high terrain in the border band and along ridges, using the ids of the
 * three texture slots that AddTextures fills. Paint walks a 512 by 512 grid and skips low,
 * interior and path-side cells. For the rest it picks a rock pair from seeded noise and layers
 * snow by height.
 */
using Godot;
public static class TerrainMountains {
    const float MountainFromHeight = 15f;
    const float SnowFromHeight = 70f;
    const float SnowFullHeight = 82f;
    const int HalfSize = 256;
    const float GrassFromFlatness = 0.8f;
    const float RockFromFlatness = 0.55f;
    public const int RockWarmId = 3;
    public const int RockDarkId = 4;
    public const int SnowId = 5;

    public static void AddTextures(GalbeTec.Terrain3DAssets assets, KingdomId kingdom) {
        // The two rock slots share the same images and differ only in tint and in the last
        // argument.
        assets.SetTextureAsset(RockWarmId, TerrainBuilder.CreateTexture("RockWarm", "res://assets/terrain/stylized_rock_alb_ht.png", "res://assets/terrain/stylized_rock_nrm_rgh.png", new Color(0.9f, 0.78f, 0.62f, 1f), 0.045f));
        assets.SetTextureAsset(RockDarkId, TerrainBuilder.CreateTexture("RockDark", "res://assets/terrain/stylized_rock_alb_ht.png", "res://assets/terrain/stylized_rock_nrm_rgh.png", new Color(0.62f, 0.66f, 0.76f, 1f), 0.075f));
        assets.SetTextureAsset(SnowId, TerrainBuilder.CreateTexture("SnowCap", "res://assets/terrain/stylized_snow_alb_ht.png", "res://assets/terrain/stylized_snow_nrm_rgh.png", new Color(0.7f, 0.7f, 0.72f, 1f), 0.05f));
    }

    /// steep slopes flip to rock
    static float RockAmount(GalbeTec.Terrain3DData data, Vector3 position)
        => 1f - Mathf.SmoothStep(RockFromFlatness, GrassFromFlatness, data.GetNormal(position).Y);

    /// paint rock+snow bands on the mountains
    public static void Paint(GalbeTec.Terrain3D terrain, int seed) {
        var data = terrain.Data;
        var wander = new FastNoiseLite { Seed = seed + 7, NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth, FractalType = FastNoiseLite.FractalTypeEnum.Fbm, FractalOctaves = 3, Frequency = 0.018f };
        var speckle = new FastNoiseLite { Seed = seed + 19, NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth, Frequency = 0.07f };
        var snowNoise = new FastNoiseLite { Seed = seed + 31, NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth, Frequency = 0.05f };
        for (var z = -HalfSize; z < HalfSize; z++) { for (var x = -HalfSize; x < HalfSize; x++) {
            // only the border band and the ridges are mountains
            if (Mathf.Max(Mathf.Abs(x), Mathf.Abs(z)) < MapShape.EdgeStart - 30f && MapShape.RidgeInfluence(x, z) < 0.05f) { continue; }
            var pos = new Vector3(x, 0, z);
            var height = TerrainBuilder.HeightAt(terrain, pos);
            // TerrainDryEarth stops painting at this same height.
            if (height < MountainFromHeight) { continue; }
            if (MapShape.DistanceToPath(x, z) < 6f) { continue; }
            var pattern = wander.GetNoise2D(x, z) + speckle.GetNoise2D(x, z) * 0.35f;
            // A pattern below -0.18 gives dark rock over id 1, and one above 0.2 gives warm rock
            // over id 1. In between, id 1 is primary and dark or warm rock is secondary by sign,
            // so -0.1 gives (1, RockDarkId).
            var (rockPrimary, rockSecondary) = pattern < -0.18f ? (RockDarkId, 1) : pattern > 0.2f ? (RockWarmId, 1) : pattern < 0f ? (1, RockDarkId) : (1, 3);
            // The secondary weight grows with distance from zero: a pattern of 0.5 gives 0.7, and
            // 0.72 or beyond gives 1.
            var frac = Mathf.Clamp(Mathf.Abs(pattern) * 1.4f, 0f, 1f);
            // Noise moves the snow line up to 6 units either way. Height 76 with zero noise gives
            // snow 0.5, which still takes the else branch.
            var snow = Mathf.SmoothStep(SnowFromHeight, SnowFullHeight, height + snowNoise.GetNoise2D(x, z) * 6f);
            data.SetControlAuto(pos, false);
            if (snow > 0.5f) {
                data.SetControlBaseId(pos, SnowId);
                data.SetControlOverlayId(pos, rockPrimary);
                // Rock shows through near the snow line and fades as the snow thickens: snow 0.6
                // gives 0.64, and snow 1 gives 0.
                data.SetControlBlend(pos, Mathf.Clamp((1f - snow) * 1.6f, 0f, 1f));
            } else {
                // steep slopes go back to stony
                if (snow <= 0.05f) {
                    var rockAmount = RockAmount(data, pos);
                    // Below the snow band, moderate slopes blend base 0 toward the primary rock by
                    // steepness, so a normal Y of 0.675 gives 0.5. Near-full rock falls through to
                    // the rock pair below.
                    if (rockAmount < 0.98f) {
                        data.SetControlBaseId(pos, 0);
                        data.SetControlOverlayId(pos, rockPrimary);
                        data.SetControlBlend(pos, rockAmount);
                        continue;
                    }
                }
                data.SetControlBaseId(pos, rockPrimary);
                data.SetControlOverlayId(pos, snow > 0.05f ? SnowId : rockSecondary);
                // With snow between 0.05 and 0.5, snow fades in over the primary rock; otherwise
                // the secondary rock is weighted by frac.
                data.SetControlBlend(pos, snow > 0.05f ? snow : frac);
            }
        } }
    }
}
