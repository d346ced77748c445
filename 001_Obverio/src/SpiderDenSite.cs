/*
 * Describes a fixed cave level as circular chambers joined by bent tunnels, and answers terrain
 * queries over it. WallDistance is the core: it returns a signed distance to the nearest chamber
 * or tunnel and that shape's floor height, and Height, IsWalkable and Inside all build on it.
 * Tunnels, Portals and SpawnSpots are computed once from the Chambers and Links tables by static
 * initializers. Those run in declaration order, so the tables must stay declared above them.
 */
using System;
using System.Collections.Generic;

public static class SpiderDenSite
{
    public const int Level = 15;
    public const float HalfSize = 100f;
    public const int HeightmapSize = 256;
    public const float TunnelHalf = 4.2f;
    public const float EdgeMargin = 0.8f;
    public const float WallRise = 24f;
    public const float CeilingY = 23f;
    public const float MaxWalkSlope = 0.8f;
    /// <summary>
    /// Entrance and exit both point at chambers of kind "gate"; NestIndex points at the single
    /// "nest" chamber.
    /// </summary>
    public const int EntranceIndex = 0;
    public const int NestIndex = 5;
    public const int ExitIndex = 12;

    /// <summary>
    /// R is the chamber's floor radius and H is its floor height; Kind is compared as a plain
    /// string elsewhere.
    /// </summary>
    public readonly record struct Chamber(float X, float Z, float R, float H, string Kind);

    /// <summary>
    /// Line is the tunnel's centre polyline from the From chamber centre to the To chamber centre,
    /// and Length is its arc length.
    /// </summary>
    public sealed record Tunnel(int From, int To, (float, float)[] Line, float Length);

    public static readonly Chamber[] Chambers = new[]
    {
        new Chamber { X = -72f, Z = -64f, R = 9f, H = 6f, Kind = "gate" },
        new Chamber { X = -42f, Z = -50f, R = 10f, H = 6f, Kind = "room" },
        new Chamber { X = -8f, Z = -72f, R = 7f, H = 8f, Kind = "room" },
        new Chamber { X = -48f, Z = -14f, R = 12f, H = 4f, Kind = "room" },
        new Chamber { X = 6f, Z = -34f, R = 9f, H = 6f, Kind = "room" },
        new Chamber { X = 30f, Z = 14f, R = 22f, H = 2f, Kind = "nest" },
        new Chamber { X = -66f, Z = 26f, R = 8f, H = 4f, Kind = "room" },
        new Chamber { X = -26f, Z = 46f, R = 10f, H = 3f, Kind = "room" },
        new Chamber { X = 64f, Z = -52f, R = 8f, H = 9f, Kind = "room" },
        new Chamber { X = 74f, Z = 2f, R = 9f, H = 6f, Kind = "room" },
        new Chamber { X = 58f, Z = 58f, R = 11f, H = 4f, Kind = "room" },
        new Chamber { X = 8f, Z = 72f, R = 8f, H = 2f, Kind = "room" },
        new Chamber { X = -56f, Z = 74f, R = 9f, H = 3f, Kind = "gate" },
        new Chamber { X = -80f, Z = -20f, R = 5f, H = 4f, Kind = "brood" },
        new Chamber { X = 36f, Z = -70f, R = 5f, H = 8f, Kind = "brood" },
        new Chamber { X = 84f, Z = 40f, R = 5f, H = 6f, Kind = "brood" }
    };

    /// <summary>
    /// Each link joins two chamber indices; Offset pushes the tunnel's midpoint sideways so the
    /// tunnel bends instead of running straight.
    /// </summary>
    private static readonly (int From, int To, float Offset)[] Links =
    {
        (0, 1, 2f), (1, 2, -4f), (1, 3, 3f), (2, 4, 4f),
        (3, 4, -5f), (4, 5, 3f), (3, 6, -4f), (6, 7, 4f),
        (7, 5, -5f), (7, 12, 3f), (4, 8, -6f), (8, 9, 5f),
        (9, 5, 2f), (9, 10, -5f), (10, 11, 4f), (11, 7, -3f),
        (10, 5, -2f), (3, 13, 2f), (2, 14, -3f), (9, 15, 3f)
    };

    private static Tunnel[] BuildTunnels()
    {
        var tunnels = new List<Tunnel>();
        foreach (var (from, to, offset) in Links)
        {
            var a = Chambers[from];
            var b = Chambers[to];
            float dx = b.X - a.X;
            float dz = b.Z - a.Z;
            float length = AdventureMaps.Dist(a.X, a.Z, b.X, b.Z);
            // (-dz, dx) / length is the unit normal to the chamber-to-chamber line. For link (0,
            // 1, 2), dx = 30 and dz = 14, so length ≈ 33.11, the normal ≈ (-0.423, 0.906) and the
            // midpoint ≈ (-57.85, -55.19).
            float perpX = -dz / length;
            float perpZ = dx / length;
            var mid = ((a.X + b.X) * 0.5f + perpX * offset, (a.Z + b.Z) * 0.5f + perpZ * offset);
            var polyline = new[] { (A: a.X, B: a.Z), mid, (A: b.X, B: b.Z) };
            // Length is measured along the bent path, not straight between centres, so the floor
            // blend in WallDistance runs the full tunnel.
            float total = AdventureMaps.Dist(a.X, a.Z, mid.Item1, mid.Item2) +
                          AdventureMaps.Dist(mid.Item1, mid.Item2, b.X, b.Z);
            tunnels.Add(new Tunnel(from, to, polyline, total));
        }

        return tunnels.ToArray();
    }

