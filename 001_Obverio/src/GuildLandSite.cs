using System;
using System.Collections.Generic;

/// <summary>
/// The ground of the guild level: one layout per kingdom with its landing stage,
/// guild centre, twenty-five plots, paths and rivers, and the bridges laid over
/// the low stretches of the paths. Towards the outer edge the mountains rise.
/// </summary>
public static class GuildLandSite
{
    /// <summary>The level number of the guild level.</summary>
    public const int Level = 18;

    /// <summary>Half the side length of the level.</summary>
    public const float HalfSize = 256f;

    /// <summary>Half the side length of the playable square.</summary>
    public const float PlayHalf = HalfSize - 58f;

    public const float WaterLevel = 0.8f;

    /// <summary>Land at or above this height is walkable.</summary>
    public const float MinWalkHeight = 1.3f;

    /// <summary>The steepest slope that is still walkable.</summary>
    public const float MaxWalkSlope = 0.75f;

    /// <summary>The radius of a plot of land and its level profile.</summary>
    public const float PlotRadius = 9f;

    public const float PlotBlend = 6f;

    /// <summary>The radius of the levelled guild centre.</summary>
    public const float CenterRadius = 13f;

    /// <summary>The radius of the levelled landing stage.</summary>
    public const float PortalRadius = 10f;

    /// <summary>The outer reach of the cleared band around each plot.</summary>
    public const float ClearingReach = 23f;

    public const int PlotCount = 25;

    /// <summary>How far past its ends a bridge blends into the land.</summary>
    const float BridgeApproach = 6f;

    /// <summary>The base height and the two step heights of the red terraces.</summary>
    const float RedLowHeight = 6.5f, RedMidStep = 5.5f, RedTopStep = 6f;

    /// <summary>The river distances at which the red steps rise.</summary>
    const float RedMidEdge = 58f, RedTopEdge = 118f;

    /// <summary>The half axes of the yellow ring.</summary>
    const float YellowRingX = 103.5f, YellowRingZ = 90f;

    /// <summary>The layout of one kingdom's guild land.</summary>
    sealed class Design
    {
        public int Seed;
        public (float X, float Z) Portal, Center;
        public (float X, float Z, string Group)[] Plots = Array.Empty<(float, float, string)>();
        public (float X, float Z)[][] Paths = Array.Empty<(float, float)[]>();
        public (float X, float Z)[][] Rivers = Array.Empty<(float, float)[]>();
        public float RiverReach = 60f;

        /// <summary>The raw ground height at a position.</summary>
        public Func<SiteData, float, float, float> Raw =
            (_, _, _) => 0f;

        /// <summary>The surveyor's route over the land.</summary>
        public Func<SiteData, List<(float X, float Z)>> Route =
            _ => new List<(float, float)>();
    }

    /// <summary>What is computed once per level, the fields are the costly part.</summary>
    sealed class SiteData
    {
        public Design Design = null!;
        public readonly List<(float X, float Z)[]> Rivers = new();
        public readonly List<(float X, float Z)[]> Paths = new();
        public readonly List<GuildPlot> Plots = new();
        public readonly List<GuildLandBridge> Bridges = new();
        public float PortalHeight, CenterHeight;
        public DistanceField RiverField = null!, PathField = null!;
    }

    /// <summary>Distances to the next point of a list, on a grid covering the whole level.</summary>
    sealed class DistanceField
    {
        const int Size = 513;

        /// <summary>
        /// Row-major 513 by 513 grid, one sample per unit from -256 to +256, so cell (i, k) sits at
        /// world (i - 256, k - 256) and index k * 513 + i.
        /// </summary>
        readonly float[] _grid = new float[Size * Size];
        readonly float _reach;

        public DistanceField(List<(float X, float Z)> points, float reach)
        {
            _reach = reach;
            // Every cell starts at the reach, so a cell farther than the reach from all points
            // reads exactly the reach and the field saturates there.
            Array.Fill(_grid, reach);
            // Each point only stamps a square of half side ceil(reach) around its nearest cell;
            // with a reach of 240 that is up to 481 by 481 cells per point, so building a river
            // field is the costly step.
            var span = (int)MathF.Ceiling(reach);

            foreach (var (x, z) in points)
            {
                var i0 = (int)MathF.Round(x + HalfSize);
                var k0 = (int)MathF.Round(z + HalfSize);

                for (var k = Math.Max(k0 - span, 0); k <= Math.Min(k0 + span, Size - 1); k++)
                {
                    for (var i = Math.Max(i0 - span, 0); i <= Math.Min(i0 + span, Size - 1); i++)
                    {
                        var x0 = i - HalfSize - x;
                        var z0 = k - HalfSize - z;
                        var distance = x0 * x0 + z0 * z0;
                        var index = k * Size + i;

                        // Squared distances are compared to avoid a square root per cell; the root
                        // is taken only when the cell improves. Distances at or beyond the current
                        // value, including the reach, never overwrite.
                        if (distance < _grid[index] * _grid[index])
                            _grid[index] = MathF.Sqrt(distance);
                    }
                }
            }
        }

        public float Get(float x, float z)
        {
            var gx = x + HalfSize;
            var gz = z + HalfSize;

            // Positions off the grid, including the last row and column, read as the reach so the
            // bilinear lookup below never indexes past the array.
            if (gx < 0f || gz < 0f || gx >= Size - 1f || gz >= Size - 1f)
                return _reach;

            // Truncation equals floor here because gx and gz are already known to be non-negative.
            var i = (int)gx;
            var k = (int)gz;
            var fx = gx - i;
            var fz = gz - k;
            var a = Lerp(_grid[k * Size + i], _grid[k * Size + i + 1], fx);
            var b = Lerp(_grid[(k + 1) * Size + i], _grid[(k + 1) * Size + i + 1], fx);
            return Lerp(a, b, fz);
        }
    }

    static readonly SiteData[] Cache = new SiteData[3];
    static readonly object CacheLock = new();

