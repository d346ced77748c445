namespace Obverio.Shared;

/// <summary>Rules and maps for the open fields above the dungeons.</summary>
public static class AdventureMaps
{
    public const int FirstLevel = 15, LastLevel = 17;
    public const float PathCell = 2f;

    /// <summary>
    /// Levels 15 to 17 are open fields, and the spider-dungeon and ice-land levels also count; any
    /// other level is not an adventure map.
    /// </summary>
    public static bool Is(int level) => level >= FirstLevel && level <= LastLevel || SpiderDungeonSite.Is(level) || IceLandSite.Is(level);
    /// <summary>
    /// Half the side of the square map in world units, so a map spans from minus to plus this value
    /// on both axes.
    /// </summary>
    public static float HalfSizeOf(int level) => SpiderDungeonSite.Is(level) ? 80f : level switch
    {
        FirstLevel => 100f,
        OrcValleySite.Level => 256f,
        _ => 256f
    };
    /// <summary>
    /// Side of the heightmap in samples, chosen separately from the world size.
    /// </summary>
    public static int HeightmapSizeOf(int level) => SpiderDungeonSite.Is(level) ? 256 : level == 15 ? 256 : 512;

    /// <summary>
    /// Any level not matched here falls through to the fire-land site, so an unknown level still
    /// gets a height rather than an error.
    /// </summary>
    public static float Height(int level, float x, float z) => level switch
    {
        FirstLevel => SpiderDenSite.Height(x, z),
        20 or 21 => SpiderDungeonSite.Height(x, z),
        OrcValleySite.Level => OrcValleySite.Height(x, z),
        IceLandSite.Level => IceLandSite.Height(x, z),
        _ => FireLandSite.Height(x, z)
    };

    /// <summary>
    /// Like Height, an unmatched level is treated as fire land.
    /// </summary>
    public static bool IsWalkable(int level, float x, float z) => level switch
    {
        FirstLevel => SpiderDenSite.IsWalkable(x, z),
        20 or 21 => SpiderDungeonSite.IsWalkable(level, x, z),
        OrcValleySite.Level => OrcValleySite.IsWalkable(x, z),
        IceLandSite.Level => IceLandSite.IsWalkable(x, z),
        _ => FireLandSite.IsWalkable(x, z)
    };

    /// <summary>Whether plants may grow at a point of Orc Valley; false on every other level.</summary>
    public static bool AllowsPlants(int level, float x, float z) =>
        level == 16 && OrcValleySite.AllowsPlants(x, z);

    /// <summary>
    /// Unlike Height and IsWalkable, an unmatched level gets an empty list instead of fire land.
    /// </summary>
    public static IReadOnlyList<AdventureSpot> SpawnSpots(int level) => level switch
    {
        FirstLevel => SpiderDenSite.SpawnSpots,
        20 or 21 => SpiderDungeonSite.SpawnSpots(level),
        OrcValleySite.Level => OrcValleySite.SpawnSpots,
        FireLandSite.Level => FireLandSite.SpawnSpots,
        IceLandSite.Level => IceLandSite.SpawnSpots,
        _ => Array.Empty<AdventureSpot>()
    };

    public static IReadOnlyList<AdventurePortalSpot> Portals(int level) => level switch
    {
        FirstLevel => SpiderDenSite.Portals,
        20 or 21 => SpiderDungeonSite.Portals(level),
        OrcValleySite.Level => OrcValleySite.Portals,
        FireLandSite.Level => FireLandSite.Portals,
        IceLandSite.Level => IceLandSite.Portals,
        _ => Array.Empty<AdventurePortalSpot>()
    };

    /// <summary>Where a voyager appears coming out of portal i: a few steps from it,
    /// towards the middle.</summary>
    public static (float X, float Z) Arrival(int level, int portal)
    {
        // Throws when the portal index is out of range for the level's list.
        var p = Portals(level)[portal];
        // Distance of the portal from the map centre; the arrival point is moved along this line
        // towards the origin.
        var length = MathF.Sqrt(p.X * p.X + p.Z * p.Z);
        const float StepInside = 8f;
        // A portal at the centre has no inward direction, so the arrival point is the portal
        // itself.
        return length < 0.001f
            ? (p.X, p.Z)
            : (p.X - p.X / length * StepInside, p.Z - p.Z / length * StepInside);
    }

    /// <summary>How steep the ground is at a point, as the rise over one pace.</summary>
    public static float Slope(Func<float, float, float> height, float x, float z)
    {
        // Central difference over two units: halving it gives the rise per unit along x.
        var dX = (height(x + 1f, z) - height(x - 1f, z)) * 0.5f;
        var dZ = (height(x, z + 1f) - height(x, z - 1f)) * 0.5f;
        return MathF.Sqrt(dX * dX + dZ * dZ);
    }

