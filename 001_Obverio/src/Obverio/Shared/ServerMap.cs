namespace Obverio.Shared;

// The world walls and safe circles for the game loop and the monster wander.
public sealed class ServerMap
{
    readonly WalkGrid? _grid;
    public const float TownSpawnZ = 22f;

    public ServerMap(float radius, float safeRadius, WalkGrid? grid = null)
    {
        Radius = radius;
        SafeRadius = safeRadius;
        _grid = grid;
    }

    public float Radius { get; }
    public float SafeRadius { get; }
    public bool HasGrid => _grid != null;
    public WalkGrid? Grid => _grid;
    public List<(float x, float z, float r)> SafeCircles { get; } = new();

    // The walkable grid, or anywhere when there is no grid.
    public bool CanWalk(float x, float z)
        => _grid == null || _grid.CanMonsterWalk(x, z);

    // Where someone may end a move (login, respawn).
    public bool CanStand(float x, float z)
        => _grid == null || _grid.CanStand(x, z);

    // Whether the line from one point to another stays on walkable ground.
    public bool CanPass(float fromX, float fromZ, float toX, float toZ)
        => MovePath.IsClear(_grid, fromX, fromZ, toX, toZ);

    /// <summary>
    /// With a grid, its bounds decide; without one, the circle of Radius around the origin.
    /// </summary>
    public bool Inside(float x, float z)
        => _grid != null ? _grid.Contains(x, z)
                         : x * x + z * z <= Radius * Radius;

    // Whether the player looks at water within six metres while standing at
    // the waterfront.
    public bool NearWater(float x, float z, float yaw)
    {
        // Without a grid, every spot counts as facing water.
        if (_grid == null) return true;
        // A straight look ahead must meet a water cell within six metres.
        float lx = -MathF.Sin(yaw), lz = -MathF.Cos(yaw);
        bool looking = false;
        // 11 samples, every half metre from 1 to 6 metres, along the same forward direction as
        // MeleeHitbox.
        for (float d = 1f; d <= 6f && !looking; d += 0.5f)
            looking = _grid.At(x + lx * d, z + lz * d) == WalkCell.Water;
        if (!looking) return false;
        // And the ground around these feet must be waterfront.
        for (float ox = -4f; ox <= 4f; ox++)
            for (float oz = -4f; oz <= 4f; oz++)
                if (ox * ox + oz * oz <= 16f && _grid.At(x + ox, z + oz) == WalkCell.Pond)
                    return true;
        return false;
    }

    // The spot monsters are counted and spawned around: the first clear
    // ground in a square spiral around the town.
    public (float x, float z) FindSpawn()
    {
        if (_grid == null) return (0f, 0f);
        // Rings 2 metres apart, up to 60 metres from (0, TownSpawnZ). Only the border cells of
        // each square ring are tested, so nearer ground wins. (0, 0) is returned when nothing is
        // found.
        for (int ring = 0; ring <= 30; ring++)
            for (int gx = -ring; gx <= ring; gx++)
                for (int gz = -ring; gz <= ring; gz++)
                {
                    if (Math.Max(Math.Abs(gx), Math.Abs(gz)) != ring) continue;
                    float x = gx * 2f, z = TownSpawnZ + gz * 2f;
                    if (Inside(x, z) && _grid.CanMonsterWalk(x, z)) return (x, z);
                }
        return (0f, 0f);
    }

    // Set by the server while the temple ground counts as safe.
    public bool TempleSafe { get; set; }

    // Where monsters may not come close: the safe zones plus a margin.
    public bool NearSafeZone(float x, float z, float margin)
    {
        // A SafeRadius of 0 or below switches off the central circle. The temple counts through
        // InSafeZone but gets no margin.
        if (InSafeZone(x, z) || (SafeRadius > 0
            && x * x + z * z <= (SafeRadius + margin) * (SafeRadius + margin)))
            return true;
        foreach (var (cx, cz, r) in SafeCircles)
        {
            float dx = x - cx, dz = z - cz;
            if (dx * dx + dz * dz <= (r + margin) * (r + margin)) return true;
        }
        return false;
    }

    public bool InSafeZone(float x, float z)
    {
        if ((SafeRadius > 0 && x * x + z * z <= SafeRadius * SafeRadius)
            || TempleSafe && (TempleSite.Contains(x, z) || TempleSite.ContainsIsland(x, z)))
            return true;
        foreach (var (cx, cz, r) in SafeCircles)
        {
            float dx = x - cx, dz = z - cz;
            if (dx * dx + dz * dz <= r * r) return true;
        }
        return false;
    }
}

/// <summary>
/// Walk-grid cell kinds as the bake writes them near water: below the waterline a cell is blocked
/// (water), on the shore it is walkable by players only (the pond's edge).
/// </summary>
public static class WalkCell
{
    /// <summary>
    /// These alias WalkGrid's values, so the bake must write exactly those bytes.
    /// </summary>
    public const byte Water = WalkGrid.Blocked;
    public const byte Pond = WalkGrid.PlayerOnly;
}
