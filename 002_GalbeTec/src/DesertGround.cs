/*
 * Writes a texture choice into every terrain cell from -256 to 255 on both axes. Choose runs its
 * rules in a fixed order, and each rule that matches overwrites the earlier result. Plaza
 * therefore wins over ramp, ramp over low ground, low ground over oasis, oasis over path, path
 * over rock and rock over dune patches. AddTextures fills asset slots 1, 3 and 4, which the IDs
 * refer to. MapColor is a separate, simpler colour rule for the map that shares the patch noise.
 */
using Godot;
using GalbeTec;

/// <summary>
/// Paints the desert terrain: sand patches, sandstone on slopes and heights,
/// dirt along the path, the ramp and the plaza, and wet ground around the oases.
/// </summary>
public static class DesertGround
{
    const int HalfSize = 256;
    const int GrassId = 0;
    const int RockId = 1;
    const int DirtId = 2;
    const int SandId = 3;
    const int SandDarkId = 4;
    const float PathHalfWidth = 1.6f;
    const float PathFade = 4.4f;
    /// <summary>
    /// Fixed seed, shared by Choose and MapColor, so the dune patches repeat between runs and the
    /// map matches the terrain.
    /// </summary>
    static readonly FastNoiseLite Patches = new FastNoiseLite
    {
        Seed = 88,
        NoiseType = FastNoiseLite.NoiseTypeEnum.Cellular,
        Frequency = 0.035f
    };

    public static void AddTextures(Terrain3DAssets assets)
    {
        assets.SetTextureAsset(SandId, Texture("Sand", new Color(0.78f, 0.7f, 0.56f)));
        assets.SetTextureAsset(SandDarkId, Texture("SandDark", new Color(0.62f, 0.5f, 0.38f)));
        assets.SetTextureAsset(RockId, TerrainBuilder.CreateTexture("Sandstone",
            "res://assets/terrain/stylized_rock_alb_ht.png", "res://assets/terrain/stylized_rock_nrm_rgh.png",
            new Color(1.0f, 0.86f, 0.68f), 0.16f));
    }

    /// <summary>
    /// Both sand variants use the same texture files and differ only by tint.
    /// </summary>
    static Terrain3DTextureAsset Texture(string name, Color tint) =>
        TerrainBuilder.CreateTexture(name,
            "res://assets/terrain/stylized_sand_alb_ht.png", "res://assets/terrain/stylized_sand_nrm_rgh.png", tint, 0.10f);

    public static void Paint(Terrain3D terrain)
    {
        Terrain3DData data = terrain.Data;
        var pathStart = new Vector2(-140f, 140f);
        // The path runs from the fixed corner point to the spot 60 units from the centre in the
        // ramp's start direction.
        var pathEnd = new Vector2(
            Mathf.Cos(DesertSite.RampStartAngle), Mathf.Sin(DesertSite.RampStartAngle)) * 60f;

        for (int z = -HalfSize; z < HalfSize; z++)
        {
            for (int x = -HalfSize; x < HalfSize; x++)
            {
                // Samples at the cell centre.
                float px = x + 0.5f, pz = z + 0.5f;
                (int baseId, int overlay, float blend) = Choose(px, pz, pathStart, pathEnd);
                var coordinates = new Vector3(x, 0, z);
                // Auto shading is turned off so the painted IDs are used as set.
                data.SetControlAuto(coordinates, false);
                data.SetControlBaseId(coordinates, baseId);
                data.SetControlOverlayId(coordinates, overlay);
                data.SetControlBlend(coordinates, blend);
            }
        }
    }