    /// <summary>
    /// Holds one walkability grid per level, built the first time it is needed and shared by all
    /// threads under the lock below.
    /// </summary>
    static readonly Dictionary<int, bool[,]> WalkCache = new();

    /// <summary>The grid a route is being baked against, per thread, and the cells
    /// built from it.</summary>
    [ThreadStatic] static WalkGrid? _baked;
    /// <summary>
    /// This is thread-static because a bake on one thread must not change routes computed on
    /// another thread or the shared cache.
    /// </summary>
    [ThreadStatic] static bool[,]? _bakedNodes;

    /// <summary>
    /// Cells sit at both map edges, which is why one is added: a half-size of 100 with a 2-unit
    /// cell gives 200 / 2 + 1 = 101 cells per side.
    /// </summary>
    static int CellCount(int level) => (int)(HalfSizeOf(level) * 2f / PathCell) + 1;

    /// <summary>
    /// Index 0 lies on the left edge: with a half-size of 100, index 50 is at -100 + 50 * 2 = 0.
    /// </summary>
    static float CellCenter(int level, int index) => -HalfSizeOf(level) + index * PathCell;

    /// <summary>The cell a position rounds to.</summary>
    static (int X, int Z) CellOf(int level, float x, float z)
    {
        var count = CellCount(level);
        // Positions outside the map clamp to the edge cells, so every lookup stays inside the
        // grid.
        return (Math.Clamp((int)MathF.Round((x + HalfSizeOf(level)) / PathCell), 0, count - 1),
            Math.Clamp((int)MathF.Round((z + HalfSizeOf(level)) / PathCell), 0, count - 1));
    }

    /// <summary>Whether a point can be walked through: on walkable ground and, during a
    /// bake, standable on the baked grid.</summary>
    static bool Open(int level, float x, float z) => IsWalkable(level, x, z) && (_baked is null || _baked.CanStand(x, z));

    /// <summary>Which cells can be stood on, a cell counting only when all four of its
    /// corners are open: built against the baked grid during a bake, else cached per level.</summary>
    static bool[,] Grid(int level)
    {
        // During a bake the grid is rebuilt from the baked walk grid, and the result never goes
        // into WalkCache, so cached grids always reflect plain walkability only.
        if (_baked is not null)
        {
            if (_bakedNodes is null)
            {
                var count = CellCount(level);
                _bakedNodes = new bool[count, count];
                for (var z = 0; z < count; z++)
                for (var x = 0; x < count; x++)
                {
                    var centerX = CellCenter(level, x);
                    var centerZ = CellCenter(level, z);
                    // A cell counts only when all four corners one half-cell from its centre are
                    // open, which keeps routes clear of edges that cut through a cell.
                    _bakedNodes[x, z] = Open(level, centerX - PathCell / 2, centerZ - PathCell / 2) && Open(level, centerX + PathCell / 2, centerZ - PathCell / 2)
                        && Open(level, centerX - PathCell / 2, centerZ + PathCell / 2) && Open(level, centerX + PathCell / 2, centerZ + PathCell / 2);
                }
            }
            return _bakedNodes;
        }
        // Both the check and the build happen under the lock, so two threads can never fill the
        // same level at once.
        lock (WalkCache)
        {
            if (WalkCache.TryGetValue(level, out var cached)) return cached;
            var count = CellCount(level);
            var grid = new bool[count, count];
            for (var z = 0; z < count; z++)
            for (var x = 0; x < count; x++)
            {
                var centerX = CellCenter(level, x);
                var centerZ = CellCenter(level, z);
                grid[x, z] = IsWalkable(level, centerX - PathCell / 2, centerZ - PathCell / 2) && IsWalkable(level, centerX + PathCell / 2, centerZ - PathCell / 2)
                    && IsWalkable(level, centerX - PathCell / 2, centerZ + PathCell / 2) && IsWalkable(level, centerX + PathCell / 2, centerZ + PathCell / 2);
            }
            WalkCache[level] = grid;
            return grid;
        }
    }

