namespace Obverio.Shared;

/// <summary>Orcish Valley. Nineteen islands over a sunken riverbed, joined by stone bridges that NPC patrols march over.
/// The riverbed and every plateau are sampled by the same field, the bridge decks carry the plateau heights they meet,
/// and a square rim wall closes the map's edge.</summary>
public static class OrcValleySite
{
    private static float[]? _land;
    private const int FieldSize = 512;
    private static readonly object FieldLock = new();

    /// <summary>World level of the valley.</summary>
    public const int Level = 16;
    /// <summary>World spans -HalfSize..HalfSize on both axes.</summary>
    public const float HalfSize = 256f;
    /// <summary>The plateaux' base height.</summary>
    public const float PlateauHeight = 8f;
    /// <summary>The sunken riverbed the islands front onto.</summary>
    public const float RiverBed = -1.6f;
    /// <summary>Half-width of the fringe between a bank and the riverbed, where the height blends down.</summary>
    public const float BankWidth = 4.5f;
    /// <summary>Half-width of a bridge's walkable span.</summary>
    public const float BridgeWalkHalf = 2.6f;
    /// <summary>Half-width of a bridge deck as drawn.</summary>
    public const float BridgeHalf = 3.2f;
    /// <summary>Where the rim wall starts to rise.</summary>
    public const float RimStart = 232f;
    /// <summary>Beyond this distance from the centre nothing is walkable.</summary>
    public const float RimWalk = 228f;
    /// <summary>Steepest slope still walkable.</summary>
    public const float MaxWalkSlope = 0.8f;
    /// <summary>How far a bridge's foundations reach past each end onto the land.</summary>
    public const float BridgeLandReach = 6f;

    public static bool Is(int level) => level == Level;

    // -- The land is plain data, authored in a 1008-px pixel space; site coordinates scale by 512/1008 onto the map.

    private static (float X, float Z) P(float px, float py) => (px * (512f / 1008f) - HalfSize, py * (512f / 1008f) - HalfSize);

    private static (float X, float Z)[] Poly(params float[] xy)
    {
        // Coordinates are read in x,y pairs, and a trailing odd value is dropped by the integer
        // division.
        var pts = new (float X, float Z)[xy.Length / 2];
        for (int i = 0; i < pts.Length; i++) pts[i] = P(xy[i * 2], xy[i * 2 + 1]);
        return pts;
    }

    public static readonly (float X, float Z)[][] Islands =
    {
        Poly(70f,90f, 140f,60f, 270f,80f, 280f,140f, 220f,185f, 110f,190f, 65f,160f),
        Poly(320f,70f, 420f,50f, 560f,60f, 600f,110f, 560f,170f, 420f,165f, 330f,130f),
        Poly(620f,60f, 700f,55f, 800f,110f, 830f,200f, 790f,230f, 700f,190f, 615f,110f),
        Poly(840f,60f, 950f,50f, 950f,160f, 920f,250f, 860f,240f, 845f,140f),
        Poly(130f,220f, 260f,210f, 420f,215f, 430f,270f, 330f,330f, 270f,420f, 190f,350f, 115f,250f),
        Poly(465f,195f, 600f,185f, 720f,235f, 820f,280f, 800f,330f, 700f,335f, 560f,300f, 460f,250f),
        Poly(840f,290f, 930f,280f, 955f,330f, 910f,365f, 840f,360f),
        Poly(20f,380f, 110f,360f, 175f,400f, 185f,520f, 160f,620f, 90f,640f, 20f,600f),
        Poly(225f,470f, 300f,460f, 360f,510f, 370f,600f, 320f,640f, 225f,620f, 215f,540f),
        Poly(335f,355f, 690f,360f, 650f,470f, 560f,640f, 510f,670f, 450f,620f, 370f,500f),
        Poly(700f,390f, 745f,385f, 755f,480f, 740f,650f, 700f,650f, 690f,520f),
        Poly(780f,425f, 890f,415f, 960f,450f, 970f,560f, 950f,665f, 860f,670f, 800f,600f, 775f,480f),
        Poly(180f,670f, 290f,660f, 395f,680f, 400f,760f, 360f,815f, 275f,815f, 195f,750f),
        Poly(450f,715f, 530f,705f, 580f,730f, 575f,785f, 500f,800f, 450f,775f),
        Poly(615f,690f, 720f,680f, 830f,705f, 830f,770f, 760f,795f, 640f,790f, 605f,740f),
        Poly(845f,710f, 920f,700f, 965f,735f, 960f,830f, 890f,840f, 845f,785f),
        Poly(60f,740f, 150f,760f, 240f,830f, 280f,900f, 260f,965f, 150f,965f, 65f,900f),
        Poly(400f,840f, 520f,825f, 700f,830f, 750f,870f, 730f,950f, 560f,960f, 420f,950f, 395f,890f),
        Poly(775f,860f, 870f,855f, 940f,880f, 940f,945f, 850f,955f, 775f,920f),
    };