    static (int baseId, int overlay, float blend) Choose(
        float x, float z, Vector2 pathStart, Vector2 pathEnd)
    {
        float height = DesertSite.Height(x, z);
        float slope = DesertSite.Slope(x, z);
        float distRadius = Mathf.Sqrt(x * x + z * z);
        int baseId = SandId, overlay = SandDarkId;
        // Noise is mapped through a smoothstep over -0.25..0.45 and capped at 0.85 dark sand, so
        // no patch turns fully dark.
        float blend = Mathf.SmoothStep(-0.25f, 0.45f, Patches.GetNoise2D(x, z)) * 0.85f; // dune patches

        // Rock comes from steep slopes (0.4 to 0.85) or from height (16 to 30, at most 0.8): a
        // height of 23 gives 0.5 * 0.8 = 0.4.
        float rock = Mathf.Max(
            Mathf.SmoothStep(0.4f, 0.85f, slope),
            Mathf.SmoothStep(16f, 30f, height) * 0.8f);
        // Below the threshold the dune overlay is kept.
        if (rock > 0.01f) { overlay = RockId; blend = rock; }

        float distPath = DistanceToSegment(new Vector2(x, z), pathStart, pathEnd);
        if (distPath < PathFade)
        {
            baseId = DirtId;
            overlay = SandId;
            // Pure dirt within 1.6 of the path centre line, fading to sand by 4.4.
            blend = Mathf.SmoothStep(PathHalfWidth, PathFade, distPath);
        }
        float distOasis = DesertSite.DistanceToOasis(x, z, out DesertSite.Oasis nearest);
        // Wet is 1 up to radius + 3 from the nearest oasis and 0 beyond radius + 13.
        float wet = 1f - Mathf.SmoothStep(nearest.Radius + 3f, nearest.Radius + 13f, distOasis);
        if (wet > 0f) { baseId = GrassId; overlay = SandId; blend = 1f - wet; }
        // Ground under 1.3 high is plain dirt, overriding the oasis grass.
        if (height < 1.3f)
        {
            baseId = DirtId; overlay = DirtId; blend = 0f;
        }
        if (DesertSite.TryRamp(x, z, out float rampDistance, out _) && rampDistance < 8f)
        {
            baseId = DirtId; overlay = RockId;
            // Dirt within 4 of the ramp, turning into rock by 8.
            blend = Mathf.SmoothStep(4f, 8f, rampDistance);
        }
        // Plaza
        if (distRadius < 20f)
        {
            baseId = DirtId; overlay = RockId;
            // The plaza has at least 35% rock: at radius 10 the blend is 0.35, and from about
            // radius 18 it is clamped to 1.
            blend = Mathf.Clamp(0.35f + Mathf.SmoothStep(15f, 20f, distRadius), 0f, 1f);
        }
        return (baseId, overlay, blend);
    }

    /// <summary>Colour of a point on the map.</summary>
    public static Color MapColor(float x, float z, float height, float slope)
    {
        var sand = new Color(0.86f, 0.74f, 0.48f).Lerp(
            new Color(0.76f, 0.6f, 0.38f),
            Mathf.SmoothStep(-0.25f, 0.45f, Patches.GetNoise2D(x, z)));
        var rock = new Color(0.5f, 0.4f, 0.3f).Lerp(
            new Color(0.7f, 0.6f, 0.46f), Mathf.SmoothStep(20f, 40f, height));
        // Rock blending uses a slightly wider slope range (0.4 to 0.9) and starts at height 14,
        // unlike Choose.
        Color ground = sand.Lerp(rock, Mathf.Max(
            Mathf.SmoothStep(0.4f, 0.9f, slope),
            Mathf.SmoothStep(14f, 30f, height) * 0.8f));
        float distOasis = DesertSite.DistanceToOasis(x, z, out DesertSite.Oasis nearest);
        float wet = 1f - Mathf.SmoothStep(nearest.Radius + 2f, nearest.Radius + 11f, distOasis);
        return ground.Lerp(new Color(0.30f, 0.50f, 0.20f), wet);
    }

    static float DistanceToSegment(Vector2 point, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        // t is the fraction along the segment of the nearest point, clamped so that points past
        // either end measure to that endpoint.
        float t = Mathf.Clamp((point - a).Dot(ab) / ab.LengthSquared(), 0f, 1f);
        return (point - (a + ab * t)).Length();
    }
}
