using Godot;

/// <summary>
/// Temple Island geometry, shared by <see cref="Level"/>'s terrain shaping.
/// Two bridges cross the water:
///
/// <list type="number">
/// <item><b>Bridge 1</b> runs along X at the temple centre's Z.</item>
/// <item><b>Bridge 2</b> runs outward from the temple island along
/// <see cref="Direction"/>, measured in XZ.</item>
/// </list>
/// </summary>
public static class TempleLayout
{
    /// <summary>
    /// Radius of the second island's flat summit; terrain blends back to its own height over the
    /// next 4.5 units.
    /// </summary>
    public const float Island2Radius = 7f;
    public const float Island2Height = 2.4f;
    /// <summary>Width of a fixed shore ledge at each bridge's meeting point with
    /// the water.</summary>
    public const float ShoreWidth = 4.5f;
    /// <summary>How far below its own axis line's level a bridge plank shows at
    /// each end.</summary>
    public const float EndSink = 0.4f;
    /// <summary>Extra sink along bridge 2's span, deepest at its middle — see
    /// <see cref="CarveBridge2"/>.</summary>
    public const float Bridge2StartSink = 0.7f;
    /// <summary>Half-width of bridge 1's deck (3 units wide). Terrain and
    /// collision both use this constant so they can't drift apart.</summary>
    public const float Bridge1HalfWidth = 3f;
    /// <summary>Half-width of bridge 2's deck (2.5 units wide) — see
    /// <see cref="Bridge1HalfWidth"/>.</summary>
    public const float Bridge2HalfWidth = 2.5f;

    /// <summary>
    /// Fixed world position, unlike the temple island, which comes from MapShape.
    /// </summary>
    public static Vector2 Island2Center => new(235.032f, -129.072f);

    /// <summary>Bridge 2's outward heading from the hub centre, in XZ, on a 35°
    /// bearing.</summary>
    public static readonly Vector2 Direction = new(
        Mathf.Cos(Mathf.DegToRad(35f)), Mathf.Sin(Mathf.DegToRad(35f)));

    /// <summary>Bridge 2's deck starts a short way outward along
    /// <see cref="Direction"/>.</summary>
    public static Vector2 Bridge2Start => MapShape.TempleIsland + Direction * 6f;
    /// <summary>
    /// Bridge 2 spans 22.5 units along Direction, from 6 to 28.5 out from the temple island.
    /// </summary>
    public static Vector2 Bridge2End => MapShape.TempleIsland + Direction * 28.5f;

    /// <summary>Bridge 1 runs along X from 166.5 to 201.5, at the temple
    /// centre's Z.</summary>
    public static Vector2 Bridge1Start => new(
        166.5f, MapShape.TempleCenter.Y);
    public static Vector2 Bridge1End => new(
        201.5f, MapShape.TempleCenter.Y);

    /// <summary>
    /// Distance from point to the closest point on segment a–b, with t clamped so ends act as round
    /// caps; a and b must differ or the division is by zero.
    /// </summary>
    private static float DistanceToSegment(Vector2 point, Vector2 a, Vector2 b)
    {
        var ab = b - a;
        var t = Mathf.Clamp((point - a).Dot(ab) / ab.LengthSquared(), 0f, 1f);
        return (point - (a + ab * t)).Length();
    }

    /// <summary>Whether XZ lies on either bridge's walkable deck.</summary>
    public static bool OnBridge(float x, float z)
    {
        // Maps without a temple have no bridges, so nothing counts as a deck.
        if (!MapShape.HasTemple) return false;
        var p = new Vector2(x, z);
        return DistanceToSegment(p, Bridge1Start, Bridge1End) <= Bridge1HalfWidth
            || DistanceToSegment(p, Bridge2Start, Bridge2End) <= Bridge2HalfWidth;
    }

    /// <summary>Raises the temple island's summit to the shared plateau level.</summary>
    public static float ApplyIsland2(float x, float z, float height)
    {
        if (!MapShape.HasTemple) return height;
        // At r ≤ 7 the result is the full 2.4 summit, at r ≥ 11.5 the terrain is untouched, with a
        // smooth blend between.
        float r = (new Vector2(x, z) - Island2Center).Length();
        return Mathf.Lerp(Island2Height, height,
            Mathf.SmoothStep(Island2Radius, Island2Radius + 4.5f, r));
    }

    /// <summary>Carves bridge 2's deck line: a descent from 11.3 at its start to
    /// 2 at its end, sunk further mid-span by <see cref="Bridge2StartSink"/>, and
    /// blended back into the terrain between 3 and 6 units off the
    /// centreline.</summary>
    public static float CarveBridge2(float x, float z, float height)
    {
        if (!MapShape.HasTemple) return height;
        var p = new Vector2(x, z);

        var start = Bridge2Start;
        var span = Bridge2End - start;
        // Projection parameter along the span, clamped to 0..1 so points past either end use the
        // end height.
        float t = Mathf.Clamp((p - start).Dot(span) / span.LengthSquared(), 0f, 1f);
        float distance = (p - (start + span * t)).Length();
        // Deck height at t = 0.5: lerp gives 6.65, minus 0.05 and the full 0.7 sine sink, so 5.9.
        // The ends get no sine sink.
        float deck = Mathf.Lerp(11.3f, 2f, t) - 0.05f - Bridge2StartSink * Mathf.Sin(Mathf.Pi * t);
        // Min only lowers terrain toward the deck and never raises it; past 6 units off the
        // centreline the original height is kept.
        return Mathf.Lerp(Mathf.Min(height, deck), height,
            Mathf.SmoothStep(3f, 6f, distance));
    }

    /// <summary>Whether pathing is impassable at this point: the water rings
    /// around the temple island and the second island, the temple ring near the
    /// coast, and the temple sea's low floor.</summary>
    public static bool IsBlocked(float x, float z, float height)
    {
        if (!MapShape.HasTemple) return false;
        var p = new Vector2(x, z);
        float center = (p - MapShape.TempleIsland).Length();
        // Water ring from 7.4 to 16 around the temple island; the core inside 7.4 stays walkable.
        if (center is > 7.4f and < 16f)
            return true;
        float island2 = (p - Island2Center).Length();
        // Blocks from 6.4 to 15 around the second island, so the summit edge just inside its
        // radius is blocked too.
        if (island2 is > (Island2Radius - 0.6f) and < (Island2Radius + 8f))
            return true;
        float ringDistance = MapShape.TempleDistance(x, z);
        // The temple ring only blocks where it is also within 26 of water, so the inland part of
        // the ring stays passable.
        if (ringDistance is > 22f and < 36f
            && MapShape.WaterDistance(x, z) < 26f)
            return true;
        // Inside the temple sea, only ground below 1.5 counts as blocked.
        return MapShape.InTempleSea(x, z) && height < 1.5f;
    }
}