    /// <summary>The nearest standable cell to a position, searched in growing squares
    /// around its own cell; the position's own cell when none is near.</summary>
    static (int X, int Z) OpenCellNear(int level, float x, float z)
    {
        var grid = Grid(level);
        var cell = CellOf(level, x, z);
        var count = CellCount(level);

        // Searches squares up to radius 5, which is 10 units at a 2-unit cell. Past that it gives
        // up and returns the closed cell, and Distances then starts from or looks up a cell with
        // no route.
        for (var radius = 0; radius < 6; radius++)
        {
            var best = (X: -1, Z: -1);
            var bestDistance = float.MaxValue;
            for (var dZ = -radius; dZ <= radius; dZ++)
            for (var dX = -radius; dX <= radius; dX++)
            {
                var candidate = (X: cell.X + dX, Z: cell.Z + dZ);
                if (candidate.X < 0 || candidate.Z < 0 || candidate.X >= count || candidate.Z >= count) continue;
                if (!grid[candidate.X, candidate.Z]) continue;
                var deltaX = CellCenter(level, candidate.X) - x;
                var deltaZ = CellCenter(level, candidate.Z) - z;
                var distance = deltaX * deltaX + deltaZ * deltaZ;
                // Among the open cells in a ring, the one nearest the exact position wins, not the
                // first one found.
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = candidate;
            }
            if (best.X >= 0) return best;
        }

        return cell;
    }

    /// <summary>
    /// Dijkstra over 8-connected cells, giving the distance from start in world units to every
    /// cell, with float.MaxValue for cells that cannot be reached.
    /// </summary>
    static float[,] Distances(int level, (int X, int Z) start, out (int X, int Z)[,] previous)
    {
        var grid = Grid(level);
        var count = CellCount(level);
        var distance = new float[count, count];
        previous = new (int X, int Z)[count, count];
        for (var z = 0; z < count; z++)
        for (var x = 0; x < count; x++)
        {
            distance[x, z] = float.MaxValue;
            previous[x, z] = (-1, -1);
        }
        var queue = new PriorityQueue<(int X, int Z), float>();
        distance[start.X, start.Z] = 0f;
        queue.Enqueue(start, 0f);
        while (queue.TryDequeue(out var current, out var queuedDistance))
        {
            // Stale queue entries are skipped, because the queue keeps older and worse priorities
            // for cells that were relaxed again.
            if (queuedDistance > distance[current.X, current.Z]) continue;
            for (var dZ = -1; dZ <= 1; dZ++)
            for (var dX = -1; dX <= 1; dX++)
            {
                if (dX == 0 && dZ == 0) continue;
                var next = (X: current.X + dX, Z: current.Z + dZ);
                if (next.X < 0 || next.Z < 0 || next.X >= count || next.Z >= count || !grid[next.X, next.Z]) continue;
                // A diagonal step needs both orthogonal neighbours to be open, so a route never
                // cuts across a blocked corner.
                if (dX != 0 && dZ != 0 && (!grid[current.X + dX, current.Z] || !grid[current.X, current.Z + dZ])) continue;
                // A diagonal step costs √2 times the cell size: 2.83 units against 2 units for a
                // straight step.
                var cost = queuedDistance + (dX != 0 && dZ != 0 ? 1.4142135f : 1f) * PathCell;
                if (cost >= distance[next.X, next.Z]) continue;
                distance[next.X, next.Z] = cost;
                previous[next.X, next.Z] = current;
                queue.Enqueue(next, cost);
            }
        }
        return distance;
    }

    /// <summary>How long the route between two points is over standable cells, or -1
    /// when there is none.</summary>
    public static float PathLength(int level, (float X, float Z) from, (float X, float Z) to)
    {
        // Both ends snap to nearby open cells, so the length is measured between cell centres and
        // not the exact points.
        var end = OpenCellNear(level, to.X, to.Z);
        var distances = Distances(level, OpenCellNear(level, from.X, from.Z), out _);
        var length = distances[end.X, end.Z];
        return length == float.MaxValue ? -1f : length;
    }

    /// <summary>Whether a route exists at all; <see cref="PathLength"/> for how far it is.</summary>
    public static bool Connected(int level, (float X, float Z) from, (float X, float Z) to) => PathLength(level, from, to) >= 0f;

    /// <summary>Every target no route leads to from the starting point.</summary>
    public static List<(float X, float Z)> Unreachable(int level, (float X, float Z) from,
        IEnumerable<(float X, float Z)> targets)
    {
        // Runs the search once from the start and reuses it for every target.
        var distances = Distances(level, OpenCellNear(level, from.X, from.Z), out _);
        var missed = new List<(float X, float Z)>();
        foreach (var target in targets)
        {
            var cell = OpenCellNear(level, target.X, target.Z);
            if (distances[cell.X, cell.Z] == float.MaxValue) missed.Add(target);
        }
        return missed;
    }

