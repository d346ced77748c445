/*
 * Assigns this map's terrain texture slots, paints each control cell's base texture, overlay
 * texture and blend from the site's shape field, and colours the overview map by similar rules.
 * Paint samples the height field once into a grid and derives slope from it. It then hands each
 * cell to Choose, which walks a fixed precedence: sea shore, ponds and meadow path on open floor,
 * then ledges, then terraces, then plain floor with rock on slopes. Choose and MapColor share the
 * Patches noise, so painted ground and map colour vary in the same places.
 */
using Godot;
using GalbeTec;

/// <summary>Summit Abyss ground: texture slots and painting. Slots: 0 grass, 1 light rock,
/// 2 dirt, 3 snow, 4 ash, 5 dark rock, 6 gravel, 7 lava cracks.</summary>
public static class SummitAbyssGround
{
    private const int GrassId = 0, RockId = 1, DirtId = 2, SnowId = 3, AshId = 4,
        DarkRockId = 5, GravelId = 6, LavaId = 7;

    /// <summary>
    /// Shared by Choose and MapColor. It is sampled at 1x for patch blends, 3x for lava cracks and
    /// 6x to jitter the meadow path edge.
    /// </summary>
    private static readonly FastNoiseLite Patches = new()
    {
        Seed = 99, NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth, Frequency = 0.03f,
    };
    /// <summary>
    /// Paint covers x and z from -430 to 429, one control cell per metre, which is 860 by 860
    /// cells.
    /// </summary>
    private const int PaintHalf = 430;

    public static void AddTextures(Terrain3DAssets assets)
    {
        assets.SetTextureAsset(RockId, TerrainBuilder.CreateTexture(
            "RockLight", "res://assets/terrain/stylized_rock_alb_ht.png",
            "res://assets/terrain/stylized_rock_nrm_rgh.png", new Color(0.92f, 0.9f, 0.86f), 0.06f));
        assets.SetTextureAsset(SnowId, Texture("Snow", "snow", new Color(0.62f, 0.64f, 0.68f)));
        assets.SetTextureAsset(AshId, Texture("Ash", "ash", new Color(0.62f, 0.58f, 0.56f)));
        assets.SetTextureAsset(DarkRockId, TerrainBuilder.CreateTexture(
            "RockDark", "res://assets/terrain/stylized_rock_alb_ht.png",
            "res://assets/terrain/stylized_rock_nrm_rgh.png", new Color(0.36f, 0.31f, 0.3f), 0.06f));
        assets.SetTextureAsset(GravelId, Texture("Gravel", "gravel", new Color(0.5f, 0.48f, 0.45f)));
        // Lava reuses the ash images with a red tint above 1, so it renders brighter than the
        // source texture.
        assets.SetTextureAsset(LavaId, Texture("Lava", "ash", new Color(1.6f, 0.52f, 0.16f)));
    }

    private static GalbeTec.Terrain3DTextureAsset Texture(string name, string file, Color tint)
        => TerrainBuilder.CreateTexture(name,
            "res://assets/terrain/stylized_" + file + "_alb_ht.png",
            "res://assets/terrain/stylized_" + file + "_nrm_rgh.png", tint, 0.1f);

    /// <summary>Paints every control cell from the site field: heights are sampled once at
    /// cell centres (with a one-cell border), slope comes from central differences.</summary>
    public static void Paint(Terrain3D terrain)
    {
        // 862 samples per axis: the 860 painted cells plus one border sample on each side, so the
        // central differences below never index outside the grid. Index g maps to world g - 431 +
        // 0.5, the centre of cell g - 431, the same point Choose is given.
        const int resolution = 2 * PaintHalf + 2;
        var heights = new float[resolution, resolution];
        for (int gridZ = 0; gridZ < resolution; gridZ++)
            for (int gridX = 0; gridX < resolution; gridX++)
                heights[gridX, gridZ] = SummitAbyssSite.Height(
                    gridX - PaintHalf - 1 + 0.5f, gridZ - PaintHalf - 1 + 0.5f);

        var data = terrain.Data;
        for (int z = -PaintHalf; z < PaintHalf; z++)
        {
            for (int x = -PaintHalf; x < PaintHalf; x++)
            {
                int gx = x + PaintHalf + 1, gz = z + PaintHalf + 1;
                float height = heights[gx, gz];
                // Central difference over two samples one metre apart, halved to a rise per metre;
                // a 45-degree face gives 1.
                float slopeX = (heights[gx + 1, gz] - heights[gx - 1, gz]) * 0.5f;
                float slopeZ = (heights[gx, gz + 1] - heights[gx, gz - 1]) * 0.5f;
                var (baseId, overlayId, blend) = Choose(x + 0.5f, z + 0.5f, height,
                    Mathf.Sqrt(slopeX * slopeX + slopeZ * slopeZ));
                var position = new Vector3(x, 0f, z);
                // Auto-shading is switched off so the ids and blend chosen here are the ones
                // shown.
                data.SetControlAuto(position, false);
                data.SetControlBaseId(position, baseId);
                data.SetControlOverlayId(position, overlayId);
                data.SetControlBlend(position, blend);
            }
        }
    }

