using System;
using System.Collections.Generic;

/// <summary>A level's spatial barrier: a square or circular play area, for each dungeon.</summary>
public sealed record DungeonArea(int Level, float CenterX, float CenterZ, float HalfSize, float Radius = 0f)
{
    /// <summary>
    /// A Radius of zero or less, the default, makes the area a square of HalfSize.
    /// </summary>
    public bool Round => Radius > 0f;

    public bool Inside(float x, float z)
    {
        float dx = x - CenterX, dz = z - CenterZ;
        // Squared distances avoid a square root. Points on the edge count as inside.
        return Round ? dx * dx + dz * dz <= Radius * Radius
                     : MathF.Abs(dx) <= HalfSize && MathF.Abs(dz) <= HalfSize;
    }
}

/// <summary>The playable area of each of the game's dungeons.</summary>
public static class DungeonAreas
{
    /// <summary>Margin (m) added around the tower to form its enclosure.</summary>
    public const float TowerWallMargin = 4f;

    /// <summary>Margin (m) added around the spider den's chambers.</summary>
    public const float SpiderDenMargin = 8f;

    private static readonly Dictionary<int, DungeonArea> Areas = Build();

    public static IReadOnlyCollection<DungeonArea> All => Areas.Values;

    public static bool Is(int level) => Areas.ContainsKey(level);

    /// <summary>
    /// Null for levels that are not dungeons.
    /// </summary>
    public static DungeonArea For(int level) => Areas.TryGetValue(level, out var area) ? area : null;

    /// <summary>Builds the play area of each dungeon level.</summary>
    private static Dictionary<int, DungeonArea> Build()
    {
        // Tower levels: a round area, its radius the tower half-size plus the wall margin.
        float half = TowerSite.ArenaRadius + TowerWallMargin;
        // Tower levels 5 and 6 get half = 52, passed as both HalfSize and Radius, so they are
        // round.
        return new Dictionary<int, DungeonArea>
        {
            [5] = new(5, 0f, 0f, half, half),
            [6] = new(6, 0f, 0f, half, half),
            [15] = SpiderDen(),
            [20] = SpiderDungeon(20),
            [21] = SpiderDungeon(21),
        };
    }

    /// Both the centre and the half-size come from the site's own frame.
    private static DungeonArea SpiderDungeon(int level)
    {
        var (x, z, half) = SpiderDungeonSite.Frame(level);
        return new DungeonArea(level, x, z, half);
    }

    private static DungeonArea SpiderDen()
    {
        // The content's own footprint: the bounding box of the chambers.
        float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
        foreach (var chamber in SpiderDenSite.Chambers)
        {
            minX = MathF.Min(minX, chamber.X - chamber.R);
            maxX = MathF.Max(maxX, chamber.X + chamber.R);
            minZ = MathF.Min(minZ, chamber.Z - chamber.R);
            maxZ = MathF.Max(maxZ, chamber.Z + chamber.R);
        }

        // A square around that content, capped at 100 and clamped so it stays within ±100.
        float half = MathF.Min(100f,
                    MathF.Max(maxX - minX, maxZ - minZ) * 0.5f + SpiderDenMargin);
        // Example: chambers spanning 60 by 40 give half 38 and a centre clamped to ±62. At the cap
        // of 100 the centre is forced to 0.
        float x = Math.Clamp((minX + maxX) * 0.5f, -100f + half, 100f - half);
        float z = Math.Clamp((minZ + maxZ) * 0.5f, -100f + half, 100f - half);
        return new DungeonArea(15, x, z, half);
    }
}
