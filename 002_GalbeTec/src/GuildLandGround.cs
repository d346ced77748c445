/*
 * Sets up and paints the ground of the guild land and colors its map. AddTextures puts the sand
 * texture in slot 3, which Paint uses, so it must run before painted sand can show. Paint visits
 * each one-unit cell within 256 of the origin and writes texture ids only where it chooses a
 * texture; skipped cells keep automatic texturing. MapColor derives a color per point from height,
 * slope, clearings and the plot and center positions, and it shares the Patches noise with Paint.
 */
using Godot;

/// <summary>Der Boden des Zunftlandes: Sandstrand am Wasser (Layer 3), Erde auf Grundstücken, Plätzen und Lichtungen; Wege und Steilhänge bleiben automatisch. <see cref="MapColor"/> liefert die passende Kartenfarbe.</summary>
public static class GuildLandGround
{
    /// <summary>
    /// Sand texture slot, shared by AddTextures and Paint.
    /// </summary>
    private const int SandId = 3;
    /// <summary>
    /// Cells run from −256 to 255 on both axes, 512 × 512 in all.
    /// </summary>
    private const int PaintHalf = 256;
    /// <summary>
    /// The fixed seed keeps the patch pattern the same on every load; GetNoise2D returns values in
    /// about −1 to 1.
    /// </summary>
    private static readonly FastNoiseLite Patches = new FastNoiseLite { Seed = 1618, NoiseType = FastNoiseLite.NoiseTypeEnum.Simplex, Frequency = 0.05f };

    public static void AddTextures(GalbeTec.Terrain3DAssets assets, KingdomId kingdom)
    {
        Color wet = kingdom switch { KingdomId.Red => new Color(0.50f, 0.41f, 0.38f), KingdomId.Blue => new Color(0.66f, 0.60f, 0.50f), _ => new Color(0.62f, 0.54f, 0.40f) };
        assets.SetTextureAsset(SandId, TerrainBuilder.CreateTexture("Sand", "res://assets/terrain/stylized_sand_alb_ht.png", "res://assets/terrain/stylized_sand_nrm_rgh.png", wet, 0.10f));
    }

    public static void Paint(GalbeTec.Terrain3D terrain, KingdomId kingdom, int dirtId, int grassId)
    {
        GalbeTec.Terrain3DData data = terrain.Data;
        for (int z = -PaintHalf; z < PaintHalf; z++)
            for (int x = -PaintHalf; x < PaintHalf; x++)
            {
                float px = x + 0.5f;
                float pz = z + 0.5f;
                if (!GuildLandSite.InsideBounds(px, pz)) continue;
                // Cells within 3 of a path stay automatic.
                if (GuildLandSite.PathDistance(kingdom, px, pz) < 3f) continue;
                float height = GuildLandSite.Height(kingdom, px, pz);
                float noise = Patches.GetNoise2D(px, pz);
                var position = new Vector3(x, 0, z);
                float edge = PlotEdge(kingdom, px, pz);
                // Inside a plot or the center, the base is dirt with a blend of 0.12 ± 0.12,
                // clamped to 0–0.24; this runs before the slope check, so steep plot ground is
                // painted too.
                if (edge < 0f)
                {
                    Set(data, position, dirtId, grassId, Mathf.Clamp(0.12f + noise * 0.12f, 0f, 1f));
                    continue;
                }
                if (GuildLandSite.Slope(kingdom, px, pz) > 0.45f) continue;
                // shore is 1 below height 1.7 and falls to 0 near 3.1, with that upper bound moved
                // by ±0.5 by the noise; height 2.4 with noise 0 gives 0.5, so sand with a blend of
                // 0.5.
                float shore = 1f - Mathf.SmoothStep(1.7f, 3.1f + noise * 0.5f, height); // am Meer oberhalb der Wasserlinie
                if (shore > 0.05f) { Set(data, position, SandId, grassId, 1f - shore); continue; }
                float feld = GuildLandSite.ClearingAmount(kingdom, px, pz) * (0.55f + noise * 0.20f); // Lichtungen
                // For Red, the dirt weight never drops below 0.30 + noise × 0.30, which lies
                // between 0 and 0.6.
                if (kingdom == KingdomId.Red) feld = Mathf.Max(feld, 0.30f + noise * 0.30f); // überall durchsetzt mit Erde
                // The blend is 1 − feld, so more dirt weight gives a lower blend.
                if (feld > 0.06f) Set(data, position, dirtId, grassId, Mathf.Clamp(1f - feld, 0f, 1f));
            }
    }

