/*
 * Describes one site as fixed world geometry: lava channels as polylines, bridge segments, vent
 * circles, a crater, a camp, portals, spawn spots and trails, all given as map coordinates and
 * converted by P. Height starts from noisy ground, sinks it near lava except around bridges, adds
 * a ring-shaped crater rim and lifts an outer wall. IsWalkable layers the square bound, bridge
 * decks, lava clearance, the crater radius and a slope limit over that height. P reads only
 * constants, so the static tables can be built in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obverio.Shared.Catalog;

/// <summary>
/// The Lava Caldera layout: lava channels, bridges, vents, crater, and camp.
/// </summary>
public static class FireLandSite
{
    /// <summary>The level that owns this site.</summary>
    public const int Level = 17;

    /// <summary>
    /// P maps map coordinates 0..1024 onto -HalfSize..HalfSize, so the site spans 512 world units
    /// on each axis.
    /// </summary>
    public const float HalfSize = 256;
    public const float GroundHeight = 6;
    public const float LavaSink = 1.1f;
    public const float LavaHalf = 4;
    public const float Clearance = 1.6f;
    public const float BridgeWalkHalf = 2.4f;
    public const float BridgeHalf = 3.2f;
    /// <summary>
    /// The wall in Height begins rising at RimStart, but walking already stops at RimWalk, four
    /// units further in.
    /// </summary>
    public const float RimStart = 240;
    public const float RimWalk = 236;
    public const float MaxWalkSlope = 0.8f;
    /// <summary>
    /// CraterRadius blocks walking well past CraterLava, so the inner slope of the rim is not
    /// walkable either.
    /// </summary>
    public const float CraterRadius = 19;
    public const float CraterLava = 8;
    public const float CraterRimHeight = 6;
    public const float CampRadius = 22;

    public static bool Is(int level) => level == Level;

    private static (float X, float Z) P(float px, float py)
    {
        // Halves the coordinate, then shifts it by HalfSize: (0, 0) becomes (-256, -256), (512,
        // 512) becomes (0, 0) and (1024, 1024) becomes (256, 256).
        return (px * 0.5f - HalfSize, py * 0.5f - HalfSize);
    }

    private static (float X, float Z)[] Line(params float[] xy)
    {
        // Values are read as x,y pairs; integer division drops a trailing odd value, so six values
        // give three points.
        var points = new (float X, float Z)[xy.Length / 2];
        for (var i = 0; i < points.Length; i++)
        {
            points[i] = P(xy[i * 2], xy[i * 2 + 1]);
        }
        return points;
    }

    private static (float X, float Z, float Radius)[] BuildVents()
    {
        var vents = new List<(float X, float Z, float Radius)>();
        foreach (var (cx, cy) in new[]
        {
            (680f, 170f), (340f, 268f), (490f, 352f), (685f, 340f), (695f, 555f),
            (335f, 515f), (685f, 680f), (290f, 915f), (685f, 940f), (165f, 75f),
        })
        {
            var p = P(cx, cy);
            // Every vent gets the same three-unit radius around its converted centre.
            vents.Add((p.X, p.Z, 3f));
        }
        return vents.ToArray();
    }

    /// <summary>The lava channels as polylines.</summary>
    public static readonly (float X, float Z)[][] LavaRivers =
    {
        Line(60f, 210f, 200f, 213f, 350f, 216f, 500f, 211f, 625f, 208f, 820f, 211f, 990f, 212f),
        Line(212f, 50f, 214f, 120f, 212f, 210f),
        Line(110f, 405f, 330f, 402f, 430f, 400f, 600f, 406f, 730f, 402f, 1010f, 405f),
        Line(215f, 405f, 216f, 500f, 215f, 612f),
        Line(425f, 405f, 427f, 480f, 425f, 550f),
        Line(730f, 405f, 728f, 480f, 725f, 550f),
        Line(215f, 612f, 335f, 613f, 550f, 605f, 750f, 625f, 965f, 615f),
        Line(550f, 470f, 552f, 540f, 550f, 605f),
        Line(75f, 830f, 300f, 833f, 490f, 826f, 660f, 830f, 845f, 828f, 975f, 830f),
        Line(215f, 830f, 217f, 875f, 215f, 920f),
    };

    /// <summary>Bridge footings over the lava channels.</summary>
    public static readonly ((float X, float Z) A, (float X, float Z) B)[] Bridges =
    {
        (P(180, 155), P(248, 155)),
        (P(625, 175), P(625, 245)),
        (P(820, 175), P(820, 245)),
        (P(335, 368), P(335, 438)),
        (P(335, 578), P(335, 648)),
        (P(660, 795), P(660, 865)),
        (P(845, 795), P(845, 865)),
    };

    /// <summary>Volcanic vents as lava circles.</summary>
    public static readonly (float X, float Z, float Radius)[] Vents = BuildVents();

    /// <summary>Four entries near the edges of the caldera.</summary>
    public static readonly AdventurePortalSpot[] Portals =
    {
        new(P(32, 488).X + 30, P(32, 488).Z),
        new(P(50, 40).X + 20, P(50, 40).Z + 20),
        new(P(970, 498).X - 8, P(970, 498).Z),
        new(P(66, 964).X + 12, P(66, 964).Z - 12),
    };

    /// <summary>The explorer camp.</summary>
    public static readonly (float X, float Z) CampCenter = P(125, 520);

    /// <summary>The inner crater.</summary>
    public static readonly (float X, float Z) CraterCenter = P(375, 715);

    /// <summary>
    /// Five camp spots with radius 5 come first, then twelve field spots with radius 9, each tagged
    /// by kind.
    /// </summary>
    public static readonly IReadOnlyList<AdventureSpot> SpawnSpots = BuildSpots();

    private static AdventureSpot[] BuildSpots()
    {
        var spots = new List<AdventureSpot>();
        foreach (var (px, py) in new[] { (105f, 470f), (150f, 470f), (75f, 560f), (150f, 560f), (150f, 610f) })
        {
            var p = P(px, py);
            spots.Add(new AdventureSpot(p.X, p.Z, 5f, "camp"));
        }
        foreach (var (px, py) in new[]
        {
            (420f, 110f), (800f, 100f), (300f, 300f), (560f, 290f), (880f, 300f),
            (330f, 470f), (640f, 500f), (860f, 520f), (520f, 720f), (850f, 720f),
            (420f, 920f), (800f, 930f),
        })
        {
            var p = P(px, py);
            spots.Add(new AdventureSpot(p.X, p.Z, 9f, "field"));
        }
        return spots.ToArray();
    }

    /// <summary>Trails across stone shelves and both footings of each lava bridge.</summary>
    public static readonly (float X, float Z)[][] Trails =
    {
        Line(80f, 80f, 100f, 130f, 180f, 155f),
        Line(248f, 155f, 330f, 120f, 450f, 95f, 560f, 100f, 625f, 140f, 625f, 175f),
        Line(625f, 245f, 600f, 300f, 500f, 330f, 400f, 300f, 335f, 330f, 335f, 368f),
        Line(625f, 175f, 720f, 130f, 820f, 140f, 820f, 175f),
        Line(820f, 245f, 860f, 300f, 930f, 340f, 960f, 400f),
        Line(335f, 438f, 330f, 520f, 335f, 578f),
        Line(335f, 438f, 500f, 450f, 620f, 470f, 680f, 520f, 800f, 480f, 900f, 500f, 955f, 498f),
        Line(335f, 648f, 300f, 700f, 330f, 760f, 450f, 770f, 600f, 760f, 660f, 795f),
        Line(660f, 865f, 700f, 900f, 800f, 880f, 845f, 865f),
        Line(845f, 795f, 900f, 760f, 960f, 700f, 940f, 640f),
        Line(90, 490, 120, 420, 90, 330, 100, 260, 70, 160, 80, 80),
        Line(90, 490, 100, 600, 120, 700, 200, 760, 300, 700),
        Line(120, 700, 60, 860, 100, 930, 130, 950),
    };

    /// <summary>Distance to lava, negative submerged; vents are extended to their circles.</summary>
    public static float LavaDistance(float x, float z)
    {
        // Starting at MaxValue lets each shape lower the result. A river counts as lava within
        // LavaHalf (4) of its centre line, a vent within its radius and the crater within
        // CraterLava (8), so the value is negative inside any of them.
        var value = float.MaxValue;
        foreach (var river in LavaRivers)
        {
            value = MathF.Min(value, AdventureMaps.PolylineDistance(x, z, river) - LavaHalf);
        }
        foreach (var vent in Vents)
        {
            value = MathF.Min(value, AdventureMaps.Dist(x, z, vent.X, vent.Z) - vent.Radius);
        }
        return MathF.Min(value, AdventureMaps.Dist(x, z, CraterCenter.X, CraterCenter.Z) - CraterLava);
    }

    /// <summary>Nearest bridge distance and local 0..1 progress from the first footing.</summary>
    public static float BridgeDistance(float x, float z, out float along)
    {
        // Only a strictly closer bridge replaces the best one, so a tie keeps the earlier bridge;
        // with no bridges the distance stays MaxValue and along stays 0.
        var best = float.MaxValue;
        along = 0;
        foreach (var b in Bridges)
        {
            var value = AdventureMaps.SegmentDistance(x, z, b.A.X, b.A.Z, b.B.X, b.B.Z, out var s);
            if (value < best)
            {
                best = value;
                along = s;
            }
        }
        return best;
    }

    private static float Ground(float x, float z)
    {
        // Base height of 6 plus two layers of SummitAbyssSite.Value, a broad one scaled by 1.8 and
        // a finer one scaled by 0.5.
        return GroundHeight
               + 1.8f * SummitAbyssSite.Value(x * 0.025f, z * 0.025f, 171)
               + 0.5f * SummitAbyssSite.Value(x * 0.09f, z * 0.09f, 172);
    }

    /// <summary>The terrain height at a world position.</summary>
    public static float Height(float x, float z)
    {
        var y = Ground(x, z);

        var lava = LavaDistance(x, z);
        var bridge = BridgeDistance(x, z, out _);
        // into is 1 inside lava and falls as the lava distance rises from -1 to 2.5; load is 0
        // within BridgeHalf + 0.5 (3.7) of a bridge and reaches 1 at 6.2. The product drops the
        // ground by up to LavaSink in lava but not under or beside a bridge.
        var into = 1 - AdventureMaps.Smooth(-1, 2.5f, lava);
        var load = AdventureMaps.Smooth(BridgeHalf + 0.5f, BridgeHalf + 3, bridge);
        y -= LavaSink * into * load;

        // A raised rim rings the crater.
        var crater = AdventureMaps.Dist(x, z, CraterCenter.X, CraterCenter.Z);
        // A Gaussian ring peaking 13.68 units from the centre: there it adds the full 6, and at
        // 18.68 units it adds 6·e⁻¹, about 2.2.
        var rim = MathF.Exp(-MathF.Pow((crater - 13.68f) / 5f, 2));
        y += CraterRimHeight * rim;

        // The larger of |x| and |z| gives a square edge, roughened by up to five times the noise
        // value. The wall ramps from 240 to 258 and is squared, so it adds up to 38 units.
        var edge = MathF.Max(MathF.Abs(x), MathF.Abs(z)) + 5f * SummitAbyssSite.Value(x * 0.05f, z * 0.05f, 173);
        var wall = AdventureMaps.Smooth(RimStart, RimWalk + 22, edge);
        y += 38 * wall * wall;
        return y;
    }

    /// <summary>True when a position is on a bridge deck.</summary>
    public static bool OnBridge(float x, float z)
    {
        return BridgeDistance(x, z, out _) <= BridgeWalkHalf;
    }

    /// <summary>True when a position may walk.</summary>
    public static bool IsWalkable(float x, float z)
    {
        // Beyond RimWalk nothing is walkable, bridges included.
        if (MathF.Max(MathF.Abs(x), MathF.Abs(z)) > RimWalk)
        {
            return false;
        }
        // Bridges are checked before lava, so a deck over a channel is walkable even though lava
        // lies beneath it.
        if (OnBridge(x, z))
        {
            return true;
        }
        if (LavaDistance(x, z) < Clearance || AdventureMaps.Dist(x, z, CraterCenter.X, CraterCenter.Z) < CraterRadius)
        {
            return false;
        }
        // Slope is measured on Height, so sinks, the crater rim and the outer wall all feed into
        // this limit.
        return AdventureMaps.Slope(Height, x, z) <= MaxWalkSlope;
    }

    /// <summary>Ordered stops across the site, from the first arrival to the last.</summary>
    public static List<(float X, float Z)> RouteWaypoints()
    {
        return new List<(float X, float Z)>
        {
            // Between the arrivals, each P stop is the midpoint of a bridge: (214, 155) lies
            // between footings (180, 155) and (248, 155), and (625, 210) between (625, 175) and
            // (625, 245); the other three follow the same pattern.
            AdventureMaps.Arrival(Level, 0),
            AdventureMaps.Arrival(Level, 1),
            P(214, 155),
            P(625, 210),
            P(335, 405),
            AdventureMaps.Arrival(Level, 2),
            P(335, 612),
            P(660, 830),
            AdventureMaps.Arrival(Level, 3),
        };
    }
}