    /// <summary>The data of a level, built on first use.</summary>
    static SiteData For(KingdomId kingdom)
    {
        // Black shares slot 0 with the yellow layout, and any value outside 0 to 2 is clamped into
        // that range, so every kingdom maps to one of three cached layouts.
        var key = kingdom == KingdomId.Black ? 0 : Math.Clamp((int)kingdom, 0, 2);

        // The lock makes the first build per slot happen once even when several threads ask at the
        // same time; later calls only read the filled slot under the same lock.
        lock (CacheLock)
        {
            return Cache[key] ??= Build(key switch
            {
                1 => RedDesign(),
                2 => BlueDesign(),
                _ => YellowDesign()
            });
        }
    }

    /// <summary>Builds the sampled lines, distance fields, plots, heights and bridges of a layout.</summary>
    static SiteData Build(Design design)
    {
        // The order below matters: the river field must exist before the path field and before any
        // Raw call, because RedRaw and YellowRaw read the river field and RedRaw also reads the
        // path field.
        var data = new SiteData { Design = design };

        var riverPoints = new List<(float X, float Z)>();
        foreach (var river in design.Rivers)
        {
            var sampled = Sample(river).ToArray();
            data.Rivers.Add(sampled);
            riverPoints.AddRange(sampled);
        }
        data.RiverField = new DistanceField(riverPoints, design.RiverReach);

        var pathPoints = new List<(float X, float Z)>();
        foreach (var path in design.Paths)
        {
            var sampled = Sample(path).ToArray();
            data.Paths.Add(sampled);
            pathPoints.AddRange(sampled);
        }
        // Path distances saturate at 30, which is enough for the 4 to 13 unit blends in RedRaw and
        // the 5 unit plant check.
        data.PathField = new DistanceField(pathPoints, 30f);

        var number = 1;
        // Plot numbers follow the order of the design's plot list, starting at 1, which
        // PlotByNumber and VisitPlot rely on.
        foreach (var (x, z, group) in design.Plots)
            data.Plots.Add(new GuildPlot(number++, x, z, PlotRadius, design.Raw(data, x, z), group));

        data.CenterHeight = design.Raw(data, design.Center.X, design.Center.Z);
        data.PortalHeight = design.Raw(data, design.Portal.X, design.Portal.Z);

        // Bridges are found last because they sample Raw, which needs both distance fields in
        // place.
        foreach (var line in data.Paths)
            FindBridges(data, line);

        return data;
    }

    /// <summary>
    /// Lays a bridge over every low stretch of a path, lengthened until both ends
    /// stand on ground that is high enough and no longer rising steeply.
    /// </summary>
    static void FindBridges(SiteData data, (float X, float Z)[] line)
    {
        var raw = data.Design.Raw;
        var index = 0;

        while (index < line.Length)
        {
            // Only stretches whose raw height is below 1.7 get a bridge; higher path points are
            // skipped one by one.
            if (raw(data, line[index].X, line[index].Z) >= 1.7f)
            {
                index++;
                continue;
            }

            var first = index;
            // After this loop index points just past the low stretch, so the outer loop resumes
            // there and never revisits a stretch.
            while (index < line.Length && raw(data, line[index].X, line[index].Z) < 1.7f)
                index++;

            // The bridge spans from the last high point before the stretch to the first high point
            // after it, clamped to the line's ends when the stretch touches either end.
            var a = line[Math.Max(first - 1, 0)];
            var b = line[Math.Min(index, line.Length - 1)];
            var dx = b.X - a.X;
            var dz = b.Z - a.Z;
            var length = MathF.Sqrt(dx * dx + dz * dz);

            // Spans shorter than 2 units are dropped; this also keeps the division below away from
            // a zero length.
            if (length < 2f)
                continue;

            dx /= length;
            dz /= length;
            var cx = (a.X + b.X) * 0.5f;
            var cz = (a.Z + b.Z) * 0.5f;
            // The half length starts 2 units beyond the span's half, so both ends already stand a
            // little past the low ground.
            var half = length * 0.5f + 2f;

            // Grows one unit at a time while either end is still too low or still climbing, capped
            // below 46 so a bridge is never longer than about 92 units.
            while (half < 46f && (Rising(data, cx, cz, dx, dz, half) || Rising(data, cx, cz, -dx, -dz, half)))
                half++;

            var heightA = raw(data, cx - dx * half, cz - dz * half);
            var heightB = raw(data, cx + dx * half, cz + dz * half);
            // The deck half width is fixed at 3.6; the end heights are sampled at the final ends
            // so the deck meets the land there.
            data.Bridges.Add(new GuildLandBridge(cx, cz, dx, dz, half, 3.6f, heightA, heightB));
        }
    }

    /// <summary>Whether the ground at a bridge end is still too low or still rising steeply.</summary>
    static bool Rising(SiteData data, float cx, float cz, float dx, float dz, float half)
    {
        var here = data.Design.Raw(data, cx + dx * half, cz + dz * half);
        var beyond = data.Design.Raw(data, cx + dx * (half + 2f), cz + dz * (half + 2f));
        // An end counts as rising if it is below 2.1 or the ground 2 units further out is more
        // than 0.44 higher, which is about the walkable slope of 0.22 per unit.
        return here < 2.1f || beyond - here > 0.44f;
    }

