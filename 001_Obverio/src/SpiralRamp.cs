using System;

/// <summary>
/// A ramp wound as an Archimedean spiral around a centre: its centre line starts at StartRadius in
/// the direction StartAngle and winds TurnAngle radians to EndRadius, the radius changing evenly
/// with the angle. Every theta below is measured from StartAngle along the ramp, so the ramp
/// covers theta 0 to TurnAngle.
/// </summary>
public sealed record SpiralRamp(float CenterX, float CenterZ, float StartRadius, float EndRadius, float StartAngle, float TurnAngle)
{
    /// <summary>Radius change per radian; negative for a ramp winding inwards.</summary>
    private float RadiusPerRadian => (EndRadius - StartRadius) / TurnAngle;

    /// <summary>The radial distance between two neighbouring turns.</summary>
    public float TurnSpacing => MathF.Abs(RadiusPerRadian) * MathF.Tau;

    /// <summary>The length of the whole centre line.</summary>
    public float TotalLength => ArcLength(TurnAngle);

    /// <summary>The radius of the centre line at theta; outside 0 to TurnAngle the spiral is extended.</summary>
    public float CenterRadius(float theta) => StartRadius + RadiusPerRadian * theta;

    public float DistanceToCenter(float x, float z)
    {
        var dx = x - CenterX;
        var dz = z - CenterZ;
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>The point of the centre line at theta.</summary>
    public (float X, float Z) PointAt(float theta)
    {
        var radius = CenterRadius(theta);
        var angle = StartAngle + theta;
        return (CenterX + MathF.Cos(angle) * radius, CenterZ + MathF.Sin(angle) * radius);
    }

    /// <summary>The length of the centre line from its start to theta.</summary>
    public float ArcLength(float theta)
    {
        // ds = sqrt(r² + k²) dθ with dr = k dθ, so the length is the primitive of sqrt(r² + k²)
        // over r, divided by k; a ramp winding inwards has k < 0 and a falling r, which keeps it
        // positive.
        var k = RadiusPerRadian;
        return (Primitive(CenterRadius(theta)) - Primitive(StartRadius)) / k;

        float Primitive(float r)
        {
            var root = MathF.Sqrt(r * r + k * k);
            return 0.5f * (r * root + k * k * MathF.Log(r + root));
        }
    }

    /// <summary>The theta at which the centre line has run the given length, clamped to the ramp.</summary>
    public float ThetaAtLength(float length)
    {
        // Bisection, as ArcLength grows with theta.
        float low = 0f, high = TurnAngle;
        for (var i = 0; i < 24; i++)
        {
            var middle = (low + high) * 0.5f;
            if (ArcLength(middle) < length) low = middle;
            else high = middle;
        }
        return (low + high) * 0.5f;
    }

    /// <summary>
    /// The two turns on either side of a point, along the ray from the centre through it: low is
    /// the earlier turn, outside the point for a ramp winding inwards, and high the next one, a full
    /// turn later. Either may lie before the start or past the end of the ramp.
    /// </summary>
    public void Bracket(float x, float z, out float low, out float high, out float radius)
    {
        radius = DistanceToCenter(x, z);
        // The point's direction as a theta in [0, 2π); every turn through it is that plus whole turns.
        var phi = MathF.Atan2(z - CenterZ, x - CenterX) - StartAngle;
        phi -= MathF.Floor(phi / MathF.Tau) * MathF.Tau;
        // The theta where the centre line reaches the point's radius; the last turn through the
        // point's direction at or before it is the low one.
        var at = (radius - StartRadius) / RadiusPerRadian;
        low = phi + MathF.Floor((at - phi) / MathF.Tau) * MathF.Tau;
        high = low + MathF.Tau;
    }

    /// <summary>
    /// The nearer of the two turns around a point that lies on the ramp: the radial distance to its
    /// centre line, its theta and its centre radius. False when neither turn is on the ramp.
    /// </summary>
    public bool TryNearest(float x, float z, out float distance, out float theta, out float centerRadius)
    {
        Bracket(x, z, out var low, out var high, out var radius);
        distance = float.MaxValue;
        theta = 0f;
        centerRadius = 0f;
        ReadOnlySpan<float> turns = [low, high];
        foreach (var turn in turns)
        {
            if (turn < 0f || turn > TurnAngle) continue;
            var d = MathF.Abs(radius - CenterRadius(turn));
            if (d >= distance) continue;
            distance = d;
            theta = turn;
            centerRadius = CenterRadius(turn);
        }
        return distance < float.MaxValue;
    }
}
