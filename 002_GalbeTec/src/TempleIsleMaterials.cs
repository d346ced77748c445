using Godot;

/// <summary>
/// Temple Isle's stones, tinted from the settlement's per-kingdom
/// town materials: one wall colour per terrace, floors, trims, lacquer,
/// statues and fire.
/// </summary>
internal sealed class TempleIsleMaterials
{
    /// <summary>One wall stone per terrace.</summary>
    public StandardMaterial3D[] TerraceWalls { get; }

    /// <summary>One floor per terrace; the second terrace has none.</summary>
    public StandardMaterial3D[] TerraceFloors { get; }

    /// <summary>The isles' walls, the same stone as the first terrace's.</summary>
    public StandardMaterial3D IsleWall { get; }

    /// <summary>A cool, mossed stone.</summary>
    public StandardMaterial3D WildWall { get; }

    public StandardMaterial3D Cap { get; }

    /// <summary>The town's stone, tinted as paving.</summary>
    public StandardMaterial3D Paving { get; }

    /// <summary>The town's gravel, tinted.</summary>
    public StandardMaterial3D Gravel { get; }

    public StandardMaterial3D Brick { get; }

    public StandardMaterial3D Step { get; }

    /// <summary>Reddish fired brick for the runners.</summary>
    public StandardMaterial3D Runner { get; }

    public StandardMaterial3D Roof { get; }

    public StandardMaterial3D Lacquer { get; }

    public StandardMaterial3D Statue { get; }

    public StandardMaterial3D Glow { get; }

    public StandardMaterial3D Flame { get; }

    public TempleIsleMaterials(KingdomId kingdom)
    {
        var town = new TownBuilder.TownMaterials(kingdom);
        var sandstone = Tint(town.Stone, new Color(0.56f, 0.58f, 0.62f));
        // The first terrace and the isles share one material, so a change to one changes both.
        TerraceWalls = new[]
        {
            sandstone,
            Tint(town.Stone, new Color(0.50f, 0.58f, 0.48f)),
            Tint(town.Stone, new Color(0.74f, 0.66f, 0.52f)),
            Tint(town.Brick, new Color(0.70f, 0.50f, 0.46f)),
            Tint(town.Stone, new Color(0.72f, 0.72f, 0.74f)),
        };
        Paving = Tint(town.Stone, new Color(0.52f, 0.50f, 0.47f));
        Gravel = Tint(town.Gravel, new Color(0.47f, 0.44f, 0.39f));
        Brick = Tint(town.Brick, new Color(0.74f, 0.6f, 0.54f));
        // The second entry is null, so callers must check for it before use.
        TerraceFloors = new[] { Gravel, null, Tint(town.Stone, new Color(0.70f, 0.64f, 0.52f)), Brick,
            Tint(town.Stone, new Color(0.68f, 0.68f, 0.70f)) };
        IsleWall = sandstone;
        WildWall = Tint(town.Stone, new Color(0.50f, 0.54f, 0.50f));
        Cap = Tint(town.StoneDark, new Color(0.40f, 0.41f, 0.45f));
        Step = Tint(town.Stone, new Color(0.60f, 0.6f, 0.62f));
        Runner = Tint(town.Brick, new Color(0.62f, 0.34f, 0.26f));
        Roof = Tint(town.Roof, new Color(0.24f, 0.36f, 0.40f));
        Lacquer = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.50f, 0.12f, 0.09f),
            Roughness = 0.8f,
        };
        Statue = Tint(town.Gravel, new Color(0.50f, 0.50f, 0.52f));
        Glow = new StandardMaterial3D
        {
            AlbedoColor = new Color(1.0f, 0.82f, 0.50f),
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        };
        // The flame itself: a live orange glow, so brazier and lantern
        // light read apart.
        Flame = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.95f, 0.38f, 0.08f),
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        };
    }

    private static StandardMaterial3D Tint(StandardMaterial3D source, Color color)
    {
        // Each tint works on a copy, so the town's shared materials keep their own colour.
        var material = (StandardMaterial3D)source.Duplicate();
        material.AlbedoColor = color;
        return material;
    }
}