    /// <summary>
    /// The blue layout: a mainland on the low z side, a west, a middle and an east
    /// tongue reaching out from it, and an offshore island beyond the middle one.
    /// </summary>
    static Design BlueDesign()
    {
        var design = new Design { Seed = 163 };

        // the landing stage at the far corner of the mainland
        design.Portal = (-140f, -150f);

        // the guild centre on the mainland
        design.Center = (PortalRadius, -75f);

        design.Plots = new[]
        {
            (-80f, -135f, "festland"), (-30f, -135f, "festland"),
            (30f, -135f, "festland"), (85f, -135f, "festland"),
            (-150f, -70f, "festland"), (-95f, -55f, "festland"),
            (YellowRingZ, -65f, "festland"), (150f, -70f, "festland"),
            (-147f, 50f, "westzunge"), (-107f, 50f, "westzunge"),
            (-149f, YellowRingZ, "westzunge"), (-109f, YellowRingZ, "westzunge"),
            (-151f, 130f, "westzunge"), (-111f, 130f, "westzunge"),
            (-26f, 42f, "mittelzunge"), (15f, 42f, "mittelzunge"),
            (-23f, 80f, "mittelzunge"), (18f, 80f, "mittelzunge"),
            (48f, 170f, "insel"), (70f, 170f, "insel"), (92f, 170f, "insel"),
            (100f, 42f, "ostzunge"), (140f, 42f, "ostzunge"),
            (102f, 80f, "ostzunge"), (143f, 80f, "ostzunge")
        };

        // 0 landing stage to the centre, 1 centre to the crossing, 2 the road along
        // the mainland, 3 the west tongue, 4 the middle tongue out to the island,
        // 5 the east tongue out to the island, 6 from the centre along the mainland.
        design.Paths = new[]
        {
            new[] { (-140f, -150f), (-100f, -112f), (-50f, -90f), (PortalRadius, -75f) },
            new[] { (PortalRadius, -75f), (6f, -40f), (0f, -10f) },
            new[] { (-150f, -12f), (-126f, -6f), (-60f, -14f), (0f, -10f),
                    (60f, -13f), (RedTopEdge, -8f), (160f, -14f) },
            new[] { (-126f, -6f), (-128f, 60f), (-131f, 100f), (-132f, 150f) },
            new[] { (0f, -10f), (-6f, 40f), (-2f, 80f), (4f, 112f), (14f, 138f),
                    (32f, 156f), (52f, 151f), (70f, 148f) },
            new[] { (RedTopEdge, -8f), (120f, 40f), (123f, 80f), (122f, 112f),
                    (116f, 138f), (106f, 155f), (YellowRingZ, 151f), (70f, 148f) },
            new[] { (PortalRadius, -75f), (60f, -98f), (120f, -105f), (160f, -110f) }
        };

        design.Raw = BlueRaw;
        design.Route = BlueRoute;
        return design;
    }

    /// <summary>The land distance of the blue level, negative is sea.</summary>
    static float BlueLand(float x, float z)
    {
        // the mainland, three tongues reaching out from it and the offshore island
        var land = 22f + 12f * Noise(x * 0.018f, 3.3f, 166) - z;
        // Each tongue is a capsule around a segment: land distance is the half width minus the
        // distance to the segment, so it is positive within 40 or 38 units and the union takes the
        // maximum.
        land = Math.Max(land, 40f - SegmentDistance(x, z, -125f, PortalRadius, -132f, 140f)); // the west tongue
        land = Math.Max(land, 38f - SegmentDistance(x, z, -8f, PortalRadius, 0f, 104f)); // the middle tongue
        land = Math.Max(land, 38f - SegmentDistance(x, z, RedTopEdge, PortalRadius, 124f, 100f)); // the east tongue
        var a = (x - 70f) / 48f;
        var b = (z - 162f) / 28f;
        // The island is an ellipse with half axes 48 by 28 around (70, 162); the value is 28 at
        // its middle and 0 on its rim.
        land = Math.Max(land, (1f - MathF.Sqrt(a * a + b * b)) * 28f); // the offshore island

        return land + 4f * Noise(x * 0.035f, z * 0.035f, 168) + 1.5f * Noise(x * 0.1f, z * 0.1f, 169);
    }

    static float BlueRaw(SiteData data, float x, float z)
    {
        var land = BlueLand(x, z);

        float height;
        if (land < 0f)
        {
            // Sea floor goes from 1 at the shoreline down to -2.6 at 10 units out; 1 is above the
            // water level of 0.8 so the very shore stays dry.
            height = Lerp(1f, -2.6f, Smooth(0f, PortalRadius, -land)); // shallows falling into deep water
        }
        else
        {
            var relief = Noise(x * 0.02f, z * 0.02f, 170) + 0.4f * Noise(x * 0.055f, z * 0.055f, 172);
            // Land heights start at 1 at the shore and rise 2.8 over the first 12 units; at z =
            // -160 the mainland term adds the full 7.
            height = 1f + 2.8f * Smooth(0f, 12f, land)
                + 7f * Smooth(0f, 170f, PortalRadius - z) // the mainland rises away from the tongues
                + relief * 1.8f * Smooth(8f, 30f, land);
        }

        // The edge mountains fade out north of z = 20 and are gone by z = 70, so the open sea side
        // has no mountain wall.
        return height + EdgeMountains(x, z, 163, 1f - Smooth(20f, 70f, z));
    }

    /// <summary>The distance to the nearest point of a segment.</summary>
    static float SegmentDistance(float x, float z, float ax, float az, float bx, float bz)
    {
        var dx = bx - ax;
        var dz = bz - az;
        // The projection is clamped to the segment's ends; a segment with both ends equal would
        // divide by zero.
        var u = Math.Clamp(((x - ax) * dx + (z - az) * dz) / (dx * dx + dz * dz), 0f, 1f);
        return Dist(x, z, ax + dx * u, az + dz * u);
    }

    /// <summary>
    /// The surveyor's route over the blue level: from the landing stage to the centre,
    /// out along the middle tongue to the island, back along the east tongue, along
    /// the mainland road and out along the west tongue.
    /// </summary>
    static List<(float X, float Z)> BlueRoute(SiteData data)
    {
        var points = new List<(float, float)> { Arrival(data) };

        // Skipping the first 10 sampled points starts the walk near the arrival point instead of
        // on the landing stage.
        WalkAll(points, data, 0, skipStart: 10);
        WalkAll(points, data, 1);
        WalkAll(points, data, 4);
        // Plot 20 is the middle one of the three island plots.
        VisitPlot(points, data, 20);

        // back along the east tongue with a plot on the way, then along the
        // mainland road and out along the west tongue
        var ring = data.Paths[5];
        // Index of the east tongue path point nearest plot 22, walked to from the island end.
        var bay = Nearest(ring, 120f, 42f);
        Walk(points, ring, ring.Length - 1, bay);
        VisitPlot(points, data, 22);
        Walk(points, ring, bay, 0);

        var road = data.Paths[2];
        // Along the mainland road from the east tongue's junction westward to where the west
        // tongue branches off.
        Walk(points, road, Nearest(road, RedTopEdge, -8f), Nearest(road, -126f, -6f));

        var westTongue = data.Paths[3];
        Walk(points, westTongue, 0, Nearest(westTongue, -130f, YellowRingZ));
        VisitPlot(points, data, 11);

        return points;
    }

