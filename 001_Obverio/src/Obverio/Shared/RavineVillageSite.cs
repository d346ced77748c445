/*
 * Defines the fixed layout of the village on level 2: its center, the flat and safe radii, NPC and
 * building placements, and a polyline axis that ends at the center. Apply reshapes a base terrain
 * height so that raised rims line the axis and ring the village, while a floor along the axis and
 * around the center is pulled down toward FloorHeight.
 */
namespace Obverio.Shared;

public static class RavineVillageSite
{
    public const int Level = 2;
    public const float CenterX = -176, CenterZ = -184;
    public const float FlatRadius = 26, SafeRadius = 32;
    public const float FloorHeight = 4.5f, FloorHalf = 8, WallWidth = 9, MassifFade = 8;

    /// <summary>
    /// The polyline runs from outside the village in to its center; distances along it are measured
    /// from the first point.
    /// </summary>
    public static readonly (float X, float Z)[] Axis =
    {
        (-84, -140.3f), (-86, -160),
        (-96, -176), (-120, -185), (-150, -187), (CenterX, CenterZ)
    };

    public static readonly (NpcKind Kind, float X, float Z)[] Npcs =
    {
        (NpcKind.Blacksmith, -176, -193),
        (NpcKind.Storekeeper, -176, -175),
        (NpcKind.Merchant, -185, -184),
        (NpcKind.Teleporter, MathF.Round(-169.6f, 1), MathF.Round(-177.6f, 1)),
    };

    public static readonly (string Model, float X, float Z, float Bay)[] Buildings =
    {
        ("res://assets/buildings/schmiede.glb", -176, -201, 11),
        ("res://assets/buildings/lager.glb", -176, -167, 12),
        ("res://assets/buildings/markt.glb", -193, CenterZ, 11),
        ("res://assets/buildings/zelt.glb", MathF.Round(-164.7f, 1), MathF.Round(-172.7f, 1), 6),
    };

    public static bool Is(int level) => level == Level;
    public static (float X, float Z, float R) SafeCircle => (CenterX, CenterZ, SafeRadius);
    public static void AddSafeCircle(ServerMap map, int level) { if (Is(level)) map.SafeCircles.Add(SafeCircle); }
    /// <summary>
    /// Falls back to the village center if no teleporter row exists.
    /// </summary>
    public static (float X, float Z) TeleporterSpot
    {
        get
        {
            foreach (var (kind, x, z) in Npcs) if (kind == NpcKind.Teleporter) return (x, z);
            return (CenterX, CenterZ);
        }
    }

    /// <summary>
    /// Uses FlatRadius rather than SafeRadius; a positive margin widens the circle.
    /// </summary>
    public static bool InVillage(float x, float z, float margin = 0)
    {
        float dx = x - CenterX, dz = z - CenterZ;
        return dx * dx + dz * dz <= (FlatRadius + margin) * (FlatRadius + margin);
    }

    public static float AxisLength
    {
        get
        {
            float s = 0;
            for (int i = 1; i < Axis.Length; i++)
                s += MathF.Sqrt((Axis[i].X - Axis[i - 1].X) * (Axis[i].X - Axis[i - 1].X)
                    + (Axis[i].Z - Axis[i - 1].Z) * (Axis[i].Z - Axis[i - 1].Z));
            return s;
        }
    }

    /// <summary>
    /// Projects the point onto each segment, clamping it to the segment ends, and keeps the nearest
    /// projection. along is the path length from the first axis point to that projection; on ties,
    /// the earlier segment wins.
    /// </summary>
    public static float DistanceToAxis(float x, float z, out float along)
    {
        float best = float.MaxValue;
        along = 0;
        float acc = 0;
        for (int i = 1; i < Axis.Length; i++)
        {
            var (ax, az) = Axis[i - 1];
            var (bx, bz) = Axis[i];
            float ex = bx - ax, ez = bz - az;
            float len = MathF.Sqrt(ex * ex + ez * ez);
            float u = len > 0 ? Math.Clamp(((x - ax) * ex + (z - az) * ez) / (len * len), 0, 1) : 0;
            float px = ax + ex * u, pz = az + ez * u;
            float dist = MathF.Sqrt((x - px) * (x - px) + (z - pz) * (z - pz));
            if (dist < best) { best = dist; along = acc + len * u; }
            acc += len;
        }
        return best;
    }

    private static float Smooth(float from, float to, float value)
    {
        float t = Math.Clamp((value - from) / (to - from), 0, 1);
        // Standard smoothstep 3t² − 2t³, which has zero slope at both ends.
        return t * t * (3 - 2 * t);
    }

    private static float RimHeight(float x, float z) =>
        24f + 5f * MathF.Sin(x * 0.11f) * MathF.Sin(z * 0.09f) + 2.5f * MathF.Sin((x + z) * 0.2f);

    /// <summary>
    /// The rim factor raises terrain to RimHeight near the axis beyond 18 units along it, and
    /// within 35 to 43 units of the center. It never lowers terrain, because of the Max. The floor
    /// factor then pulls toward exit, which runs from the base height at the axis start to
    /// FloorHeight by along 30. At the center, floor is 1 and along exceeds 30, so the result is
    /// 4.5.
    /// </summary>
    public static float Apply(float x, float z, float height)
    {
        float offset = DistanceToAxis(x, z, out float along);
        float radial = MathF.Sqrt((x - CenterX) * (x - CenterX) + (z - CenterZ) * (z - CenterZ));
        const float rimStart = 17;
        float axial = (1 - Smooth(rimStart, rimStart + 8, offset)) * Smooth(18, 50, along);
        const float radialStart = 35;
        float round = 1 - Smooth(radialStart, radialStart + 8, radial);
        float ridge = MathF.Max(axial, round);
        float rim = height + (MathF.Max(height, RimHeight(x, z)) - height) * ridge;
        float floorAxial = 1 - Smooth(FloorHalf, 17, offset);
        float floorRadial = 1 - Smooth(FlatRadius, 35, radial);
        float floor = MathF.Max(floorAxial, floorRadial);
        float exit = height + (FloorHeight - height) * Smooth(0, 30, along);
        return rim + (exit - rim) * floor;
    }
}