    /// <summary>Kartenfarbe: Wasser, Gras (bei den Frauen trockener), Lichtungen, Strand und Fels; Mittelplatz, Pfähle und Steinringe der Grundstücke heben sich ab.</summary>
    public static Color MapColor(float x, float z, float height, float slope)
    {
        // Reads the kingdom from MapShape rather than from a parameter.
        KingdomId kingdom = MapShape.CurrentKingdom;
        if (height < GuildLandSite.WaterLevel + 0.1f)
            return new Color(0.22f, 0.40f, 0.52f).Lerp(new Color(0.16f, 0.30f, 0.44f), Mathf.Clamp((GuildLandSite.WaterLevel - height) / 3f, 0f, 1f));
        Color grass = new Color(0.30f, 0.43f, 0.20f).Lerp(new Color(0.40f, 0.52f, 0.24f), Patches.GetNoise2D(x, z) * 0.5f + 0.5f);
        if (kingdom == KingdomId.Red)
            grass = grass.Lerp(new Color(0.52f, 0.44f, 0.30f), 0.35f + Mathf.Clamp(height / 40f, 0f, 0.3f));
        Color color = grass.Lerp(new Color(0.50f, 0.50f, 0.30f), GuildLandSite.ClearingAmount(kingdom, x, z) * 0.6f);
        color = color.Lerp(new Color(0.70f, 0.62f, 0.44f), 1f - Mathf.SmoothStep(1.7f, 3.1f, height));
        color = color.Lerp(new Color(0.40f, 0.35f, 0.30f), Mathf.SmoothStep(0.5f, 1f, slope));
        (float cx, float cz) = GuildLandSite.Center(kingdom);
        float distance = new Vector2(x - cx, z - cz).Length();
        // Center and plot markers return early; the center check runs first, and where plots
        // overlap, the first plot in GuildLandSite order decides.
        if (distance < 3f) return new Color(0.40f, 0.85f, 0.40f);
        if (distance < 13f) color = color.Lerp(new Color(0.78f, 0.72f, 0.58f), 0.6f);
        foreach (GuildPlot plot in GuildLandSite.Plots(kingdom))
        {
            float d = new Vector2(x - plot.X, z - plot.Z).Length();
            if (d < 2.6f) return new Color(0.97f, 0.95f, 0.85f);
            if (Mathf.Abs(d - plot.Radius) < 0.9f) return new Color(0.88f, 0.82f, 0.62f);
        }
        return color;
    }

    private static void Set(GalbeTec.Terrain3DData data, Vector3 position, int baseId, int overlayId, float blend)
    {
        // Automatic texturing is switched off for the cell so that the ids set below apply.
        data.SetControlAuto(position, false);
        data.SetControlBaseId(position, baseId);
        data.SetControlOverlayId(position, overlayId);
        data.SetControlBlend(position, blend);
    }

    /// <summary>Abstand zum Rand des nächsten Grundstücks oder des Mittelplatzes; negativ innerhalb.</summary>
    private static float PlotEdge(KingdomId kingdom, float x, float z)
    {
        (float cx, float cz) = GuildLandSite.Center(kingdom);
        // Signed distance that is negative inside the 13-unit center disc or any plot circle; a
        // point 5 from the center gives −8.
        float edge = new Vector2(x - cx, z - cz).Length() - 13f;
        foreach (GuildPlot plot in GuildLandSite.Plots(kingdom)) edge = Mathf.Min(edge, new Vector2(x - plot.X, z - plot.Z).Length() - plot.Radius);
        return edge;
    }
}
