/*
 * Paints the guild arena's Terrain3D control map and gives each point a minimap colour. Paint
 * samples site heights on a grid one cell wider on each side, turns central differences into a
 * slope, and asks Choose for a base texture id, overlay id and blend for every cell. Choose and
 * MapColor both read GameSession.MapLevel through GuildArenaSite: the variant picks a rule set,
 * and the shared patch noise varies the floor.
 */
using Godot;
using GalbeTec;

public static class GuildArenaGround
{
    /// <summary>
    /// A fixed seed keeps the patches identical between Paint and MapColor, so the minimap's
    /// patches line up with the painted ground.
    /// </summary>
    private static readonly FastNoiseLite Patches = new FastNoiseLite
    {
        Seed = 1210,
        NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth,
        Frequency = 0.045f,
    };
    /// <summary>
    /// Texture slot indices; the same number goes to SetTextureAsset and to the control map's base
    /// and overlay ids.
    /// </summary>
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
        // Light and dark rock share one pair of images and differ only by tint.
        assets.SetTextureAsset(RockId, TerrainBuilder.CreateTexture(
            "RockLight", "res://assets/terrain/stylized_rock_alb_ht.png",
            "res://assets/terrain/stylized_rock_nrm_rgh.png",
            new Color(0.92f, 0.90f, 0.86f), 0.06f));
        assets.SetTextureAsset(GravelId, Texture("Gravel", "gravel", new Color(0.50f, 0.48f, 0.45f)));
        assets.SetTextureAsset(SandId, Texture("Sand", "sand", new Color(0.70f, 0.58f, 0.43f)));
        assets.SetTextureAsset(AshId, Texture("Ash", "ash", new Color(0.55f, 0.50f, 0.48f)));
        assets.SetTextureAsset(DarkRockId, TerrainBuilder.CreateTexture(
            "RockDark", "res://assets/terrain/stylized_rock_alb_ht.png",
            "res://assets/terrain/stylized_rock_nrm_rgh.png",
            new Color(0.36f, 0.31f, 0.30f), 0.06f));
        // Burns toward white when tinted.
        assets.SetTextureAsset(LavaId, Texture("Lava", "ash", new Color(1.6f, 0.52f, 0.16f)));
    }

    /// <summary>
    /// Builds both paths from a file stem: "sand" gives stylized_sand_alb_ht.png and
    /// stylized_sand_nrm_rgh.png, always with 0.1.
    /// </summary>
    private static Terrain3DTextureAsset Texture(string name, string file, Color tint) =>
        TerrainBuilder.CreateTexture(name, $"res://assets/terrain/stylized_{file}_alb_ht.png",
            $"res://assets/terrain/stylized_{file}_nrm_rgh.png", tint, 0.1f);

    public static void Paint(Terrain3D terrain)
    {
        int level = GameSession.MapLevel;
        const int half = 128;
        // span is 258, so the grid covers x and z from -129 to 128, giving every painted cell from
        // -128 to 127 a neighbour on each side. Sample gx = 0 lands at -128.5, the centre of that
        // cell.
        const int span = 2 * half + 2;
        var heights = new float[span, span];
        for (int gz = 0; gz < span; gz++)
            for (int gx = 0; gx < span; gx++)
                heights[gx, gz] = GuildArenaSite.Height(level,
                    gx - half - 1 + 0.5f, gz - half - 1 + 0.5f);
        var data = terrain.Data;
        for (int z = -half; z < half; z++)
        {
            for (int x = -half; x < half; x++)
            {
                // Cell x = -128 maps to ix = 1 with neighbours at 0 and 2, and x = 127 maps to 256
                // with its upper neighbour at 257, the last row.
                int ix = x + half + 1;
                int iz = z + half + 1;
                // The difference spans two cells, so halving gives rise per unit. With gradX 0.6
                // and gradZ 0.8 the slope is 1.
                float gradX = (heights[ix + 1, iz] - heights[ix - 1, iz]) * 0.5f;
                float gradZ = (heights[ix, iz + 1] - heights[ix, iz - 1]) * 0.5f;
                var (materialId, overlayId, blend) = Choose(level, x + 0.5f, z + 0.5f,
                    Mathf.Sqrt(gradX * gradX + gradZ * gradZ));
                var pos = new Vector3(x, 0f, z);
                // Auto shading is switched off for the cell so the ids and blend written below are
                // the ones shown.
                data.SetControlAuto(pos, false);
                data.SetControlBaseId(pos, materialId);
                data.SetControlOverlayId(pos, overlayId);
                data.SetControlBlend(pos, blend);
            }
        }
    }

    /// <summary>
    /// Distance to the nearest lava channel, computed from the obstacle list.
    /// </summary>
    private static float LavaDistance(int level, float x, float z)
    {
        // The 99 start means a site with no lava obstacles never drops below 0 or 2.5, so Choose
        // skips its lava branches. Each lava obstacle gives its centre distance minus A, which is
        // negative within A of the centre.
        float d = 99f;
        foreach (var o in GuildArenaSite.Obstacles(level))
            if (o.Shape == ArenaShape.Lava)
                d = Mathf.Min(d, new Vector2(x - o.X, z - o.Z).Length() - o.A);
        return d;
    }

    private static (int, int, float) Choose(int level, float x, float z, float slope)
    {
        var site = GuildArenaSite.For(level);
        int variant = GuildArenaSite.Variant(level);
        // A patch rather than noise, so flecks don't read as a third material.
        float patches = Mathf.SmoothStep(-0.3f, 0.5f, Patches.GetNoise2D(x, z));
        var (sax, saz) = GuildArenaSite.StartPoint(level, 0);
        var (sbx, sbz) = GuildArenaSite.StartPoint(level, 1);
        // Distance to the nearer of the two start points.
        float startDist = Mathf.Min(new Vector2(x - sax, z - saz).Length(),
                                    new Vector2(x - sbx, z - sbz).Length());
        float radius = new Vector2(x, z).Length();

        // 0 below a slope of 0.45 and 1 above 0.85. A slope of 0.65 gives 0.5.
        float cliff = Mathf.SmoothStep(0.45f, 0.85f, slope);
        // The outer field floor is open country the rock lies over wherever the
        // ground steepens; inside the arena a cliff stays the material it's dug into.
        bool outer = Mathf.Max(Mathf.Abs(x), Mathf.Abs(z)) > site.HalfSize - 1f;
        // A blend of 1 - cliff lets the rock base show more as the ground steepens: cliff 0.5
        // gives an even mix with the overlay. Variant 3 uses dark rock over light, variant 2 lays
        // rock under grass, and the rest lay it under gravel.
        if (cliff > 0.01f && outer)
            return variant == 3 ? (DarkRockId, RockId, 1f - cliff)
                                : (RockId, variant == 2 ? GrassId : GravelId, 1f - cliff);

        // Variant 3 and any value not listed fall to the lava rules in default.
        switch (variant)
        {
            // The yard's outer 1.6 units form a dark rim.
            case 1:
                // A rock yard with a dark rim, dirt at the starts, gravel and rock beyond.
                if (radius < site.CenterRadius)
                    return radius > site.CenterRadius - 1.6f
                        ? (DarkRockId, RockId, 0.15f)
                        : (RockId, GravelId, 0.10f + patches * 0.15f);
                // The blend rises from pure dirt at StartRadius - 2 to full gravel at StartRadius
                // + 2. Beyond that, the cell falls through to the field rule.
                if (startDist < site.StartRadius + 2f)
                    return (DirtId, GravelId,
                            Mathf.SmoothStep(site.StartRadius - 2f, site.StartRadius + 2f, startDist));
                return patches > 0.55f ? (RockId, GravelId, 0.5f) : (GravelId, DirtId, 0.2f + patches * 0.55f);
            case 2:
                // Dirt and grass throughout, with less grass close around the centre.
                if (radius < site.CenterRadius)
                    return (DirtId, GrassId, radius < site.CenterRadius - 1.5f ? 0.30f + patches * 0.25f : 0.80f);
                if (startDist < site.StartRadius + 2f)
                    return (DirtId, GrassId,
                            Mathf.SmoothStep(site.StartRadius - 2f, site.StartRadius + 2f, startDist));
                // SmoothStep(8, 0, d) is 1 at the centre's edge and 0 from 8 units out. With
                // patches at 0, the grass blend goes from 0.48 at the edge to 0.78 far away.
                return (DirtId, GrassId,
                        Mathf.Clamp(0.78f + patches * 0.2f - Mathf.SmoothStep(8f, 0f, radius - site.CenterRadius) * 0.3f, 0f, 1f));
            case 4:
                // A worked yard in the middle, dirt at the starts, gravel and dirt beyond.
                if (radius < site.CenterRadius)
                    return radius > site.CenterRadius - 1.6f
                        ? (DarkRockId, RockId, 0.15f)
                        : (RockId, GravelId, 0.2f + patches * 0.2f);
                if (startDist < site.StartRadius + 2f)
                    return (DirtId, GravelId,
                            Mathf.SmoothStep(site.StartRadius - 2f, site.StartRadius + 2f, startDist));
                return (GravelId, DirtId, Mathf.Clamp(0.25f + patches * 0.6f, 0f, 1f));
            case 5:
                // Dark rock far from both starts, dirt at the starts, rock and gravel between.
                float outside = Mathf.Min(new Vector2(x - sax, z - saz).Length(),
                                          new Vector2(x - sbx, z - sbz).Length());
                // Equals startDist. At 24.5 the blend is 0.5, and from 32 out it is pure dark
                // rock.
                if (outside > 24.5f)
                    return (DarkRockId, RockId, Mathf.SmoothStep(32f, 24.5f, outside) * 0.5f);
                if (startDist < site.StartRadius + 2f)
                    return (DirtId, RockId,
                            Mathf.SmoothStep(site.StartRadius - 2f, site.StartRadius + 2f, startDist));
                return (RockId, GravelId, Mathf.Clamp(0.20f + patches * 0.5f, 0f, 1f));
            default:
                // The lava site: lava in its channels with an ash margin, dark rock at the
                // centre, ash and sand at the starts, sand and ash elsewhere.
                float lava = LavaDistance(level, x, z);
                // The blend is pure lava deeper than 2.5 inside a channel and reaches full ash at
                // -0.5.
                if (lava < 0f)
                    return (LavaId, AshId,
                            Mathf.SmoothStep(-2.5f, -0.5f, lava));
                if (lava < 2.5f)
                    return (AshId, DarkRockId, 0.4f);
                // Dark rock fades toward ash from CenterRadius - 1 to CenterRadius + 3, capped at
                // 0.8.
                if (radius < site.CenterRadius + 3f)
                    return (DarkRockId, AshId,
                            Mathf.SmoothStep(site.CenterRadius - 1f, site.CenterRadius + 3f, radius) * 0.8f);
                if (startDist < site.StartRadius + 2f)
                    return (AshId, SandId,
                            Mathf.SmoothStep(site.StartRadius - 2f, site.StartRadius + 2f, startDist));
                // Steep ground pushes the mix toward ash by up to 0.3.
                return (SandId, AshId,
                        Mathf.Clamp(patches * 0.7f + cliff * 0.3f, 0f, 1f));
        }
    }

    /// <summary>
    /// Uses the same level, variant and patch noise as Choose, so minimap colour follows the
    /// painted ground.
    /// </summary>
    public static Color MapColor(float x, float z, float height, float slope)
    {
        int level = GameSession.MapLevel;
        var site = GuildArenaSite.For(level);
        int variant = GuildArenaSite.Variant(level);
        float patches = Mathf.SmoothStep(-0.3f, 0.5f, Patches.GetNoise2D(x, z));
        Color floor;
        switch (variant)
        {
            case 1: floor = new Color(0.55f, 0.52f, 0.46f).Lerp(new Color(0.42f, 0.40f, 0.36f), patches * 0.6f); break;
            case 2: floor = new Color(0.30f, 0.48f, 0.20f).Lerp(new Color(0.45f, 0.40f, 0.26f), patches * 0.5f); break;
            case 4: floor = new Color(0.60f, 0.54f, 0.42f).Lerp(new Color(0.46f, 0.40f, 0.32f), patches * 0.5f); break;
            case 5: floor = new Color(0.50f, 0.52f, 0.56f).Lerp(new Color(0.38f, 0.40f, 0.44f), patches * 0.5f); break;
            default: floor = new Color(0.66f, 0.55f, 0.40f).Lerp(new Color(0.42f, 0.38f, 0.36f), patches * 0.5f); break;
        }
        var colour = floor;
        var pos = new Vector2(x, z);
        // Only the running lava itself is marked.
        float lavaDist = LavaDistance(level, x, z);
        // Lava is marked only for variant 3; other variants never tint it.
        if (variant == 3 && lavaDist < 0f)
            colour = new Color(0.95f, 0.35f, 0.10f);
        var (sax, saz) = GuildArenaSite.StartPoint(level, 0);
        var (sbx, sbz) = GuildArenaSite.StartPoint(level, 1);
        if (pos.Length() < site.CenterRadius)
            colour = colour.Lerp(new Color(1.0f, 0.85f, 0.40f), 0.45f);
        // Because of the else, start A's blue wins where the two start circles overlap.
        if (new Vector2(x - sax, z - saz).Length() < site.StartRadius)
            colour = colour.Lerp(new Color(0.30f, 0.55f, 1.0f), 0.5f);
        else if (new Vector2(x - sbx, z - sbz).Length() < site.StartRadius)
            colour = colour.Lerp(new Color(1.0f, 0.35f, 0.30f), 0.5f);
        // Slopes from 0.5 to 0.9 pull the colour up to 80% toward grey.
        return colour.Lerp(new Color(0.4f, 0.38f, 0.36f), Mathf.SmoothStep(0.5f, 0.9f, slope) * 0.8f);
    }
}