    /// <summary>One point's composition: sea shore, ponds and the meadow path on the open
    /// floor first, then ledges, then terraces, then the plain floor.</summary>
    private static (int BaseId, int OverlayId, float Blend) Choose(float x, float z, float height, float slope)
    {
        // Remaps the noise so -0.3 and below gives 0 and 0.5 and above gives 1; it varies blends
        // within each zone.
        float noise = Mathf.SmoothStep(-0.3f, 0.5f, Patches.GetNoise2D(x, z));
        var (ledge, mountain) = SummitAbyssSite.Shape(x, z);
        // 0 up to slope 0.45 and 1 from 0.85; the steep tests below (> 0.5) pass from a slope of
        // about 0.65.
        float rockOverlay = Mathf.SmoothStep(0.45f, 0.85f, slope);
        bool onPath = SummitAbyssSite.OnPath(x, z, out bool onLedge, out float index, out bool library);

        // Fallback when no zone returns early: dirt base, grass overlay, blend between 0.55 and 1
        // with the patch noise.
        int baseId = DirtId, overlayId = GrassId;
        float blend = 1f - noise * 0.45f;

        // Open floor.
        if (ledge <= 0f && mountain <= 0f)
        {
            float waterHeight = SummitAbyssSite.PondWaterHeight;
            // Shore band: sea distance above -4 and ground no higher than 0.9 m over the water
            // line.
            if (SummitAbyssSite.SeaDistance(x, z) > -4f && height < waterHeight + 0.9f)
            {
                // Gravel under the sea, dirt fading to grass up the shore.
                if (height < waterHeight)
                    return (GravelId, DirtId, Mathf.Clamp(0.35f + noise * 0.5f, 0f, 1f));
                return (DirtId, GrassId, Mathf.SmoothStep(waterHeight, waterHeight + 0.9f, height));
            }
            var hit = default(SummitAbyssSite.Pond);
            float pondD = SummitAbyssSite.PondDistance(x, z, out hit);
            // Inside a pond the blend toward gravel rises from 0 at 4 m in to 0.7 at the rim; at
            // -2 it is 0.35.
            if (pondD < 0f)
                return (DirtId, GravelId, Mathf.SmoothStep(-4f, 0f, pondD) * 0.7f);   // gravel bed band
            // A 3 m ring outside the rim fades from dirt to grass.
            if (pondD < 3f)
                return (DirtId, GrassId, Mathf.SmoothStep(0.3f, 3f, pondD));
            // Noise at six times the frequency moves the path edge by up to 0.8 m, so it does not
            // trace the distance line exactly.
            float meadow = SummitAbyssSite.MeadowPathDistance(x, z)
                + Patches.GetNoise2D(x * 6f, z * 6f) * 0.8f;
            if (meadow < 4.4f)
                return (DirtId, GrassId,
                    Mathf.Clamp(Mathf.SmoothStep(1.4f, 4.4f, meadow) + (1f - noise) * 0.15f, 0f, 1f));
        }
        // Path points on open floor that matched nothing above land here or in the terrace branch,
        // depending on onLedge.
        if (ledge > 0f || (onLedge && onPath))
        {
            float limestone = Mathf.SmoothStep(0.72f, 0.95f, ledge);
            if (rockOverlay > 0.5f)
                return (RockId, SnowId, limestone * 0.6f);
            if (onPath && !library)
            {
                // Colours climb with the ledge value: grass overlay below 0.3, rock up to 0.72,
                // snow above; dirt base below 0.45, gravel above.
                baseId = ledge < 0.45f ? DirtId : GravelId;
                overlayId = ledge < 0.72f
                    ? (ledge < 0.3f ? GrassId : RockId)
                    : SnowId;
                // Blend is the larger of the path index, ramping from 0.55 to 1, and the limestone
                // value scaled to 0.85.
                blend = Mathf.Max(
                    Mathf.SmoothStep(0.55f, 1f, index), limestone * 0.85f);
                return (baseId, overlayId, blend);
            }
            bool meadow = ledge < 0.58f;
            return (meadow ? GrassId : GravelId,
                meadow ? DirtId : SnowId,
                meadow ? noise * 0.4f : Mathf.Max(limestone, noise * 0.3f));
        }
        if (mountain > 0f || (!onLedge && onPath))
        {
            // Ash below 0.5 keeps a dirt base, with grass only where mountain is under 0.1; above
            // 0.5 it turns to ash and dark rock.
            float ash = Mathf.SmoothStep(0.15f, 0.75f, mountain);
            if (rockOverlay > 0.5f)
                return (RockId, DarkRockId, Mathf.Clamp(ash + 0.15f, 0f, 1f));
            baseId = ash < 0.5f ? DirtId : AshId;
            overlayId = ash < 0.5f
                ? mountain < 0.1f ? GrassId : AshId
                : DarkRockId;
            blend = ash < 0.5f
                ? Mathf.Clamp(ash * 1.6f + Mathf.SmoothStep(0.6f, 1f, index) * 0.3f, 0f, 1f)
                : noise * 0.5f;
            // Lava cracks split the highest terraces.
            float crack = Patches.GetNoise2D(x * 3f, z * 3f);
            // Lava only on crowns above 0.97. Blend falls from 1 at crack 0.25 to 0 at 0.45, so
            // the lava base shows fully at the strongest cracks.
            if (mountain > 0.97f && crack > 0.25f)
                return (LavaId, AshId, 1f - Mathf.SmoothStep(0.25f, 0.45f, crack));
            return (baseId, overlayId, blend);
        }
        // Plain floor: any slope above 0.45 brings rock over grass.
        if (rockOverlay > 0.01f)
            return (GrassId, RockId, rockOverlay);
        return (baseId, overlayId, blend);
    }