    /// <summary>Whether a level number is the guild level.</summary>
    public static bool Is(int level) => level == Level;

    public static (float X, float Z) Portal(KingdomId kingdom) => For(kingdom).Design.Portal;

    public static (float X, float Z) Center(KingdomId kingdom) => For(kingdom).Design.Center;

    public static IReadOnlyList<GuildPlot> Plots(KingdomId kingdom) => For(kingdom).Plots;

    /// <summary>The plot a position stands on, if any.</summary>
    public static GuildPlot? PlotAt(KingdomId kingdom, float x, float z)
    {
        foreach (var plot in Plots(kingdom))
        {
            // Plots are tested in number order, so where two plot circles overlap the lower number
            // wins.
            if (Dist(x, z, plot.X, plot.Z) <= plot.Radius)
                return plot;
        }
        return null;
    }

    public static GuildPlot? PlotByNumber(KingdomId kingdom, int number) =>
        number is >= 1 and <= PlotCount ? Plots(kingdom)[number - 1] : null;

    /// <summary>
    /// The ground height of a level, every plot, the centre and the landing stage
    /// levelled, the bridge decks laid over it.
    /// </summary>
    public static float Height(KingdomId kingdom, float x, float z)
    {
        var data = For(kingdom);
        var height = data.Design.Raw(data, x, z);

        // Each flatten pulls the height towards a level, so where areas overlap the later ones
        // win: plots first, then the centre, then the landing stage, and bridge decks override all
        // of them.
        foreach (var plot in data.Plots)
            height = Flatten(height, plot.Height, Dist(x, z, plot.X, plot.Z), plot.Radius, PlotBlend);

        height = Flatten(height, data.CenterHeight,
            Dist(x, z, data.Design.Center.X, data.Design.Center.Z), CenterRadius, 8f);
        height = Flatten(height, data.PortalHeight,
            Dist(x, z, data.Design.Portal.X, data.Design.Portal.Z), PortalRadius, 8f);

        foreach (var bridge in data.Bridges)
            height = ApplyBridge(bridge, x, z, height);

        return height;
    }

    /// <summary>The level inside the radius, blended out over the blend width, beyond it unchanged.</summary>
    static float Flatten(float height, float level, float distance, float radius, float blend) =>
        distance >= radius + blend
            ? height
            : Lerp(level, height, Smooth(radius, radius + blend, distance));

    /// <summary>
    /// The deck of a bridge laid over the height, blending into the land
    /// at its sides and past its ends.
    /// </summary>
    static float ApplyBridge(GuildLandBridge b, float x, float z, float height)
    {
        var dx = x - b.X;
        var dz = z - b.Z;
        var along = dx * b.DirX + dz * b.DirZ;
        var across = MathF.Abs(dx * -b.DirZ + dz * b.DirX);

        const float ramp = 1.6f;

        // Outside a rectangle reaching 6 past the ends and 1.6 past the sides, the land is left
        // alone.
        if (MathF.Abs(along) > b.HalfLength + BridgeApproach || across > b.HalfWidth + ramp)
            return height;

        var deck = DeckHeight(b, along);
        // Taking the larger of the two blends means the deck is only fully present where the point
        // is inside both its width and its length.
        var blend = MathF.Max(
            Smooth(b.HalfWidth, b.HalfWidth + ramp, across),
            Smooth(b.HalfLength, b.HalfLength + BridgeApproach, MathF.Abs(along)));

        return Lerp(deck, height, blend);
    }

    /// <summary>The deck height along a bridge, between its end heights with an arch, at least 2.2.</summary>
    public static float DeckHeight(GuildLandBridge b, float along)
    {
        // u runs from 0 at end A to 1 at end B and is clamped beyond them, so the approach keeps
        // the end height.
        var u = Math.Clamp((along + b.HalfLength) / (2f * b.HalfLength), 0f, 1f);
        var ends = Lerp(b.EndHeightA, b.EndHeightB, u);
        var s = along / b.HalfLength;

        // an arch over the middle of the bridge
        var arch = 0.9f * (1f - s * s);
        // The arch adds 0.9 in the middle and nothing at the ends; past the ends s squared exceeds
        // 1 and the arch turns negative, pulling the approach down. The deck never drops below
        // 2.2, above MinWalkHeight.
        return MathF.Max(ends + arch, 2.2f);
    }

