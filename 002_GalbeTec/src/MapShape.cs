/*
 * Holds one cached description of the current level's ground and answers per-point questions about
 * it. Use picks a layout from the kingdom and the clamped map level, Catmull-Rom samples its
 * paths, rivers and ridges at about one metre, and stamps each set into a 512 by 512 grid of
 * one-metre cells holding the capped distance to the nearest sample. The query methods then read
 * those grids in constant time, adding analytic terms for lakes, bumps, portals, the town square
 * and the level-1 temple. All cached state is static and unset until Use runs, so Use must come
 * before any query. ArrivalPosition alone builds its own layout and leaves the cache untouched.
 */
using System;
using System.Collections.Generic;
using Obverio.Shared;
using Godot;

/// <summary>
/// The shape of the current level's ground, shared by every system that must
/// agree about it: the terrain, the grass, the trees.
///
/// Built from explicit data (a set of paths and a scatter of lakes) rather
/// than noise, for the same reason the levels themselves are explicit: we
/// decide exactly where each kingdom's own water sits.  A grid is precomputed
/// so per-point queries stay O(1) no matter how many paths there are.
/// </summary>
public static class MapShape
{
    /// <summary>
    /// Half the width of the square the distance grids cover: world x and z from -256 to +256 map
    /// onto grid cells 0 to 511, and anything beyond reads each query's fallback value. It is also
    /// the default half of WorldSize.
    /// </summary>
    public const float HalfSize = 256f;
    /// <summary>
    /// Use and ArrivalPosition clamp levels into 1..22, so a level of 0 or below gets the kingdom's
    /// level 1 and anything above 22 gets level 22.
    /// </summary>
    public const int MaxLevel = 22;

    // A flat plateau there; below this it is land, above it rock again.
    public const float TownHeight = 15f;
    // On the portal plateaus: enough to read as raised ground against the
    // terrain below, and that is all they are.
    public const float PortalHeight = 3.5f;
    public const float PortalFlatRadius = 13f;
    public const float TownWallHalf = 46f;  // half the wall square
    public const float PlazaHalf = 25f;
    /// <summary>
    /// 58 metres, which is twelve metres of flat ground outside the 46-metre wall half; Level2 also
    /// uses it as the radius of its central bump.
    /// </summary>
    public const float TownFlatHalf = TownWallHalf + 12f; // the town's own plateau
    // Beyond these distances from everything, the terrain is free to rise
    // toward a mountain edge; within them the two ideas fight, which is what
    // turned the old lakes into steep conical banks.
    public const float MaxPathDistance = 24f;
    /// <summary>
    /// Also the cap stored in the river grid, and the z offset of the fallback arrival point when a
    /// level has no portals.
    /// </summary>
    public const float MaxWaterDistance = 30f;
    /// <summary>
    /// The ridge grid stores distances up to 44, where RidgeInfluence's exp(-(44/20)^2) is about
    /// 0.008, so a capped cell contributes almost nothing.
    /// </summary>
    public const float MaxRidgeDistance = 44f; // 30 + 1.5 falloff widths
    // A river is a channel: flat floor across this distance, then the banks.
    public const float RiverBedHalfWidth = 4f;

    /// <summary>
    /// 512 cells of one metre each per side, matching 2 × HalfSize; each grid is 262,144 floats and
    /// is rebuilt whenever Use sees a new kingdom or level.
    /// </summary>
    private const int GridSize = 512;
    /// <summary>
    /// Target gap between path samples. Because Sample rounds segment counts up, actual gaps are at
    /// most this, which lets TryPointOnPath treat a sample index as roughly a metre of arc length.
    /// </summary>
    private const float SampleSpacing = 1f;
    // An arrival stands this far from its portal, on the town's side.
    private const float ArrivalDistance = 8f;

    /// <summary>
    /// Centre of the town square and the point every arrival steps toward; layouts also use it as a
    /// waypoint so their roads pass through the middle.
    /// </summary>
    public static readonly Vector2 Town = Vector2.Zero;

    // ---------------------------------------------------------------------

    public static float WorldSize =>
        SummitAbyssSite.Is(GameSession.MapLevel) ? 800f
        : GuildArenaSite.Is(GameSession.MapLevel) ? 2f * GuildArenaSite.HalfSizeOf(GameSession.MapLevel)
        : AdventureMaps.Is(GameSession.MapLevel) ? 2f * AdventureMaps.HalfSizeOf(GameSession.MapLevel)
        : 2f * HalfSize;

    /// The layout of a kingdom's version of a level.
    private static Layout Build(KingdomId kingdom, int level)
    {
        // Levels 10 to 14 are arenas, and 15 to 17 and 20 to 22 are adventure maps. Level 1, and
        // any level no arm matches, gets the kingdom's own level-1 layout, with any kingdom other
        // than Red or Blue getting Yellow's. Each call allocates a new Layout, so code that wants
        // the current one goes through Use's cache.
        return level switch
        {
            2 => Level2(kingdom), 3 => Level3(), 4 => Level4(), 5 => Level5(),
            6 => Level6(), 7 => Level7(), 8 => Level8(kingdom),
            9 => Level9(),
            >= 10 and <= 14 => LevelArena(level),
            >= 15 and <= 17 => LevelAdventure(level),
            18 => LevelGuildLand(kingdom),
            19 => Level19(),
            >= 20 and <= 22 => LevelAdventure(level),
            _ => kingdom switch
            {
                KingdomId.Red => Red1(),
                KingdomId.Blue => Blue1(),
                _ => Yellow1(),
            },
        };
    }