    /// <summary>Map colors from the region geometry: water, meadow floor, pale ledges, dark
    /// terraces, rock on slopes, paths, and a lava tint at the terrace crowns.</summary>
    public static Color MapColor(float x, float z, float height, float slope)
    {
        var color = new Color(0.36f, 0.5f, 0.24f);
        color = color.Lerp(new Color(0.46f, 0.42f, 0.28f),
            Mathf.SmoothStep(-0.3f, 0.5f, Patches.GetNoise2D(x, z)) * 0.4f);
        var (ledge, mountain) = SummitAbyssSite.Shape(x, z);
        if (ledge <= 0f && mountain <= 0f && SummitAbyssSite.InWater(x, z))
        {
            // Depth below the water line over 7 m: 3.5 m down gives 0.5, halfway to the deep blue.
            float shallow = Mathf.Clamp((SummitAbyssSite.PondWaterHeight - height) / 7f, 0f, 1f);
            color = new Color(0.33f, 0.6f, 0.72f);
            return color.Lerp(new Color(0.10f, 0.30f, 0.48f), shallow);
        }
        // Ledges pale from 0.2 and turn near-white from 0.72.
        color = color.Lerp(new Color(0.62f, 0.6f, 0.56f), Mathf.SmoothStep(0.2f, 0.6f, ledge));
        var stone = color.Lerp(new Color(0.92f, 0.93f, 0.96f), Mathf.SmoothStep(0.72f, 0.95f, ledge));
        // Terraces darken in two stages: toward brown up to mountain 0.4, then toward near-black
        // from 0.4 to 1.
        color = stone.Lerp(new Color(0.30f, 0.26f, 0.24f), Mathf.SmoothStep(0f, 0.4f, mountain));
        stone = color.Lerp(new Color(0.12f, 0.10f, 0.10f), Mathf.SmoothStep(0.4f, 1f, mountain));
        // Steep ground greys toward rock, darker the higher the mountain value.
        stone = stone.Lerp(
            new Color(0.48f, 0.46f, 0.44f) * (1f - mountain * 0.6f),
            Mathf.SmoothStep(0.5f, 0.9f, slope) * 0.8f);
        // Paths tint brown: the spiral path where its index is below 0.8, and the meadow path
        // within 1.8 m on open floor.
        if ((SummitAbyssSite.OnPath(x, z, out _, out float index, out _) && index < 0.8f)
            || (ledge <= 0f && mountain <= 0f && SummitAbyssSite.MeadowPathDistance(x, z) < 1.8f))
            stone = stone.Lerp(
                new Color(0.66f, 0.56f, 0.40f) * (1f - mountain * 0.5f), 0.55f);
        // Terrace crowns above 0.97 mix halfway to lava orange.
        return mountain > 0.97f ? stone.Lerp(new Color(0.90f, 0.35f, 0.10f), 0.5f) : stone;
    }
}