    public static readonly ((float X, float Z) A, (float X, float Z) B)[] Bridges =
    {
        (P(265f,115f), P(340f,105f)),
        (P(585f,100f), P(635f,95f)),
        (P(805f,150f), P(870f,150f)),
        (P(200f,165f), P(200f,240f)),
        (P(500f,150f), P(500f,215f)),
        (P(750f,195f), P(760f,265f)),
        (P(890f,225f), P(890f,305f)),
        (P(800f,305f), P(860f,320f)),
        (P(405f,240f), P(480f,230f)),
        (P(320f,300f), P(410f,385f)),
        (P(600f,290f), P(600f,385f)),
        (P(175f,290f), P(130f,400f)),
        (P(165f,520f), P(245f,530f)),
        (P(345f,555f), P(425f,555f)),
        (P(110f,610f), P(215f,700f)),
        (P(285f,610f), P(285f,690f)),
        (P(220f,745f), P(150f,805f)),
        (P(385f,735f), P(470f,740f)),
        (P(510f,640f), P(510f,735f)),
        (P(500f,780f), P(500f,865f)),
        (P(630f,440f), P(720f,440f)),
        (P(735f,520f), P(800f,520f)),
        (P(720f,625f), P(720f,710f)),
        (P(900f,640f), P(900f,735f)),
        (P(815f,740f), P(865f,745f)),
        (P(680f,770f), P(680f,855f)),
        (P(905f,815f), P(895f,885f)),
        (P(735f,895f), P(800f,895f)),
        (P(895f,345f), P(895f,450f)),
        (P(255f,905f), P(425f,900f)),
    };

    public static readonly AdventurePortalSpot[] Portals = BuildPortals();

    private static AdventurePortalSpot[] BuildPortals()
    {
        var list = new List<AdventurePortalSpot>();
        foreach (var (px, py) in new[] { (504f, 525f), (95f, 490f), (500f, 915f), (905f, 105f) })
        {
            var (x, z) = P(px, py);
            list.Add(new AdventurePortalSpot(x, z));
        }
        return list.ToArray();
    }

    public static readonly IReadOnlyList<AdventureSpot> SpawnSpots = BuildSpots();

    private static AdventureSpot[] BuildSpots()
    {
        var list = new List<AdventureSpot>();
        // Bandit camp tents - the safe hubs the patrols know.
        foreach (var (px, py) in new[]
                 { (235f, 300f), (770f, 300f), (430f, 470f), (600f, 470f), (520f, 590f), (510f, 755f), (175f, 900f) })
        {
            var (x, z) = P(px, py);
            list.Add(new AdventureSpot(x, z, 7f, "camp"));
        }
        // Wanderers scattered across the isles.
        foreach (var (px, py) in new[]
                 {
                     (170f, 130f), (460f, 110f), (720f, 140f), (900f, 160f), (890f, 325f), (100f, 560f), (295f, 550f),
                     (722f, 560f), (880f, 540f), (300f, 740f), (720f, 740f), (905f, 780f), (600f, 900f), (860f, 905f),
                 })
        {
            var (x, z) = P(px, py);
            list.Add(new AdventureSpot(x, z, 8f, "field"));
        }
        return list.ToArray();
    }

    /// <summary>Signed distance to the nearest bank of the isles, in world units: positive on land, negative over the
    /// river - read off the signed distance field.</summary>
    public static float LandDistance(float x, float z)
    {
        var field = LandField();
        // Cell centres sit at +0.5, so the half cell is taken off before bilinear sampling.
        // Clamping to FieldSize - 1.001 keeps ix + 1 and iz + 1 inside the 512-wide grid, so
        // points past the map edge reuse the border cells instead of indexing out of range.
        var fx = Math.Clamp(x + HalfSize - 0.5f, 0f, FieldSize - 1.001f);
        var fz = Math.Clamp(z + HalfSize - 0.5f, 0f, FieldSize - 1.001f);
        int ix = (int)fx, iz = (int)fz;
        float tx = fx - ix, tz = fz - iz;
        float a = AdventureMaps.Lerp(field[iz * FieldSize + ix], field[iz * FieldSize + ix + 1], tx);
        float b = AdventureMaps.Lerp(field[(iz + 1) * FieldSize + ix], field[(iz + 1) * FieldSize + ix + 1], tx);
        // Noise is added after sampling, so banks wobble by up to about 2.2 units around the
        // polygon outlines. Anything that tests LandDistance therefore sees the noisy bank, not
        // the raw polygons.
        return AdventureMaps.Lerp(a, b, tz) + 2.2f * SummitAbyssSite.Value(x * 0.07f, z * 0.07f, 161);
    }