    /// <summary>The cell centres along the shortest route between two points, empty when
    /// there is none.</summary>
    public static List<(float X, float Z)> PathBetween(int level, (float X, float Z) from,
        (float X, float Z) to)
    {
        var end = OpenCellNear(level, to.X, to.Z);
        var distances = Distances(level, OpenCellNear(level, from.X, from.Z), out var previous);
        var path = new List<(float X, float Z)>();
        // When there is no route the list comes back empty; the walk below would otherwise start
        // from an unreached cell.
        if (distances[end.X, end.Z] == float.MaxValue) return path;
        // The start cell keeps the previous value (-1, -1), which ends the walk back from the end
        // cell.
        for (var current = end; current.X >= 0; current = previous[current.X, current.Z])
            path.Add((CellCenter(level, current.X), CellCenter(level, current.Z)));
        path.Reverse();
        return path;
    }

    /// <summary>A stitched-together route through the targets in the order given.</summary>
    public static List<(float X, float Z)> RouteThrough(int level,
        IReadOnlyList<(float X, float Z)> waypoints)
    {
        var route = new List<(float X, float Z)>();
        for (var i = 1; i < waypoints.Count; i++)
        {
            var leg = PathBetween(level, waypoints[i - 1], waypoints[i]);
            // After the first leg the shared joining cell is skipped so it is not added twice. A
            // leg with no route adds nothing, and the route just continues from the next leg.
            for (var j = route.Count == 0 ? 0 : 1; j < leg.Count; j++) route.Add(leg[j]);
        }
        return route;
    }

    /// <summary>The route through a level's waypoints.</summary>
    public static List<(float X, float Z)> Route(int level) => RouteThrough(level, Waypoints(level));

    /// <summary>The route through a level's waypoints, walked only where the baked grid
    /// can also be stood on.</summary>
    public static List<(float X, float Z)> RouteOnGrid(int level, WalkGrid baked)
    {
        // The baked grid applies only to this thread and is always cleared in finally, even when
        // routing throws. A stale _bakedNodes would be reused by the next bake.
        _baked = baked;
        _bakedNodes = null;
        try
        {
            return RouteThrough(level, Waypoints(level));
        }
        finally
        {
            _baked = null;
            _bakedNodes = null;
        }
    }

    static List<(float X, float Z)> Waypoints(int level) => level switch
    {
        FirstLevel => SpiderDenSite.RouteWaypoints(),
        20 or 21 => SpiderDungeonSite.RouteWaypoints(level),
        OrcValleySite.Level => OrcValleySite.RouteWaypoints(),
        IceLandSite.Level => IceLandSite.RouteWaypoints(),
        _ => FireLandSite.RouteWaypoints()
    };

    /// <remarks>Below <paramref name="from"/> reads as 0, above <paramref name="to"/> as
    /// 1, with a smooth blend between.</remarks>
    internal static float Smooth(float from, float to, float value)
    {
        // When from equals to, the division does not give a number the clamp can handle, so
        // callers must pass distinct bounds.
        var t = Math.Clamp((value - from) / (to - from), 0f, 1f);
        return t * t * (3 - 2 * t);
    }

    internal static float Lerp(float a, float b, float t) => a + (b - a) * t;

    internal static float SegmentDistance(float x, float z, float ax, float az, float bx, float bz, out float along)
    {
        // Coincident endpoints are a zero-length segment.
        var deltaX = bx - ax;
        var deltaZ = bz - az;
        var lengthSq = deltaX * deltaX + deltaZ * deltaZ;
        // along is the 0-to-1 position of the nearest point on the segment; a zero-length segment
        // measures to its first endpoint.
        along = lengthSq < 1e-6f ? 0f : Math.Clamp(((x - ax) * deltaX + (z - az) * deltaZ) / lengthSq, 0f, 1f);
        var nearestX = ax + deltaX * along;
        var nearestZ = az + deltaZ * along;
        var offX = nearestX - x;
        var offZ = nearestZ - z;
        return MathF.Sqrt(offX * offX + offZ * offZ);
    }

    internal static float PolylineDistance(float x, float z, (float X, float Z)[] line)
    {
        // A line with fewer than two points has no segment, and the result is float.MaxValue.
        var best = float.MaxValue;
        for (var i = 1; i < line.Length; i++)
            best = MathF.Min(best, SegmentDistance(x, z, line[i - 1].X, line[i - 1].Z, line[i].X, line[i].Z, out _));
        return best;
    }

    internal static float Dist(float x, float z, float ox, float oz)
    {
        var deltaX = x - ox;
        var deltaZ = z - oz;
        return MathF.Sqrt(deltaX * deltaX + deltaZ * deltaZ);
    }
}
