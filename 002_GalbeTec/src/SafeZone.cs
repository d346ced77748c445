/*
 * Holds one static main circle plus a list of extra circles and answers whether a point lies in
 * any of them, measuring on the horizontal plane only.
 */
using System.Collections.Generic;
using Godot;

/// <summary>Schutzzonen: Kreis um den Startpunkt und zusätzlich
/// hinzugefügte Kreise.</summary>
public static class SafeZone
{
    public const float DefaultRadius = 22f;

    public static Vector3 Center { get; private set; }
    public static float Radius { get; private set; }

    /// <summary>Weitere Schutzkreise neben dem Startpunkt. Werden bei Set und
    /// Clear geleert.</summary>
    private static readonly List<(Vector3 Center, float Radius)> Extra = new();

    public static bool Active => Radius > 0f;

    public static void Set(Vector3 center, float radius = DefaultRadius)
    {
        Center = center;
        Radius = radius;
        Extra.Clear();
    }

    public static void Clear()
    {
        Radius = 0f;
        Extra.Clear();
    }

    public static void AddCircle(Vector3 center, float radius) => Extra.Add((center, radius));

    /// <summary>
    /// Height is ignored: a point 20 units above a centre with radius 22 still counts as inside.
    /// Margin widens only the extra circles.
    /// </summary>
    public static bool InExtra(Vector3 position, float margin = 0f)
    {
        foreach ((Vector3 center, float radius) in Extra)
        {
            Vector3 flat = position - center;
            flat.Y = 0;
            if (flat.Length() <= radius + margin) return true;
        }
        return false;
    }

    public static bool Contains(Vector3 position)
    {
        // Extra circles count even when the main circle is inactive, for example after Set with
        // radius 0.
        if (InExtra(position)) return true;
        if (!Active) return false;
        Vector3 flat = position - Center;
        flat.Y = 0;
        return flat.Length() <= Radius;
    }
}