    /// <summary>
    /// Shared by Yellow1 and Red1. Both polylines start at the town centre and end on the corners
    /// where Portals1 stands, (-170,-170) and (-170,170).
    /// </summary>
    private static readonly Vector2[] PathNorthWest =
    {
        new(0,0), new(-30,-20), new(-65,-38), new(-92,-72),
        new(-104,-106), new(-136,-130), new(-170,-170),
    };
    private static readonly Vector2[] PathSouthWest =
    {
        new(0,0), new(-30,20), new(-62,38), new(-88,70),
        new(-104,112), new(-138,146), new(-170,170),
    };
    /// <summary>
    /// Arguments after the position follow FromShared's order, target level then target portal. The
    /// (-170,-170) portal leads to level 2 portal 0, and the (-170,170) one leads to level 16
    /// portal 0.
    /// </summary>
    private static readonly PortalInfo[] Portals1 =
    {
        new(new Vector2(-170,-170), 2, 0),
        new(new Vector2(-170, 170), 16, 0),
    };

    /// <summary>
    /// Built once at type load, each an arc of points at a fixed terrace distance. For example,
    /// TerracePathHigh spreads 14 points from -165° to 15°, about 13.85° apart.
    /// </summary>
    private static readonly Vector2[] TerracePathHigh = TerracePath(84f, -165f, 15f, 14);
    private static readonly Vector2[] TerracePathRidge = TerracePath(158f, -128f, -20f, 12);
    private static readonly Vector2[] TerracePathMid = TerracePath(109f, -170f, -10f, 14);
    private static readonly Vector2[] TerracePathValley = TerracePath(134f, -150f, -30f, 12);
    /// <summary>
    /// Seven-point zig-zags (six legs) whose distance climbs 8 metres per point from 86 to 134
    /// while the angle alternates between the two given values.
    /// </summary>
    private static readonly Vector2[] SerpentineWest = Serpentine(86f, 134f, -135f, -110f, 6);
    private static readonly Vector2[] SerpentineEast = Serpentine(86f, 134f, -60f, -40f, 6);

    /// <summary>
    /// Kingdom and clamped level the cached layout and grids were built for; it stays null until
    /// the first Use, so the first call always builds.
    /// </summary>
    private static (KingdomId Kingdom, int Level)? _key;
    /// <summary>
    /// Assigned only in Use, like the fields below, so Use must run before any property or query
    /// reads them.
    /// </summary>
    private static Layout _layout = null!;

    /// <summary>
    /// Yellow before the first Use.
    /// </summary>
    public static KingdomId CurrentKingdom => _key?.Kingdom ?? KingdomId.Yellow;
    /// <summary>
    /// Sampled road polylines in the same order as the layout's Paths, so a path index means the
    /// same thing to TryPointOnPath as to the layout data.
    /// </summary>
    private static List<Vector2[]> _paths = null!;
    /// <summary>
    /// Each grid is row-major (z * GridSize + x) and holds the distance from a cell centre to the
    /// nearest sample of its kind, capped at that kind's reach.
    /// </summary>
    private static float[] _pathGrid = null!;
    private static float[] _riverGrid = null!;
    private static float[] _ridgeGrid = null!;

    /// Called before anything reads the shape; cheap when nothing changed.
    public static void Use(KingdomId kingdom)
    {
        // The cache key uses the clamped level, so two out-of-range levels that clamp to the same
        // value share one build.
        int level = Mathf.Clamp(GameSession.MapLevel, 1, MaxLevel);
        // Nullable tuple equality is false while _key is null and true only when both kingdom and
        // level match, so a repeat call costs one comparison.
        if (_key == (kingdom, level)) return;
        _key = (kingdom, level);
        // The layout must be assigned first because every later step reads it. Paths are kept as
        // sampled lists for TryPointOnPath, while rivers and ridges survive only as grids.
        _layout = Build(kingdom, level);
        _paths = new List<Vector2[]>();
        foreach (Vector2[] path in _layout.Paths) _paths.Add(Sample(path));
        // Each grid stamps every sample over a square of (2·ceil(reach)+1)² cells: 49² for paths,
        // 61² for rivers and 89² for ridges. Build time grows with the total sample count.
        _pathGrid = BuildGrid(_paths, MaxPathDistance);
        _riverGrid = BuildGrid(SampleAll(_layout.Rivers), MaxWaterDistance);
        _ridgeGrid = BuildGrid(SampleAll(_layout.Ridges), MaxRidgeDistance);
    }

    /// <summary>
    /// Samples each polyline independently. An empty input gives an empty list, and so a grid left
    /// entirely at its fill value.
    /// </summary>
    private static List<Vector2[]> SampleAll(Vector2[][] lines)
    {
        var sampled = new List<Vector2[]>();
        foreach (Vector2[] line in lines) sampled.Add(Sample(line));

        return sampled;
    }

    /// The sampled paths, kept as point lists.
    public static IReadOnlyList<Vector2[]> Paths => _paths;

    /// <summary>
    /// Pass-throughs to the cached layout, valid only after Use.
    /// </summary>
    public static IReadOnlyList<PortalInfo> Portals => _layout.Portals;
    public static bool HasTown => _layout.HasTown;
    public static float EdgeStart => _layout.EdgeStart;
    public static Vector2 QuestSpot => _layout.QuestSpot;

    /// Where a player first stands in the plaza.
    public const float TownSpawnZ = PlazaHalf - 3f;

    /// <summary>
    /// Town levels start at (0, 0, 22), three metres inside the plaza's edge. Other levels stand 8
    /// metres from portal 0 toward the town, or at (0, 0, 30) when the level has no portals.
    /// </summary>
    public static Vector3 PlayerSpawn =>
        _layout.HasTown
            ? new Vector3(Town.X, 0, TownSpawnZ)
            : ArrivalAt(_layout, 0);

    /// Where an arrival through a portal stands, or the town spawn for a
    /// negative index.
    public static Vector3 ArrivalPosition(KingdomId kingdom, int level,
        int portalIndex)
    {
        // Builds a fresh layout instead of reading the cache, so it can answer for a level other
        // than the current one without disturbing what Use built.
        Layout layout = Build(kingdom, Mathf.Clamp(level, 1, MaxLevel));

        // A negative index behaves like PlayerSpawn for that layout. A non-negative index is
        // clamped, so an index past the end lands at the last portal.
        return portalIndex < 0
            ? (layout.HasTown ? new Vector3(Town.X, 0, TownSpawnZ)
                : ArrivalAt(layout, 0))
            : ArrivalAt(layout, Mathf.Clamp(portalIndex, 0,
                layout.Portals.Length - 1));
    }