    /// <summary>The union of the island polygons, rasterised once: positive = dry land, negative = open water, with
    /// cell (ix, iz) centred at world (ix + 0.5 - 256, iz + 0.5 - 256).</summary>
    private static float[] LandField()
    {
        // The field is built once, under the lock, on first use. Concurrent first callers wait and
        // then all get the same array. Later calls still take the lock, but they return at once.
        lock (FieldLock)
        {
            if (_land is not null) return _land;
            var field = new float[FieldSize * FieldSize];
            for (int iz = 0; iz < FieldSize; iz++)
                for (int ix = 0; ix < FieldSize; ix++)
                {
                    float x = ix + 0.5f - HalfSize;
                    float z = iz + 0.5f - HalfSize;
                    // -999 is the floor before any island is seen. With islands present, the max
                    // over all of them gives the union: inside any island is positive, and open
                    // water is minus the distance to the nearest bank.
                    float best = -999f;
                    foreach (var isle in Islands) best = MathF.Max(best, SignedDistance(x, z, isle));
                    field[iz * FieldSize + ix] = best;
                }
            _land = field;
            return field;
        }
    }

    /// <summary>Signed distance from (x,z) to a polygon's boundary: positive inside (crossing-number test), negative outside.</summary>
    private static float SignedDistance(float x, float z, (float X, float Z)[] poly)
    {
        bool inside = false;
        float d = float.MaxValue;
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
        {
            var (ax, az) = poly[i];
            var (bx, bz) = poly[j];
            // This is a crossing-number test. Each edge whose z range straddles z and crosses to
            // the right of x flips inside. The straddle check keeps bz - az from being zero.
            if ((az > z) != (bz > z) && x < (bx - ax) * (z - az) / (bz - az) + ax) inside = !inside;
            d = MathF.Min(d, AdventureMaps.SegmentDistance(x, z, ax, az, bx, bz, out _));
        }
        return inside ? d : -d;
    }

    /// <summary>The plateau top - the island ground with a gentle roll.</summary>
    private static float Plateau(float x, float z) =>
        PlateauHeight + 1.6f * SummitAbyssSite.Value(x * 0.03f, z * 0.03f, 162) + 0.4f * SummitAbyssSite.Value(x * 0.11f, z * 0.11f, 163);

    /// <summary>Height of the land alone - islands, sunken river and rim.</summary>
    private static float LandHeight(float x, float z)
    {
        // land runs 0..1, from 1 unit over the water to BankWidth inland. Ground therefore blends
        // from riverbed to plateau across roughly a 5.5-unit band at each bank.
        float land = AdventureMaps.Smooth(-1f, BankWidth, LandDistance(x, z));
        float h = AdventureMaps.Lerp(RiverBed + 0.4f * SummitAbyssSite.Value(x * 0.2f, z * 0.2f, 164), Plateau(x, z), land);
        float rim = MathF.Max(MathF.Abs(x), MathF.Abs(z)) + 5f * SummitAbyssSite.Value(x * 0.05f, z * 0.05f, 165);
        float t = AdventureMaps.Smooth(RimStart, 254f, rim);
        // The max of |x| and |z| makes the rim square. Squaring t gives a gentle start at RimStart
        // (232) and a 40-unit cliff by 254, just inside HalfSize 256.
        return h + 40f * t * t; // ring wall: the world simply ends in a square cliff edge
    }

    /// <summary>Horizontal distance to the nearest bridge span, and that span's deck height at the point.</summary>
    public static float BridgeDistance(float x, float z, out float deck)
    {
        float best = float.MaxValue;
        deck = 0f;
        foreach (var span in Bridges)
        {
            // Each span is lengthened by 6 (matching BridgeLandReach) at both ends, so the deck
            // runs on under the shore. Its end heights are then read from the plateau at those
            // extended points.
            var (start, end) = Extend(span.A, span.B, BridgeLandReach); // bank foundations reach under the shore edge
            float d = AdventureMaps.SegmentDistance(x, z, start.X, start.Z, end.X, end.Z, out float t);
            if (d < best)
            {
                best = d;
                // The deck height is interpolated along the span between the two plateau heights,
                // using t from SegmentDistance. A deck therefore slopes to meet both banks it
                // joins.
                deck = AdventureMaps.Lerp(Plateau(start.X, start.Z), Plateau(end.X, end.Z), t);
            }
        }
        return best;
    }

    /// <summary>The valley walks its island world: riverbed, banks, plateaux, bridge decks and the square rim -
    /// along with the temple gate site.</summary>
    public static float Height(float x, float z)
    {
        float h = LandHeight(x, z);
        float bd = BridgeDistance(x, z, out float deck);
        // Within 5.7 of a span's centreline the ground is pulled up toward the deck (deck - 0.05),
        // fully under the drawn half-width 3.2 and fading to plain land at 5.7. MathF.Max means a
        // bridge only raises ground and never cuts into a higher bank.
        if (bd < 5.7f) h = MathF.Max(h, AdventureMaps.Lerp(deck - 0.05f, h, AdventureMaps.Smooth(BridgeHalf, 5.7f, bd)));
        return TempleGateSite.Flatten(x, z, h);
    }

