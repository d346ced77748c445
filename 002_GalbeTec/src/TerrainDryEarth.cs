/*
 * Works out how much dirt shows through the grass at a point, then paints that blend onto flat,
 * low terrain cells outside town. Paint passes each cell centre through GrassBlend, and both do
 * nothing when Enabled is false.
 */
using Godot;
public static class TerrainDryEarth {
    // grass-to-dirt patch noise
    static readonly FastNoiseLite Patches = new() { Seed = 4711, NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth, FractalType = FastNoiseLite.FractalTypeEnum.Fbm, FractalOctaves = 3, Frequency = 0.011f };
    static readonly FastNoiseLite Detail = new() { Seed = 93, NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth, Frequency = 0.11f };
    const float Amount = -0.06f;
    const float Softness = 0.42f;
    const float PathReach = 34f;
    const float MinFlatness = 0.93f;
    /// <summary>
    /// Heights above this are left unpainted; TerrainMountains starts painting at this same height
    /// of 15.
    /// </summary>
    const float MaxHeight = 15f;

    /// off on towers, isles, deserts, arenas, guild land and adventure maps
    public static bool Enabled { get => !TowerSite.IsTower(GameSession.MapLevel) && GameSession.MapLevel != 4 && !TempleIsleSite.Is(GameSession.MapLevel) && !DesertSite.Is(GameSession.MapLevel) && !SummitAbyssSite.Is(GameSession.MapLevel) && !GuildArenaSite.Is(GameSession.MapLevel) && !GuildLandSite.Is(GameSession.MapLevel) && !AdventureMaps.Is(GameSession.MapLevel) && DebugEnv.Get("OBVERIO_NODRYEARTH") != "1"; }

    /// 0 = dirt, 1 = grass
    public static float GrassBlend(float x, float z) {
        if (!Enabled) { return 1f; }
        // This is 1 within 3 units of a path and eases to 0 at PathReach, so paths gain up to 0.34
        // extra dirt.
        var near = 1f - Mathf.SmoothStep(3f, PathReach, MapShape.DistanceToPath(x, z));
        var wetness = Patches.GetNoise2D(x, z) + near * 0.34f + Detail.GetNoise2D(x, z) * 0.1f + Amount;
        // Despite its name, higher wetness means more dirt: 0 or below gives no dirt mask, and
        // Softness or above gives the full mask.
        var mask = Mathf.SmoothStep(0f, Softness, wetness);
        // There is no dirt within 8 units of water, and the mask keeps its full strength from 26
        // units on.
        mask *= Mathf.SmoothStep(8f, 26f, MapShape.WaterDistance(x, z));
        // Dirt never fully covers the grass, because a full mask returns 0.08; a mask of 0.5 far
        // from water returns 0.54.
        return 1f - mask * 0.92f;
    }

    /// paint base dirt + overlay grass on flat land outside of town
    public static void Paint(GalbeTec.Terrain3D terrain, int size, int dirtId, int grassId) {
        if (!Enabled) { return; }
        var data = terrain.Data;
        var half = size / 2;
        for (var z = -half; z < half; z++) { for (var x = -half; x < half; x++) {
            var cx = x + 0.5f; var cz = z + 0.5f;
            if (MapShape.InTown(cx, cz)) { continue; }
            var blend = GrassBlend(cx, cz);
            // Cells that are almost pure grass keep whatever control data they already have.
            if (blend > 0.97f) { continue; }
            var pos = new Vector3(x, 0, z);
            if (data.GetNormal(pos).Y < MinFlatness || data.GetHeight(pos) > MaxHeight) { continue; }
            data.SetControlAuto(pos, false);
            data.SetControlBaseId(pos, (uint) dirtId);
            data.SetControlOverlayId(pos, (uint) grassId);
            data.SetControlBlend(pos, blend);
        } }
    }
}