    private static Vector3 ArrivalAt(Layout layout, int portalIndex)
    {
        // No portals: a fixed point 30 metres along z from the origin.
        if (layout.Portals.Length == 0) return new Vector3(0, 0, MaxWaterDistance);

        // A step from it, towards the town.
        Vector2 p = layout.Portals[portalIndex].Position;
        // Unit vector from the portal toward the town centre. For level 1's portal at (-170,-170)
        // this is about (0.707, 0.707), so the arrival stands near (-164.3, -164.3).
        Vector2 outward = (Town - p).Normalized();
        Vector2 stand = p + outward * ArrivalDistance;

        return new Vector3(stand.X, 0, stand.Y);
    }

    /// ------------------------------------------------------------------
    /// Queries
    /// ------------------------------------------------------------------

    /// <summary>Distance to the nearest road, whatever its kind.</summary>
    public static float DistanceToPath(float x, float z)
        => Lookup(_pathGrid, x, z, MaxPathDistance);

    /// <summary>Distance to the nearest portal.</summary>
    public static float DistanceToPortal(float x, float z)
    {
        var p = new Vector2(x, z);
        // A plain linear scan over the layout's portals, measuring Euclidean distance in x and z;
        // 9999 stands when the level has no portals.
        float nearest = 9999f;
        foreach (PortalInfo portal in _layout.Portals)
            nearest = Mathf.Min(nearest, p.DistanceTo(portal.Position));

        return nearest;
    }

    /// <summary>
    /// Signed-ish distance to the nearest area where the ground should fall
    /// to water level: rivers and lakes, but deliberately not plain paths,
    /// which run their roads over otherwise-higher ground.
    /// </summary>
    public static float WaterDistance(float x, float z)
    {
        // Outside the grid the river term is 99. Inside it, points farther than 30 metres from
        // every river read 30, so beyond that only lakes and roads change the result.
        float best = Lookup(_riverGrid, x, z, 99f);

        foreach (Lake lake in _layout.Lakes)
        {
            float lx = (x - lake.Center.X) / lake.RadiusX;
            float lz = (z - lake.Center.Y) / lake.RadiusZ;
            // The offsets are scaled so the lake outline becomes the unit circle: ellipse is 0 at
            // the centre and 1 on the outline.
            float ellipse = Mathf.Sqrt(lx * lx + lz * lz);
            // Approximate distance to the lake's outline for a non-circular
            // ellipse: good enough for a falloff, which is all this is used for.
            float dist = (ellipse - 1f) * Mathf.Min(lake.RadiusX, lake.RadiusZ) + 4f;
            // Worked case for radii 22 by 15: the centre gives (0 - 1)·15 + 4 = -11, and the
            // outline gives 4. Each lake term is kept only if it beats the rivers and earlier
            // lakes.
            best = Mathf.Min(best, dist);
        }

        // A road may ride over water's own edge, but never cut a channel.
        float road = DistanceToPath(x, z);
        // Within 6 metres of a road, the result rises by five for each metre closer: 30 on the
        // centre line and 10 at four metres. A road's line therefore reads as far from water even
        // where it crosses a lake or river.
        if (road < 6f) best += (6f - road) * 5f;

        return best;
    }

    /// <summary>How strongly a point is under a mountain ridge, 0..1.</summary>
    public static float RidgeInfluence(float x, float z)
    {
        // A ridge's influence wears off over a few of its own widths.
        float normalized = Lookup(_ridgeGrid, x, z, MaxRidgeDistance) / 20f;
        // Gaussian falloff in units of 20 metres: 1 on the ridge line, about 0.37 at 20 metres and
        // about 0.02 at 40.
        return Mathf.Exp(-normalized * normalized);
    }

    /// <summary>Extra height from the bumps.</summary>
    public static float BumpHeight(float x, float z)
    {
        float height = 0f;
        foreach (Bump bump in _layout.Bumps)
        {
            float dx = (x - bump.Center.X) / bump.Radius;
            float dz = (z - bump.Center.Y) / bump.Radius;
            // A sum of Gaussian hills, so overlapping bumps add. At one radius from its centre a
            // bump gives about 37% of its height; Level2's town bump of height 15 and radius 58
            // still adds about 5.5 at 58 metres.
            height += bump.Height * Mathf.Exp(-(dx * dx + dz * dz));
        }

        return height;
    }

    private static Vector2[] RavineVillagePath()
    {
        // Copies the ravine village axis pairs into a Vector2 polyline so Level2 can sample it
        // along with its other roads.
        var line = new Vector2[RavineVillageSite.Axis.Length];
        for (int i = 0; i < line.Length; i++)
            line[i] = new Vector2(RavineVillageSite.Axis[i].Item1, RavineVillageSite.Axis[i].Item2);

        return line;
    }

    /// <summary>
    /// How strongly the edge mountains rise at x: fully, unless the level is
    /// open to the west, where they fade in from the west edge.
    /// </summary>
    public static float EdgeMountainFactor(float x)
    {
        if (!_layout.OpenWest) return 1f;
        // SmoothStep from -150 to -60 gives 0 at or west of x = -150, 1 at or east of -60, and 0.5
        // at x = -105.
        return Mathf.SmoothStep(-150f, -60f, x);
    }