    public static ((float X, float Z), (float X, float Z)) Extend((float X, float Z) a, (float X, float Z) b, float reach)
    {
        // len is zero when A equals B, which would divide by zero. Every authored span has
        // distinct ends.
        float len = AdventureMaps.Dist(a.X, a.Z, b.X, b.Z);
        float ux = (b.X - a.X) / len * reach, uz = (b.Z - a.Z) / len * reach;
        return ((a.X - ux, a.Z - uz), (b.X + ux, b.Z + uz));
    }

    /// <summary>Bridge deck underfoot only - the climb up onto the deck happens at its banks, below the walkable cutoff.</summary>
    public static bool OnBridge(float x, float z) => BridgeDistance(x, z, out _) <= BridgeWalkHalf;

    public static bool IsWalkable(float x, float z)
    {
        // Past RimWalk (228) on either axis nothing is walkable, even on a bridge, so this test
        // must run before OnBridge.
        if (MathF.Max(MathF.Abs(x), MathF.Abs(z)) > RimWalk) return false;
        // Bridges are checked before the gate, distance and slope tests. A deck over water, or on
        // a slope above MaxWalkSlope, still counts as walkable.
        if (OnBridge(x, z)) return true;
        if (TempleGateSite.Blocks(x, z)) return false;
        // Land must lie at least 2.5 inside the noisy bank. This keeps walkers off the blended
        // bank slope even where it happens to be flat.
        return LandDistance(x, z) >= 2.5f && AdventureMaps.Slope(Height, x, z) <= MaxWalkSlope;
    }

    /// <summary>Shrubs keep clear of the banks, the bridges and everything authored on the land.</summary>
    public static bool AllowsPlants(float x, float z)
    {
        // The 7-unit bank margin is wider than the 2.5 used for walking, so plants stay further
        // inland than walkers need to.
        if (LandDistance(x, z) < 7f || BridgeDistance(x, z, out _) < 8f || TempleGateSite.Near(x, z, 12f)) return false;
        foreach (var p in Portals) if (AdventureMaps.Dist(x, z, p.X, p.Z) < 16f) return false;
        // Only camps get a clearance, their radius plus 4 (7 + 4 = 11). Field spots do not block
        // plants.
        foreach (var s in SpawnSpots) if (s.Kind == "camp" && AdventureMaps.Dist(x, z, s.X, s.Z) < s.Radius + 4f) return false;
        return true;
    }

    /// <summary>NPC patrol routes: each bridge end is linked to the nearest portal or spawn spot on its own island.</summary>
    public static List<(float X, float Z)[]> Trails()
    {
        var hubs = new List<(float X, float Z)>();
        foreach (var p in Portals) hubs.Add((p.X, p.Z));
        foreach (var s in SpawnSpots) hubs.Add((s.X, s.Z));
        var trails = new List<(float X, float Z)[]>();
        foreach (var span in Bridges)
            foreach (var end in new[] { span.A, span.B })
            {
                var best = hubs[0];
                float bestD = float.MaxValue;
                foreach (var h in hubs)
                {
                    float d = AdventureMaps.Dist(end.X, end.Z, h.X, h.Z);
                    // Hubs are only taken from the same island as the bridge end. When none
                    // qualifies, bestD stays at MaxValue and that end gets no trail, so ends may
                    // be dropped and the list may be shorter than twice the number of bridges.
                    if (d < bestD && SameIsland(end, h)) { bestD = d; best = h; }
                }
                if (bestD < float.MaxValue) trails.Add(new[] { end, best });
            }
        return trails;
    }

    /// <summary>The island index containing (x,z) - first hit in list order - or -1 for open water.</summary>
    public static int IslandAt(float x, float z)
    {
        for (int i = 0; i < Islands.Length; i++)
            if (SignedDistance(x, z, Islands[i]) > 0f) return i;
        return -1;
    }

    private static bool SameIsland((float X, float Z) a, (float X, float Z) b)
    {
        int i = IslandAt(a.X, a.Z);
        // Open water (-1) never matches, so two points that are both in the water are not on the
        // same island.
        return i >= 0 && i == IslandAt(b.X, b.Z);
    }

    public static List<(float X, float Z)> RouteWaypoints() => new()
    {
        AdventureMaps.Arrival(Level, 0), AdventureMaps.Arrival(Level, 1), AdventureMaps.Arrival(Level, 2), AdventureMaps.Arrival(Level, 3),
        AdventureMaps.Arrival(Level, 0),
    };
}