    public static readonly Tunnel[] Tunnels = BuildTunnels();

    private static AdventurePortalSpot PortalIn(int chamber)
    {
        var c = Chambers[chamber];
        // Moves the portal 4 units further out along the ray from the map origin through the
        // chamber centre.
        float length = MathF.Sqrt(c.X * c.X + c.Z * c.Z);
        return new AdventurePortalSpot(c.X + c.X / length * 4f, c.Z + c.Z / length * 4f);
    }

    public static readonly AdventurePortalSpot[] Portals =
        { PortalIn(EntranceIndex), PortalIn(ExitIndex) };

    /// <summary>
    /// The result is negative inside any chamber or tunnel and grows with distance beyond the
    /// nearest edge. Floor takes the height of whichever shape is nearest, so near a junction it
    /// switches to the closer one.
    /// </summary>
    public static float WallDistance(float x, float z, out float floor)
    {
        float distance = float.MaxValue;
        floor = 0f;
        foreach (var chamber in Chambers)
        {
            float d = AdventureMaps.Dist(x, z, chamber.X, chamber.Z) - chamber.R;
            if (d < distance)
            {
                distance = d;
                floor = chamber.H;
            }
        }

        foreach (var tunnel in Tunnels)
        {
            // at holds the arc length covered by earlier segments, so along becomes the distance
            // from the From centre to the closest point on the tunnel.
            float at = 0f;
            for (int i = 1; i < tunnel.Line.Length; i++)
            {
                var p = tunnel.Line[i - 1];
                var q = tunnel.Line[i];
                float segment = AdventureMaps.Dist(p.Item1, p.Item2, q.Item1, q.Item2);
                float d = AdventureMaps.SegmentDistance(x, z, p.Item1, p.Item2, q.Item1, q.Item2, out float t)
                          - TunnelHalf;
                if (d < distance)
                {
                    var a = Chambers[tunnel.From];
                    var b = Chambers[tunnel.To];
                    float along = at + t * segment;
                    distance = d;
                    // Blends from the From chamber's height to the To chamber's height, weighted
                    // by Smooth of along between a.R and Length - b.R, which start and end at the
                    // two chamber rims.
                    floor = AdventureMaps.Lerp(a.H, b.H, AdventureMaps.Smooth(a.R, tunnel.Length - b.R, along));
                }

                at += segment;
            }
        }

        return distance;
    }

    public static float Height(float x, float z)
    {
        float distance = WallDistance(x, z, out float floor);
        float rough = 0.12f * SummitAbyssSite.Value(x * 0.35f, z * 0.35f, 151);
        // Inside, the ground stays near the floor height with only a small roughness added.
        if (distance <= 0f)
        {
            return floor + rough;
        }

        float uneven = SummitAbyssSite.Value(x * 0.12f, z * 0.12f, 152);
        // Outside, the walls rise by up to WallRise, and the uneven term varies the distance over
        // which they climb.
        return floor + rough + WallRise * AdventureMaps.Smooth(0.2f, 3.6f + uneven, distance);
    }

    /// <summary>
    /// A point must lie at least EdgeMargin inside the cave and not be too steep; a point just on
    /// the rim counts as Inside but not as walkable.
    /// </summary>
    public static bool IsWalkable(float x, float z)
    {
        return WallDistance(x, z, out _) <= -EdgeMargin &&
               AdventureMaps.Slope(Height, x, z) <= MaxWalkSlope;
    }

    public static bool Inside(float x, float z)
    {
        return WallDistance(x, z, out _) <= 0f;
    }

    /// <summary>
    /// Only chamber circles are checked, never tunnels. Where circles overlap, the earliest chamber
    /// in the array wins, and points outside every chamber give an empty string.
    /// </summary>
    public static string KindAt(float x, float z)
    {
        foreach (var chamber in Chambers)
        {
            if (AdventureMaps.Dist(x, z, chamber.X, chamber.Z) <= chamber.R)
            {
                return chamber.Kind;
            }
        }

        return string.Empty;
    }

    private static AdventureSpot[] BuildSpots()
    {
        var list = new List<AdventureSpot>();
        foreach (var chamber in Chambers)
        {
            if (chamber.Kind == "gate")
            {
                continue;
            }

            // Gates get no spawn spot. Brood chambers become "niche" spots and all others, the
            // nest included, become "room", each with 70% of the chamber radius.
            list.Add(new AdventureSpot(chamber.X, chamber.Z, chamber.R * 0.7f,
                chamber.Kind == "brood" ? "niche" : "room"));
        }

        return list.ToArray();
    }

    public static readonly IReadOnlyList<AdventureSpot> SpawnSpots = BuildSpots();

    public static List<(float x, float z)> Landmarks()
    {
        var points = new List<(float, float)>();
        foreach (var chamber in Chambers)
        {
            points.Add((chamber.X, chamber.Z));
        }

        return points;
    }

    public static List<(float x, float z)> RouteWaypoints()
    {
        var points = new List<(float, float)> { AdventureMaps.Arrival(Level, 0) };
        // Between the two arrivals, this fixed order visits every chamber except the two gates
        // once; Level (15) is used here as the index of the last brood chamber.
        int[] order = { 1, 2, 14, 4, 8, 9, Level, 5, 10, 11, 7, 6, 3, 13 };
        foreach (int i in order)
        {
            points.Add((Chambers[i].X, Chambers[i].Z));
        }

        points.Add(AdventureMaps.Arrival(Level, 1));
        return points;
    }

    public static bool Is(int level) => level == Level;
}