    /// True when a point is on the town's own ground, so nature stays back.
    public static bool InTown(float x, float z, float margin = 0f)
    {
        // The temple compound and its island count as town only while HasTemple holds. The
        // compound is tested against the flat radius plus margin, and the island against its own
        // radius plus margin.
        if (HasTemple)
        {
            if (TempleDistance(x, z) <= TempleFlatRadius + margin
                || new Vector2(x - TempleIsland.X, z - TempleIsland.Y).Length()
                    <= TempleIslandRadius + margin)
                return true;
        }

        // This check reads GameSession.MapLevel itself, not the level cached by Use.
        if (RavineVillageSite.Is(GameSession.MapLevel)
            && RavineVillageSite.InVillage(x, z, margin))
            return true;

        // Square test on the larger of the x and z offsets, matching the wall square: with margin
        // 0, (40, -45) is inside and (47, 0) is not.
        return _layout.HasTown
            && Mathf.Max(Mathf.Abs(x - Town.X), Mathf.Abs(z - Town.Y))
                <= TownWallHalf + margin;
    }

    /// A point at a given arc-length along one of this level's own paths,
    /// and the direction it runs: so a marching column is as wide as the
    /// road it walks instead of as wide as the map.
    public static bool TryPointOnPath(int pathIndex, float meters, out Vector2 point,
        out Vector2 direction)
    {
        // Outputs get values first so that a false return still leaves them set: a zero point and
        // Vector2.Right.
        point = default;
        direction = Vector2.Right;
        // Only the upper bound is checked; path indexes follow the layout's path order.
        if (pathIndex >= _paths.Count) return false;

        Vector2[] line = _paths[pathIndex];
        // Samples are at most a metre apart, so the index approximates metres of arc; 12.4 metres
        // rounds to sample 12.
        int index = Mathf.RoundToInt(meters / SampleSpacing);
        // The first and last samples are refused because the direction is a central difference
        // that needs a neighbour on both sides.
        if (index < 1 || index >= line.Length - 1) return false;

        point = line[index];
        // Runs from the previous sample to the next and is normalised, which smooths over a single
        // sample's kink.
        direction = (line[index + 1] - line[index - 1]).Normalized();

        return true;
    }

    /// ------------------------------------------------------------------
    /// Internals
    /// ------------------------------------------------------------------

    private static float Lookup(float[] grid, float x, float z, float outside)
    {
        // Cell index comes from flooring the coordinate shifted by 256. x = -256 maps to 0 and x =
        // 255.9 to 511, while x = 256 or beyond falls outside and returns the caller's fallback.
        int gx = Mathf.FloorToInt(x + HalfSize);
        int gz = Mathf.FloorToInt(z + HalfSize);
        if (gx < 0 || gz < 0 || gx >= GridSize || gz >= GridSize) return outside;

        return grid[gz * GridSize + gx];
    }

    private static float[] BuildGrid(List<Vector2[]> lines, float reachMeters)
    {
        var grid = new float[GridSize * GridSize];
        // Every cell starts at the reach, so untouched cells read as the cap and stamped distances
        // can only lower a cell.
        Array.Fill(grid, reachMeters);

        // Rounding the reach up to whole cells gives a square window large enough to hold the
        // reach circle around each sample.
        int cellsReach = Mathf.CeilToInt(reachMeters);
        foreach (Vector2[] line in lines)
        foreach (Vector2 p in line)
        {
            // The cell containing the sample, found with the same shift and floor as Lookup.
            int gx = Mathf.FloorToInt(p.X + HalfSize);
            int gz = Mathf.FloorToInt(p.Y + HalfSize);

            for (int dz = -cellsReach; dz <= cellsReach; dz++)
            {
                int z = gz + dz;
                if (z < 0 || z >= GridSize) continue;

                for (int dx = -cellsReach; dx <= cellsReach; dx++)
                {
                    int x = gx + dx;
                    if (x < 0 || x >= GridSize) continue;

                    // Distances run from the cell's centre, half a metre in from its corner, to
                    // the sample point itself rather than to the line between samples. With
                    // samples at most a metre apart, this reads at most half a metre more than the
                    // true line distance.
                    float cellX = x + 0.5f - HalfSize;
                    float cellZ = z + 0.5f - HalfSize;
                    float dist = Mathf.Sqrt((cellX - p.X) * (cellX - p.X) + (cellZ - p.Y) * (cellZ - p.Y));

                    int index = z * GridSize + x;
                    // Keeps the minimum over all samples of all lines. Window corners beyond the
                    // reach stay at the cap because they never beat the fill value.
                    if (dist < grid[index]) grid[index] = dist;
                }
            }
        }

        return grid;
    }

    /// <summary>
    /// Catmull-Rom sample of a polyline, so the paths the portals stand on
    /// (and the roads users walk) are smooth rather than a kinked set of
    /// straight hops between waypoints.
    /// </summary>
    private static Vector2[] Sample(Vector2[] points)
    {
        var samples = new List<Vector2>();
        // Each segment from points[i] to points[i+1] uses its neighbours as tangent guides,
        // repeating the first or last point at the ends.
        for (int i = 0; i < points.Length - 1; i++)
        {
            Vector2 p0 = points[Mathf.Max(i - 1, 0)];
            Vector2 p1 = points[i];
            Vector2 p2 = points[i + 1];
            Vector2 p3 = points[Mathf.Min(i + 2, points.Length - 1)];

            // At least two samples per segment, otherwise one per metre rounded up: a 3.4-metre
            // segment gives 4 samples at t = 0, 0.25, 0.5 and 0.75.
            int count = Mathf.Max(2, Mathf.CeilToInt(p1.DistanceTo(p2) / SampleSpacing));
            for (int j = 0; j < count; j++)
                samples.Add(CatmullRom(p0, p1, p2, p3, j / (float)count));
        }

        // t stops short of 1 within each segment so segment ends are not doubled, and the final
        // waypoint is appended once here. A one-point input yields just that point.
        samples.Add(points[^1]);
        return samples.ToArray();
    }

    private static Vector2 CatmullRom(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float t)
    {
        float t2 = t * t, t3 = t2 * t;
        // Uniform Catmull-Rom: it returns p1 at t = 0 and p2 at t = 1, so the curve passes through
        // every waypoint while p0 and p3 only shape its tangents.
        return 0.5f * (2 * p1 + (-p0 + p2) * t
            + (2 * p0 - 5 * p1 + 4 * p2 - p3) * t2
            + (-p0 + 3 * p1 - 3 * p2 + p3) * t3);
    }