    /// <summary>The gradient at a position.</summary>
    public static float Slope(KingdomId kingdom, float x, float z)
    {
        // Central differences over 2 units on the final height, so slope includes plots, bridges
        // and flattening; each call costs four full Height evaluations.
        var dx = (Height(kingdom, x + 1f, z) - Height(kingdom, x - 1f, z)) * 0.5f;
        var dz = (Height(kingdom, x, z + 1f) - Height(kingdom, x, z - 1f)) * 0.5f;
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>Whether a position lies in the playable square.</summary>
    public static bool InsideBounds(float x, float z) =>
        MathF.Max(MathF.Abs(x), MathF.Abs(z)) < PlayHalf;

    /// <summary>Whether a position is inside the bounds, high enough and flat enough to walk on.</summary>
    public static bool IsWalkable(KingdomId kingdom, float x, float z) =>
        InsideBounds(x, z) && Height(kingdom, x, z) >= MinWalkHeight
        && Slope(kingdom, x, z) <= MaxWalkSlope;

    /// <summary>Whether the ground here lies below the water level.</summary>
    public static bool InWater(KingdomId kingdom, float x, float z) =>
        Height(kingdom, x, z) < WaterLevel;

    /// <summary>The distance to the nearest path of the level.</summary>
    public static float PathDistance(KingdomId kingdom, float x, float z) =>
        For(kingdom).PathField.Get(x, z);

    /// <summary>Whether a position lies on a bridge deck.</summary>
    public static bool OnBridge(KingdomId kingdom, float x, float z)
    {
        foreach (var b in For(kingdom).Bridges)
        {
            var dx = x - b.X;
            var dz = z - b.Z;
            var along = dx * b.DirX + dz * b.DirZ;
            var across = MathF.Abs(dx * -b.DirZ + dz * b.DirX);

            if (MathF.Abs(along) <= b.HalfLength && across <= b.HalfWidth)
                return true;
        }

        return false;
    }

    /// <summary>
    /// How strongly the vegetation is cleared here: fully up to 14 from a plot,
    /// fading out up to <see cref="ClearingReach"/>, with a noisy edge.
    /// </summary>
    public static float ClearingAmount(KingdomId kingdom, float x, float z)
    {
        var data = For(kingdom);

        // The wobble ranges roughly over plus or minus 7.5 and shifts where the fade starts,
        // giving the cleared band its ragged edge.
        var wobble = 5f * SummitAbyssSite.Value(x * 0.07f, z * 0.07f, data.Design.Seed + 41)
            + 2.5f * SummitAbyssSite.Value(x * 0.19f, z * 0.19f, data.Design.Seed + 43);

        var amount = 0f;

        foreach (var plot in data.Plots)
        {
            var distance = Dist(x, z, plot.X, plot.Z);

            // Plots farther than 31 are skipped; the fade ends at 23 plus any wobble, so plots
            // beyond that reach cannot clear anything.
            if (distance < PlotRadius + 22f)
                amount = MathF.Max(amount, 1f - Smooth(14f, ClearingReach, distance + wobble));
        }

        return amount;
    }

    /// <summary>Whether a plant may stand here: off the paths, the centre, the landing stage and the plots, on dry, gentle ground.</summary>
    public static bool AllowsPlants(KingdomId kingdom, float x, float z)
    {
        var data = For(kingdom);

        // Checks run from cheapest to dearest; the final Height and Slope calls only happen when
        // none of the distance checks has already excluded the point.
        if (!InsideBounds(x, z) || data.PathField.Get(x, z) < 5f || Dist(x, z, data.Design.Center.X, data.Design.Center.Z) < ClearingReach
            || Dist(x, z, data.Design.Portal.X, data.Design.Portal.Z) < PortalRadius + 8f)
            return false;

        foreach (var plot in data.Plots)
        {
            if (Dist(x, z, plot.X, plot.Z) < ClearingReach)
                return false;
        }

        // Plants need ground above 2 and slope below 0.4, stricter than the walkable limits of 1.3
        // and 0.75.
        return Height(kingdom, x, z) > 2f && Slope(kingdom, x, z) < 0.4f;
    }

    static float Dist(float x, float z, float ox, float oz)
    {
        var dx = x - ox;
        var dz = z - oz;
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    static float Lerp(float a, float b, float t) => a + (b - a) * t;

    static float Smooth(float from, float to, float value)
    {
        // A reversed range with from greater than to still works and inverts the ramp; from equal
        // to to divides by zero.
        var u = Math.Clamp((value - from) / (to - from), 0f, 1f);
        return u * u * (3f - 2f * u);
    }

    static float Noise(float x, float z, int seed) => SummitAbyssSite.Value(x, z, seed);

    public static IReadOnlyList<(float X, float Z)[]> Rivers(KingdomId kingdom) => For(kingdom).Rivers;

    public static IReadOnlyList<(float X, float Z)[]> PathLines(KingdomId kingdom) => For(kingdom).Paths;

    public static IReadOnlyList<GuildLandBridge> Bridges(KingdomId kingdom) => For(kingdom).Bridges;

    /// <summary>The group names in plot number order.</summary>
    public static IReadOnlyList<string> Groups(KingdomId kingdom)
    {
        var groups = new List<string>();

        foreach (var plot in Plots(kingdom))
        {
            if (!groups.Contains(plot.Group))
                groups.Add(plot.Group);
        }

        return groups;
    }

    /// <summary>
    /// Turns a polyline into a dense point list along a Catmull-Rom spline,
    /// about one point per unit.
    /// </summary>
    static List<(float X, float Z)> Sample((float X, float Z)[] points)
    {
        var result = new List<(float, float)>();

        // A line of one point gives no segments and returns only that point; an empty line would
        // fail on the last index below.
        for (var segment = 0; segment < points.Length - 1; segment++)
        {
            // The end points are repeated as their own neighbours so the curve still passes
            // through the first and last points.
            var a = points[Math.Max(segment - 1, 0)];
            var b = points[segment];
            var c = points[segment + 1];
            var d = points[Math.Min(segment + 2, points.Length - 1)];
            // At least two samples per segment and otherwise one per unit of chord length; each
            // segment's end is left to the next one.
            var steps = Math.Max(2, (int)MathF.Ceiling(Dist(b.X, b.Z, c.X, c.Z)));

            for (var step = 0; step < steps; step++)
            {
                var t = (float)step / steps;
                result.Add((CatmullRom(a.X, b.X, c.X, d.X, t), CatmullRom(a.Z, b.Z, c.Z, d.Z, t)));
            }
        }

        // The last point is added exactly, since the loop stops short of t = 1.
        result.Add(points[points.Length - 1]);
        return result;
    }

    static float CatmullRom(float p0, float p1, float p2, float p3, float t)
    {
        var t2 = t * t;
        var t3 = t2 * t;
        return 0.5f * (2f * p1 + (-p0 + p2) * t
            + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
            + (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
    }

    /// <summary>The surveyor's route over a kingdom's guild land.</summary>
    public static List<(float X, float Z)> Route(KingdomId kingdom)
    {
        var data = For(kingdom);
        return data.Design.Route(data);
    }

    /// <summary>The arrival point, 8 units from the landing stage towards the middle of the level.</summary>
    static (float X, float Z) Arrival(SiteData data)
    {
        var (portalX, portalZ) = data.Design.Portal;
        // The distance is clamped so a landing stage at the origin does not divide by zero.
        var distance = MathF.Max(Dist(portalX, portalZ, 0f, 0f), 0.001f);
        return (portalX - portalX / distance * 8f, portalZ - portalZ / distance * 8f);
    }

    /// <summary>The point of a path nearest to a position.</summary>
    static int Nearest((float X, float Z)[] line, float x, float z)
    {
        var best = 0;
        for (var index = 1; index < line.Length; index++)
        {
            if (Dist(line[index].X, line[index].Z, x, z) < Dist(line[best].X, line[best].Z, x, z))
                best = index;
        }
        return best;
    }

    /// <summary>Walks along a path from one point to another, adding a point about every step units.</summary>
    static void Walk(List<(float X, float Z)> points, (float X, float Z)[] line, int from, int to, float step = 6f)
    {
        var direction = to >= from ? 1 : -1;
        var done = 0f;

        // from equal to to adds only line[to]; both must be valid indices of the line.
        for (var index = from; index != to; index += direction)
        {
            done += Dist(line[index].X, line[index].Z, line[index + direction].X, line[index + direction].Z);

            // The distance covered resets whenever a point is added, so gaps are at least step
            // apart except the final one.
            if (done >= step)
            {
                points.Add(line[index + direction]);
                done = 0f;
            }
        }

        points.Add(line[to]);
    }

    /// <summary>Walks a whole path, forwards from or backwards down to the skipped start.</summary>
    static void WalkAll(List<(float X, float Z)> points, SiteData data, int path, bool reverse = false, int skipStart = 0)
    {
        var line = data.Paths[path];
        if (reverse)
            Walk(points, line, line.Length - 1, skipStart);
        else
            Walk(points, line, skipStart, line.Length - 1);
    }

    /// <summary>Out to a plot and back.</summary>
    static void VisitPlot(List<(float X, float Z)> points, SiteData data, int number)
    {
        // The walker returns to the point it left from, so the route continues where it was.
        var last = points[points.Count - 1];
        points.Add((data.Plots[number - 1].X, data.Plots[number - 1].Z));
        points.Add(last);
    }

    /// <summary>Whether two positions of a level are connected over walkable cells.</summary>
    public static bool Connected(KingdomId kingdom, (float X, float Z) from, (float X, float Z) to) =>
        Reachable(kingdom, from).Contains(Cell(to));

    /// <summary>
    /// The cells reachable from a position over walkable cells, leaving out
    /// those the optional check blocks.
    /// </summary>
    public static HashSet<int> Reachable(KingdomId kingdom, (float X, float Z) from,
        Func<float, float, bool>? blocked = null)
    {
        const int grid = 256;
        var passable = new bool[grid * grid];
        for (var k = 0; k < grid; k++)
        {
            for (var i = 0; i < grid; i++)
            {
                var x = -HalfSize + i * 2f + 1f;
                var z = -HalfSize + k * 2f + 1f;
                // Cells are 2 units wide and tested at their centres, so reachability is only as
                // fine as that grid and narrow paths can be missed.
                passable[k * grid + i] = IsWalkable(kingdom, x, z) && blocked?.Invoke(x, z) != true;
            }
        }

        var seen = new HashSet<int>();
        var start = Cell(from);

        // A start outside the level or on an unwalkable cell yields an empty set, so Connected
        // then reports false.
        if (start < 0 || !passable[start])
            return seen;

        var queue = new Queue<int>();
        queue.Enqueue(start);
        seen.Add(start);

        while (queue.Count > 0)
        {
            var cell = queue.Dequeue();
            var i = cell % grid;
            var k = cell / grid;

            foreach (var (di, dk) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
            {
                var ni = i + di;
                var nk = k + dk;
                if (ni < 0 || nk < 0 || ni >= grid || nk >= grid)
                    continue;

                var neighbor = nk * grid + ni;
                // HashSet.Add returns false for cells already seen, so each cell is queued at most
                // once.
                if (passable[neighbor] && seen.Add(neighbor))
                    queue.Enqueue(neighbor);
            }
        }

        return seen;
    }

    /// <summary>The 2 unit cell of a position of the level, -1 outside of it.</summary>
    public static int Cell((float X, float Z) point)
    {
        const int grid = 256;
        // Floor keeps positions just below -256 out of cell 0; any index off the 256 by 256 grid
        // gives -1.
        var i = (int)MathF.Floor((point.X + HalfSize) / 2f);
        var k = (int)MathF.Floor((point.Z + HalfSize) / 2f);
        return i >= 0 && k >= 0 && i < grid && k < grid ? k * grid + i : -1;
    }

    /// <summary>The red layout: terraces stepping up with the distance from the river.</summary>
    static Design RedDesign()
    {
        var design = new Design { Seed = 162 };
        design.Portal = (168f, 20f);
        design.Center = (16f, -30f);

        design.Plots = new[]
        {
            (168f, -140f, "ost_oben"), (165f, -85f, "ost_oben"),
            (168f, YellowRingZ, "ost_oben"), (165f, 145f, "ost_oben"),
            (80f, -150f, "ost_mitte"), (60f, -92f, "ost_mitte"),
            (116f, 50f, "ost_mitte"), (122f, 112f, "ost_mitte"), (110f, 160f, "ost_mitte"),
            (30f, -150f, "ost_unten"), (50f, 30f, "ost_unten"), (50f, 165f, "ost_unten"),
            (-31f, -170f, "west_unten"), (-62f, -75f, "west_unten"),
            (-42f, PortalRadius, "west_unten"), (-12f, 100f, "west_unten"),
            (-88f, -150f, "west_mitte"), (-112f, -80f, "west_mitte"), (-100f, -10f, "west_mitte"),
            (-65f, 60f, "west_mitte"), (-70f, 115f, "west_mitte"),
            (-165f, -140f, "west_oben"), (-170f, -63f, "west_oben"),
            (-160f, PortalRadius, "west_oben"), (-152f, 143f, "west_oben")
        };

        // 0 landing stage to the fork, 1 fork to the centre, 2 the west road,
        // 3 and 4 the two roads from the fork, 5 the long road from the centre.
        design.Paths = new[]
        {
            new[] { (168f, 20f), (125f, 5f), (80f, -15f) },
            new[] { (80f, -15f), (48f, -22f), (16f, -30f) },
            new[] { (16f, -30f), (-4f, -37f), (-26f, -40f), (-50f, -42f), (-90f, -44f), (-130f, -45f), (-170f, -42f) },
            new[] { (80f, -15f), (78f, -60f), (88f, -120f), (102f, -165f) },
            new[] { (80f, -15f), (92f, 20f), (96f, 50f), (100f, 110f), (92f, 150f) },
            new[] { (16f, -30f), (22f, 5f), (44f, 50f), (54f, 100f), (46f, 128f),
                    (22f, 136f), (-6f, 141f), (-40f, 152f), (-95f, 160f), (-150f, 165f) }
        };

        design.Rivers = new[]
        {
            new[] { (20f, -275f), (12f, -190f), (-18f, -120f), (-30f, -60f), (-8f, 0f), (22f, 55f), (28f, 115f), (5f, 180f), (0f, 275f) },
        };

        design.RiverReach = 240f;

        design.Raw = RedRaw;
        design.Route = RedRoute;

        return design;
    }

    /// <summary>The ground height without plots and without the center.</summary>
    static float RedRaw(SiteData data, float x, float z)
    {
        // The red river field reaches 240, so the terraces can use the full river distance across
        // the level.
        var river = data.RiverField.Get(x, z);
        var shore = river + 7f * Noise(x * 0.025f, z * 0.025f, 165);

        // the steps rise with the distance from the river, their edges softer near the paths
        var low = RedLowHeight
            + RedMidStep * Smooth(RedMidEdge - Lerp(22f, 3.5f, Smooth(4f, CenterRadius, data.PathField.Get(x, z))) * 0.5f, RedMidEdge + Lerp(22f, 3.5f, Smooth(4f, CenterRadius, data.PathField.Get(x, z))) * 0.5f, shore)
            + RedTopStep * Smooth(RedTopEdge - Lerp(22f, 3.5f, Smooth(4f, CenterRadius, data.PathField.Get(x, z))) * 0.5f, RedTopEdge + Lerp(22f, 3.5f, Smooth(4f, CenterRadius, data.PathField.Get(x, z))) * 0.5f, shore)
            + 0.5f * Noise(x * 0.05f, z * 0.05f, 167);

        if (river < CenterRadius)
        {
            // Within 13 units of the river the ground sinks to a bed of -1.4, fully below 4.5
            // units.
            low = Lerp(-1.4f, low, Smooth(4.5f, CenterRadius, river));
        }

        return low + EdgeMountains(x, z, 162, 1f);
    }

    /// <summary>The terrace of a position of the level, 0 low, 1 middle, 2 top.</summary>
    public static int RedTerrace(float x, float z)
    {
        var height = Height(KingdomId.Red, x, z);
        // Top above 15 and middle above 9.25, measured on the final height with plots and bridges.
        return height > RedLowHeight + RedMidStep + 3f ? 2 : height > RedLowHeight + RedMidStep * 0.5f ? 1 : 0;
    }

    /// <summary>
    /// The surveyor's route over the red level: to the fork, out and back along one
    /// road, on to the centre, out and back along the west road, then the long road
    /// to its end, visiting plots on the way.
    /// </summary>
    static List<(float X, float Z)> RedRoute(SiteData data)
    {
        var points = new List<(float, float)> { Arrival(data) };

        WalkAll(points, data, 0, skipStart: 10);
        WalkAll(points, data, 4);
        VisitPlot(points, data, 9);
        WalkAll(points, data, 4, reverse: true);
        WalkAll(points, data, 1);
        WalkAll(points, data, 2);
        VisitPlot(points, data, 23);
        WalkAll(points, data, 2, reverse: true);

        var ring = data.Paths[5];
        var middle = Nearest(ring, 33f, 30f);
        Walk(points, ring, 0, middle);
        VisitPlot(points, data, 11);
        Walk(points, ring, middle, ring.Length - 1);
        VisitPlot(points, data, PlotCount);

        return points;
    }

    /// <summary>A point at a radius and an angle in degrees around the middle.</summary>
    static (float X, float Z) Polar(float radius, float degrees)
    {
        var angle = degrees * MathF.PI / 180f;
        return (radius * MathF.Cos(angle), radius * MathF.Sin(angle));
    }

    /// <summary>A point of the yellow ring at an angle in degrees.</summary>
    static (float X, float Z) YellowRing(float degrees)
    {
        var angle = degrees * MathF.PI / 180f;
        return (YellowRingX * MathF.Cos(angle), YellowRingZ * MathF.Sin(angle));
    }

    /// <summary>The angles around the middle at which the plot groups stand, in degrees.</summary>
    static readonly float[] YellowGroupAngles = { 34f, 108f, 186f, 251f, 322f };

    /// <summary>The radial shift of each group, so that the groups do not all lie on the same rings.</summary>
    static readonly float[] YellowGroupShift = { 4f, -3f, 6f, 0f, -4f };

    /// <summary>The group name per angle.</summary>
    static readonly string[] YellowGroupNames = { "suedost", "sued", "west", "nord", "nordost" };

    /// <summary>
    /// The yellow layout: a ring road around the middle, five plot groups outside it,
    /// each reached by a spur from the ring.
    /// </summary>
    static Design YellowDesign()
    {
        // the ring, a point every 15 degrees
        var ring = new List<(float X, float Z)>();

        // The loop includes 360, so the ring's last point repeats its first and the ring path is
        // closed.
        for (var degrees = 0; degrees <= 360; degrees += 15)
            ring.Add(YellowRing(degrees));

        var portal = Polar(168f, 148f);
        var paths = new List<(float X, float Z)[]>
        {
            ring.ToArray(),
            new[] { portal, YellowRing(148f) },
            new[] { YellowRing(270f), (0f, -50f), (0f, -12f) },
            new[] { YellowRing(YellowRingZ), (0f, 50f), (0f, 12f) }
        };

        var plots = new List<(float X, float Z, string Group)>();

        for (var group = 0; group < YellowGroupAngles.Length; group++)
        {
            var angle = YellowGroupAngles[group];
            var radial = YellowGroupShift[group];

            // The spur for each group is path 4 plus the group's index, which YellowRoute relies
            // on.
            paths.Add(new[] { YellowRing(angle), Polar(138f + radial, angle) });

            // Five plots per group: two at radius 124 and three at 152, spread by angle, all
            // shifted by the group's radial shift.
            foreach (var (trunk, spread) in new[] { (124f, -7f), (124f, 7f), (152f, -12f), (152f, 0f), (152f, 12f) })
            {
                var (x, z) = Polar(trunk + radial, angle + spread);
                plots.Add((x, z, YellowGroupNames[group]));
            }
        }

        // one river, from near the ring out past the edge
        var rivers = new[] { new[] { (50f, 6f), (88f, 12f), (130f, 4f), (170f, -12f), (215f, -18f), (275f, -15f) } };

        var design = new Design { Seed = 161 };
        design.Portal = portal;
        design.Center = (0f, 0f);
        design.Plots = plots.ToArray();
        design.Paths = paths.ToArray();
        design.Rivers = rivers;

        design.Raw = YellowRaw;
        design.Route = YellowRoute;

        return design;
    }

    static float YellowRaw(SiteData data, float x, float z)
    {
        var ex = x / 1.15f;
        var flat = MathF.Sqrt(ex * ex + z * z);
        // Zero distance at the origin gives zero factors to avoid dividing by zero.
        var ux = flat > 0.001f ? 1f / flat : 0f;
        var uz = flat > 0.001f ? 1f / flat : 0f;
        // Both factors cancel the distance, so the noise samples a unit direction and the ring's
        // edge varies with angle only.
        var ring = flat - (RedMidEdge + 9f * Noise(ex * ux * 2.2f + 5f, z * uz * 2.2f + 5f, 161));

        float low;
        // Outside the ring the land climbs 10.5 over 150 units; inside it falls to a basin at -2.4
        // within 9 units.
        if (ring >= 0f)
            low = 2.3f + 10.5f * MathF.Pow(MathF.Min(ring / 150f, 1f), 0.85f)
                + (Noise(x * 0.02f, z * 0.02f, 164) + 0.4f * Noise(x * 0.055f, z * 0.055f, 168)) * 2f * Smooth(6f, 45f, ring);
        else
            low = Lerp(2.3f, -2.4f, Smooth(0f, 9f, -ring));

        var yard = Dist(x, z, 0f, 0f) - (21f + 2.5f * Noise(x * 0.09f, z * 0.09f, 170));
        // A raised yard of 3.4 around the origin within about 21 units, blended out over 8.
        if (yard < 8f)
            low = Lerp(3.4f, low, Smooth(0f, 8f, yard));

        return CutRiver(data, x, z, low) + EdgeMountains(x, z, 161, 1f);
    }

    /// <summary>The surveyor's route over the yellow level along the ring, the roads to the middle and three groups.</summary>
    static List<(float X, float Z)> YellowRoute(SiteData data)
    {
        var points = new List<(float, float)> { Arrival(data) };
        var ring = data.Paths[0];

        // onto the ring and along it to the third group
        WalkAll(points, data, 1, skipStart: 10);
        // RingIndexAt finds the ring index nearest a given angle, so walks along the ring follow the
        // sampled points between two angles.
        Walk(points, ring, RingIndexAt(148), RingIndexAt(YellowGroupAngles[2]));
        WalkAll(points, data, 6);
        VisitPlot(points, data, 14);

        // back, along the ring, through the middle and on to the first group
        WalkAll(points, data, 6, reverse: true);
        Walk(points, ring, RingIndexAt(YellowGroupAngles[2]), RingIndexAt(270f));
        WalkAll(points, data, 2);
        WalkAll(points, data, 3, reverse: true);
        Walk(points, ring, RingIndexAt(YellowRingZ), RingIndexAt(YellowGroupAngles[0]));
        WalkAll(points, data, 4);
        VisitPlot(points, data, 4);

        // back and along the ring to the last group
        WalkAll(points, data, 4, reverse: true);
        // Across the ring's seam: to index 0, then on from the last index, which is the same
        // point.
        Walk(points, ring, RingIndexAt(YellowGroupAngles[0]), 0);
        Walk(points, ring, ring.Length - 1, RingIndexAt(YellowGroupAngles[4]));
        WalkAll(points, data, 8);
        VisitPlot(points, data, 24);

        return points;

        int RingIndexAt(float degrees) { var (x, z) = YellowRing(degrees); return Nearest(ring, x, z); }
    }

    /// <summary>Mountains rising along the outer edge of the level, scaled by a factor.</summary>
    static float EdgeMountains(float x, float z, int seed, float factor)
    {
        if (factor <= 0f)
            return 0f;

        var edge = MathF.Max(MathF.Abs(x), MathF.Abs(z))
            + 6f * Noise(x * 0.03f, z * 0.03f, seed + 21);
        // The mountains start 62 units inside the edge and are at full height 12 units from it, so
        // the playable square ending 58 in stays just at their foot.
        var mountains = Smooth(HalfSize - 62f, HalfSize - 12f, edge);

        // Full mountains are 62 times a factor between 0.75 and 1.25, roughly 46 to 78 high.
        return 62f * mountains * mountains
            * (MaxWalkSlope + 0.5f * MathF.Abs(Noise(x * 0.04f, z * 0.04f, seed + 31))) * factor;
    }

    /// <summary>
    /// Cuts a river bed into the height: down to the bed within half of the river,
    /// blending back to the land up to the bank distance.
    /// </summary>
    static float CutRiver(SiteData data, float x, float z, float height, float bed = -1.4f, float half = 4.5f, float bank = 16f)
    {
        var river = data.RiverField.Get(x, z);
        // Never raises the land: the bed only lowers it where the river is nearer than the bank.
        return river >= bank ? height : MathF.Min(height, Lerp(bed, height, Smooth(half, bank, river)));
    }
}

/// <summary>One plot of guild land: its number from 1, centre, radius, the level it is flattened to and its group.</summary>
public sealed record GuildPlot(int Number, float X, float Z, float Radius, float Height, string Group);

/// <summary>
/// A bridge deck over a low stretch of path: its centre, the unit direction from end A to end B,
/// half its length and width, and the land heights at both ends.
/// </summary>
public sealed record GuildLandBridge(float X, float Z, float DirX, float DirZ, float HalfLength, float HalfWidth, float EndHeightA, float EndHeightB);