    /// <summary>
    /// Points around the origin defined by angle, each pushed out to a
    /// distance measured against the square bound.
    /// </summary>
    private static Vector2[] TerracePath(float distance, float fromDegrees, float toDegrees, int points)
    {
        var line = new Vector2[points];
        for (int i = 0; i < points; i++)
        {
            // Angles are spread evenly with both ends included. The points > 1 guard avoids
            // dividing by zero for a single point, which Serpentine relies on.
            float angle = Mathf.DegToRad(Mathf.Lerp(fromDegrees, toDegrees,
                points > 1 ? i / (points - 1f) : 0f));
            var direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));

            // Scale the unit direction out to the square bound's edge, since
            // MapShape's paths are defined in square-perimeter distance.
            float edge = Mathf.Max(Mathf.Abs(direction.X), Mathf.Abs(direction.Y));
            // edge is 1 on the axes and about 0.707 on the diagonals, so the divisor runs from 1
            // down to about 0.854. A distance of 84 therefore lands 84 from the origin on an axis
            // and about 98.4 on a diagonal.
            line[i] = direction * (distance / (0.5f * edge + 0.5f));
        }

        return line;
    }

    private static Vector2[] Serpentine(float fromDistance, float toDistance,
        float angleA, float angleB, int legs)
    {
        // legs + 1 points, with even indexes at angleA and odd ones at angleB; in SerpentineWest,
        // point 3 sits at distance 110 on -110 degrees.
        var line = new Vector2[legs + 1];
        for (int i = 0; i <= legs; i++)
        {
            float angle = i % 2 == 0 ? angleA : angleB;
            float distance = Mathf.Lerp(fromDistance, toDistance, i / (float)legs);
            // A one-point TerracePath, so each zig-zag corner gets the same axis-versus-diagonal
            // scaling as the arcs.
            line[i] = TerracePath(distance, angle, angle, 1)[0];
        }

        return line;
    }

    /// ------------------------------------------------------------------
    /// The temple on the isles
    /// ------------------------------------------------------------------

    /// <summary>Centre of the temple compound, west of its own island.</summary>
    public static readonly Vector2 TempleCenter = new(148f, -148f);
    /// <summary>
    /// A short road along z ≈ -150 from x = 122 into the compound. Yellow1 and Red1 pair it with a
    /// longer road ending at (130, -150), so the two overlap between x = 122 and 130 and join.
    /// </summary>
    private static readonly Vector2[] TemplePath =
    {
        new(122, -150),
        new(132, -150),
        new(142, -149),
        new(152, -148),
    };
    /// <summary>
    /// Blue's single road from the plaza edge at (0, -25) to the compound, ending on the same four
    /// points as TemplePath.
    /// </summary>
    private static readonly Vector2[] TemplePathBlue =
    {
        new(0, -25), new(6, -83), new(18, -130), new(40, -152), new(80, -156),
        new(122, -150), new(132, -150), new(142, -149), new(152, -148),
    };

    public const float TempleFlatRadius = 24f;
    public const float TempleRampWidth = 26f;
    public const float TempleHeight = 12f;
    /// <summary>
    /// 20.5 metres, three and a half inside the flat area.
    /// </summary>
    public const float TempleWallRadius = TempleFlatRadius - 3.5f;
    public const float TempleIslandRadius = 8f;
    public static readonly Vector2 TempleIsland = new(208f, -148f);
    /// <summary>
    /// The deck span runs from 166.5 to 201.5 along x. The island, centred at 208 with radius 8,
    /// reaches west to x = 200, so the span ends just past its shore.
    /// </summary>
    public const float BridgeStartX = 166.5f;
    public const float BridgeLength = 35f;

    /// <summary>
    /// A circular Lake of radius 140 in both directions, whose west shore lies at x = 176.5. All
    /// three level-1 layouts include it among their lakes.
    /// </summary>
    private static readonly Lake TempleSea = new(new Vector2(316.5f, -148f), 140f, 140f);

    /// <summary>True on the bridge deck.</summary>
    public static bool OnBridge(float x, float z) => TempleLayout.OnBridge(x, z);

    /// <summary>
    /// True inside the temple island's own sea, out to a few metres past its
    /// edge.
    /// </summary>
    public static bool InTempleSea(float x, float z)
        => HasTemple && (new Vector2(x, z) - TempleSea.Center).Length() <= TempleSea.RadiusX + 6f;

    /// <summary>
    /// True only when the cached layout has a town and the cached level is 1. The property pattern
    /// also makes it false rather than throwing before the first Use.
    /// </summary>
    public static bool HasTemple => _layout is { HasTown: true } && _key?.Level == 1;
    /// <summary>
    /// Straight-line distance from the compound centre, which InTown compares with
    /// TempleFlatRadius.
    /// </summary>
    public static float TempleDistance(float x, float z)
        => new Vector2(x - TempleCenter.X, z - TempleCenter.Y).Length();

    // ---------------------------------------------------------------------
    // Each kingdom's own version of level 1.
    // ---------------------------------------------------------------------

    private static Layout Yellow1() => new(
        new[] {
            PathNorthWest, PathSouthWest,
            new Vector2[]{ new(0,-25), new(8,-75), new(38,-118), new(88,-148), new(130,-150) },
            TemplePath,
        },
        new[] {
            new Vector2[]{ new(-20,134), new(30,126), new(70,136), new(110,128), new(165,134) },
        },
        new[] { new Lake(new Vector2(-62, 130), 22, 15), TempleSea },
        new[] {
            new Vector2[]{ new(60,-168), new(110,-138), new(150,-100) },
            new Vector2[]{ new(165,-30), new(178,30), new(150,98) },
            new Vector2[]{ new(-30,160), new(30,172), new(100,152) },
            new Vector2[]{ new(-70,-160), new(-20,-180), new(30,-168) },
        },
        Array.Empty<Bump>(),
        Portals1, new Vector2(16, 50),
        OpenWest: false, HasTown: true, EdgeStart: 188f);

    /// <summary>
    /// Same roads as Yellow1, but with no rivers and four lakes strung on the positive-z side of
    /// the town instead, plus the temple sea and a quest spot west of centre.
    /// </summary>
    private static Layout Red1() => new(
        new[] {
            PathNorthWest, PathSouthWest,
            new Vector2[]{ new(0,-25), new(8,-75), new(38,-118), new(88,-148), new(130,-150) },
            TemplePath,
        },
        Array.Empty<Vector2[]>(),
        new[] {
            new Lake(new Vector2(-45, 100), 40, 26), new Lake(new Vector2(20, 118), 55, 30),
            new Lake(new Vector2(88, 104), 50, 28), new Lake(new Vector2(118, 56), 24, 38),
            TempleSea,
        },
        new[] {
            new Vector2[]{ new(80,-172), new(140,-152), new(182,-100) },
            new Vector2[]{ new(172,-20), new(186,50), new(165,120) },
            new Vector2[]{ new(-30,-190), new(30,-182) },
            new Vector2[]{ new(-60,-120), new(-40,-150) },
        },
        Array.Empty<Bump>(),
        Portals1, new Vector2(-15, 55),
        OpenWest: false, HasTown: true, EdgeStart: 188f);

    /// <summary>
    /// Straight diagonal roads to the two corner portals plus one temple road. A huge lake centred
    /// at x = -315 reaches east to x = -193, and OpenWest makes EdgeMountainFactor fade the edge
    /// mountains in between x = -150 and -60.
    /// </summary>
    private static Layout Blue1() => new(
        new[] {
            new Vector2[]{ new(0,0), new(-40,-42), new(-90,-92), new(-130,-135), new(-170,-170) },
            new Vector2[]{ new(0,0), new(-40,42), new(-90,92), new(-130,135), new(-170,170) },
            TemplePathBlue,
        },
        Array.Empty<Vector2[]>(),
        new[] { new Lake(new Vector2(-315, 0), 122, 340), new Lake(new Vector2(60, 150), 20, 14), TempleSea },
        new[] {
            new Vector2[]{ new(195,-150), new(212,-40), new(205,80), new(185,160) },
            new Vector2[]{ new(100,-160), new(145,-90) },
            new Vector2[]{ new(120,92), new(150,150) },
            new Vector2[]{ new(-40,-185), new(30,-190) },
        },
        Array.Empty<Bump>(),
        Portals1, new Vector2(-150, 18),
        OpenWest: true, HasTown: true, EdgeStart: 188f);

    /// <summary>
    /// Both portals are built anew on each call. The second targets level 8, with a target portal
    /// that depends on the kingdom through DesertSite.CornerOf.
    /// </summary>
    private static PortalInfo[] Portals2(KingdomId kingdom) =>
        new[] { new PortalInfo(new Vector2(165, -165), 1, 0), new PortalInfo(new Vector2(-170, 170), 8, DesertSite.CornerOf(kingdom)) };

    // ---------------------------------------------------------------------
    // Level 2
    // ---------------------------------------------------------------------
    private static Layout Level2(KingdomId kingdom)
    {
        var rampart = new List<Vector2>();
        for (int i = 0; i <= 12; i++)
        {
            // i runs from 0 to 12 and the divisor is 12, so the thirteenth point repeats the first
            // and the ring closes. The radius wobbles between 73 and 83 in three lobes.
            float angle = i / TempleHeight * Mathf.Tau;
            rampart.Add(new Vector2(Mathf.Cos(angle), Mathf.Sin(angle))
                        * (78f + 5f * Mathf.Sin(angle * 3f + 1f)));
        }

        // Each kingdom's own river across the map.
        Vector2[] river = kingdom switch
        {
            KingdomId.Red  => new Vector2[]{
                new(-232,-40), new(-170,-60), new(-120,-20), new(-90, 40),
                new(-40, 85), new(30, 92), new(95, 60), new(120,-10),
                new(150,-70), new(210,-95), new(235,-90),
            },
            KingdomId.Blue => new Vector2[]{
                new(-235, 110), new(-170, 85), new(-120, 20), new(-100,-50),
                new(-55,-92), new(10,-100), new(75,-78), new(105,-25),
                new(95, 40), new(135, 90), new(200, 105), new(235, 100),
            },
            _              => new Vector2[]{
                new(-232, 80), new(-170, 62), new(-122, TempleHeight),
                new(-100,-50), new(-60,-95), new(10,-105), new(80,-85),
                new(115,-40), new(105, TownHeight), new(135, 60), new(190, 85),
                new(235, 95),
            },
        };

        // A diagonal road joins the two portals through the centre, alongside a closed ring road,
        // four spokes, two terrace arcs, a serpentine and the ravine village axis. A
        // kingdom-chosen river crosses the map, and the central bump raises the middle by 15 even
        // though the layout has no town.
        return new Layout(
            new[] {
                new Vector2[]{ new(165,-165), new(132,-120), new(84,-82), new(42,-36), new(0,0),
                               new(-42,40), new(-92,100), new(-132,140), new(-170,170) },
                rampart.ToArray(),
                new Vector2[]{ new(0,-80), new(4,-150), new(10,-200) },
                new Vector2[]{ new(80,0), new(160,6), new(205,0) },
                new Vector2[]{ new(0,80), new(-6,150), new(-10,200) },
                new Vector2[]{ new(-80,0), new(-160,-8), new(-205,-4) },
                TerracePath(152, -170, -15, 14), TerracePath(152, 15, 165, 14),
                Serpentine(84, 142, -125, -100, 6),
                RavineVillagePath(),
            },
            new[] { river },
            new[] { new Lake(new Vector2(-135, -130), 24, 17) },
            new[] {
                new Vector2[]{ new(-190,-190), new(-120,-170) },
                new Vector2[]{ new(190,110), new(170,170) },
                new Vector2[]{ new(-60,180), new(10,190) },
                new Vector2[]{ new(60,-190), new(110,-185) },
            },
            new[] { new Bump(Vector2.Zero, TownHeight, TownFlatHalf) },
            Portals2(kingdom), Vector2.Zero,
            OpenWest: false, HasTown: false, EdgeStart: 172f);
    }

    // ---------------------------------------------------------------------
    // Level 3
    // ---------------------------------------------------------------------
    private static readonly PortalInfo[] Portals3 =
    {
        new(new Vector2(165, -165), 2, 1),
        new(new Vector2(-170, 170), 0, 0),
    };

    private static Layout Level3()
    {
        // The first road joins both portals through Town, and two bumps of height 12 and 10 rise
        // on either side of it.
        return new Layout(
            new[] {
                new Vector2[]{new Vector2(165,-165), new Vector2(120,-110), new Vector2(60,-50), Town, new Vector2(-60,55), new Vector2(-120,115), new Vector2(-170,170)},
                new Vector2[]{Town, new Vector2(70,30), new Vector2(130,80), new Vector2(180,120)},
                new Vector2[]{Town, new Vector2(-70,-40), new Vector2(-130,-100), new Vector2(-190,-150)},
                TerracePath(145, -175, -5, 14), TerracePath(145, 15, 165, 14),
            },
            Array.Empty<Vector2[]>(),
            new[] { new Lake(new Vector2(-70,-90), 42, 28), new Lake(new Vector2(80,80), 30, 22) },
            new[] { new Vector2[]{new Vector2(-190,30), new Vector2(-150,60), new Vector2(-120,20)},
                    new Vector2[]{new Vector2(130,-40), new Vector2(160,20), new Vector2(150,60)},
                    new Vector2[]{new Vector2(-20,-180), new Vector2(40,-160), new Vector2(80,-140)} },
            new[] { new Bump(new Vector2(60,-60), TempleHeight, 40), new Bump(new Vector2(-60,70), 10, 36) },
            Portals3,
            Vector2.Zero,
            OpenWest: false, HasTown: false, EdgeStart: 175f);
    }

    private static PortalInfo[] FromShared(KingdomId kingdom, int level)
    {
        // Converts shared portal records into PortalInfo, placing the shared Z in Vector2.Y as
        // every layout here does.
        IReadOnlyList<PortalDto> shared = PortalData.For(kingdom, level);
        var portals = new PortalInfo[shared.Count];
        for (int i = 0; i < shared.Count; i++)
            portals[i] = new PortalInfo(new Vector2(shared[i].X, shared[i].Z), shared[i].TargetLevel,
                shared[i].TargetPortal, shared[i].TargetKingdom);

        return portals;
    }

    /// <summary>
    /// Evaluated once at type load from Yellow's data, so levels 4 to 7 and 9 use the same portals
    /// for every kingdom. Level8, LevelArena, LevelGuildLand and LevelAdventure call FromShared on
    /// each build instead.
    /// </summary>
    private static readonly PortalInfo[] Portals4 = FromShared(KingdomId.Yellow, 4);
    private static readonly PortalInfo[] Portals5 = FromShared(KingdomId.Yellow, 5);
    private static readonly PortalInfo[] Portals6 = FromShared(KingdomId.Yellow, 6);
    private static readonly PortalInfo[] Portals7 = FromShared(KingdomId.Yellow, 7);
    private static readonly PortalInfo[] Portals9 = FromShared(KingdomId.Yellow, 9);

    // ---------------------------------------------------------------------
    // Level 4: one passage, two ends.
    // ---------------------------------------------------------------------
    private static Layout Level4()
    {
        // A cross of roads meeting at Town: one arm 88 metres long and one 190 metres across.
        // EdgeStart 112 is the smallest of any layout here.
        return new Layout(
            new[] { new Vector2[]{ new Vector2(0, -88), new Vector2(0, -50), Town },
                    new Vector2[]{ new Vector2(-95, 0), new Vector2(-45, 3), Town,
                                   new Vector2(45, -3), new Vector2(95, 0) } },
            Array.Empty<Vector2[]>(),
            new[] { new Lake(new Vector2(-62, 14), 14, 10) },
            Array.Empty<Vector2[]>(),
            new[] { new Bump(new Vector2(8, 78), 7, 20) },
            Portals4,
            Vector2.Zero,
            OpenWest: false, HasTown: false, EdgeStart: 112f);
    }

    // ---------------------------------------------------------------------
    // Level 5
    // ---------------------------------------------------------------------
    private static Layout Level5() => new(
        Array.Empty<Vector2[]>(),
        Array.Empty<Vector2[]>(),
        Array.Empty<Lake>(),
        Array.Empty<Vector2[]>(),
        Array.Empty<Bump>(),
        Portals5,
        Vector2.Zero,
        OpenWest: false, HasTown: false, EdgeStart: 10000f);

    // ---------------------------------------------------------------------
    // Level 6
    // ---------------------------------------------------------------------
    private static Layout Level6() => new(
        Array.Empty<Vector2[]>(),
        Array.Empty<Vector2[]>(),
        Array.Empty<Lake>(),
        Array.Empty<Vector2[]>(),
        Array.Empty<Bump>(),
        Portals6,
        Vector2.Zero,
        OpenWest: false, HasTown: false, EdgeStart: 10000f);

    // ---------------------------------------------------------------------
    // Level 7
    // ---------------------------------------------------------------------
    private static Layout Level7() => new(
        Array.Empty<Vector2[]>(),
        Array.Empty<Vector2[]>(),
        Array.Empty<Lake>(),
        Array.Empty<Vector2[]>(),
        Array.Empty<Bump>(),
        Portals7,
        Vector2.Zero,
        OpenWest: false, HasTown: false, EdgeStart: 10000f);

    // ---------------------------------------------------------------------
    // Level 8, with each kingdom's own portals.
    // ---------------------------------------------------------------------
    private static Layout Level8(KingdomId kingdom) => new(
        Array.Empty<Vector2[]>(),
        Array.Empty<Vector2[]>(),
        Array.Empty<Lake>(),
        Array.Empty<Vector2[]>(),
        Array.Empty<Bump>(),
        FromShared(kingdom, 8),
        Vector2.Zero,
        OpenWest: false, HasTown: false, EdgeStart: 10000f);

    // ---------------------------------------------------------------------
    // Level 19: no portals at all.
    // ---------------------------------------------------------------------
    private static Layout Level19() => new(
        Array.Empty<Vector2[]>(),
        Array.Empty<Vector2[]>(),
        Array.Empty<Lake>(),
        Array.Empty<Vector2[]>(),
        Array.Empty<Bump>(),
        Array.Empty<PortalInfo>(),
        Vector2.Zero,
        OpenWest: false, HasTown: false, EdgeStart: 10000f);

    /// <summary>
    /// Arena levels always take Yellow's portal data, whatever the kingdom.
    /// </summary>
    private static PortalInfo[] ArenaPortals(int level) => FromShared(KingdomId.Yellow, level);

    /// <summary>
    /// Bare ground apart from portals; EdgeStart 10000 lies far outside the ±256 range the grids
    /// cover.
    /// </summary>
    private static Layout LevelArena(int level) => new(
        Array.Empty<Vector2[]>(),
        Array.Empty<Vector2[]>(),
        Array.Empty<Lake>(),
        Array.Empty<Vector2[]>(),
        Array.Empty<Bump>(),
        ArenaPortals(level),
        Vector2.Zero,
        OpenWest: false, HasTown: false, EdgeStart: 10000f);

    // ---------------------------------------------------------------------
    // Level 9
    // ---------------------------------------------------------------------
    private static Layout Level9() => new(
        Array.Empty<Vector2[]>(),
        Array.Empty<Vector2[]>(),
        Array.ConvertAll(SummitAbyssSite.Ponds, pond => new Lake(new Vector2(pond.X, pond.Z), pond.Radius, pond.Radius)),
        Array.Empty<Vector2[]>(),
        Array.Empty<Bump>(),
        Portals9,
        Vector2.Zero,
        OpenWest: false, HasTown: false, EdgeStart: 10000f);

    private static Layout LevelGuildLand(KingdomId kingdom)
    {
        // Paths and rivers come from the kingdom's guild site data. The layout has no lakes,
        // ridges or bumps, and its flags are passed positionally, so OpenWest and HasTown are both
        // false.
        var paths = new List<Vector2[]>();
        foreach (IReadOnlyList<(float X, float Z)> p
                 in GuildLandSite.PathLines(kingdom)) paths.Add(ToPoints(p));
        var rivers = new List<Vector2[]>();
        foreach (IReadOnlyList<(float X, float Z)> s
                 in GuildLandSite.Rivers(kingdom)) rivers.Add(ToPoints(s));

        return new Layout([.. paths], [.. rivers], Array.Empty<Lake>(),
            Array.Empty<Vector2[]>(), Array.Empty<Bump>(),
            FromShared(kingdom, 18), Vector2.Zero, false, false, 10000f);
    }

    /// <summary>
    /// Maps each (X, Z) pair onto a Vector2 with Z in the Y slot, the convention every layout here
    /// uses.
    /// </summary>
    internal static Vector2[] ToPoints(IReadOnlyList<(float X, float Z)> points)
    {
        var mapped = new Vector2[points.Count];
        for (int i = 0; i < points.Count; i++)
            mapped[i] = new Vector2(points[i].X, points[i].Z);

        return mapped;
    }

    private static Layout LevelAdventure(int level)
    {
        // Levels 16, 17 and 22 carry their own trails linking their portals;
        // every other adventure map has no roads.
        var portals = new List<PortalInfo>(FromShared(KingdomId.Yellow, level));
        // Trail data arrives as (X, Z) arrays. FireLandSite.Trails is copied into a new list,
        // while the other two are used as returned.
        List<(float X, float Z)[]> trailLines = level switch
        {
            16 => OrcValleySite.Trails(),
            17 => new(FireLandSite.Trails),
            22 => IceLandSite.Trails(),
            _  => new(),
        };
        // Each trail becomes a road polyline that Use samples and stamps into the path grid like
        // any other road.
        var roads = new List<Vector2[]>();
        foreach ((float X, float Z)[] line in trailLines)
            roads.Add(Array.ConvertAll(line, point => new Vector2(point.X, point.Z)));
        return new Layout(roads.ToArray(), Array.Empty<Vector2[]>(), Array.Empty<Lake>(), Array.Empty<Vector2[]>(), Array.Empty<Bump>(),
            portals.ToArray(), Vector2.Zero, OpenWest: false,
            HasTown: false, EdgeStart: 10000f);
    }

    /// <summary>
    /// An axis-aligned ellipse in x and z. WaterDistance scales offsets by both radii, while
    /// InTempleSea reads only RadiusX.
    /// </summary>
    private sealed record Lake(Vector2 Center, float RadiusX, float RadiusZ);

    /// <summary>
    /// A Gaussian hill that BumpHeight adds to the ground, giving its full Height at Center.
    /// </summary>
    private sealed record Bump(Vector2 Center, float Height, float Radius);

    /// <summary>
    /// Everything Build returns for one kingdom and level: raw waypoint polylines for paths, rivers
    /// and ridges, analytic lakes and bumps, portals and flags. Use keeps only one of these at a
    /// time.
    /// </summary>
    private sealed record Layout(
        Vector2[][] Paths,
        Vector2[][] Rivers,
        Lake[] Lakes,
        Vector2[][] Ridges,
        Bump[] Bumps,
        PortalInfo[] Portals,
        Vector2 QuestSpot,
        bool OpenWest,
        bool HasTown,
        float EdgeStart);
}
