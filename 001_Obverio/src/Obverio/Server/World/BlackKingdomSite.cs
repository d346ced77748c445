using System.Numerics;

namespace Obverio.Server.World;

/// <summary>
/// Level 19's fixed place on the landscape.
/// </summary>
public static class BlackKingdomSite
{
    public const int Level = 19;

    /// <summary>The height of the plain the castle sits on.</summary>
    public const float PlainHeight = 6f;

    /// <summary>Walkable: the plain inside this radius, outside the castle block.</summary>
    public const float PlayRadius = 190f;

    /// <summary>
    /// Ground rises between these two radii, from the plain up to the peak ring.
    /// </summary>
    private const float MountainStart = 200f;
    private const float MountainEnd = 250f;

    /// <summary>Metres of climb from the plain to the peak ring.</summary>
    private const float MountainRise = 40f;

    public const float SpawnX = 0f;
    public const float SpawnZ = 30f;
    public const float CastleX = 0f;
    public const float CastleZ = -45f;

    /// <summary>Footprint width, centered on the castle.</summary>
    public const float CastleWidth = 70f;

    /// <summary>
    /// Half the side of the square castle block that is not walkable; it is narrower than half of
    /// CastleWidth.
    /// </summary>
    public const float CastleBlockHalf = 28f;

    /// <summary>The castle mesh.</summary>
    public const string CastleModel = "res://assets/buildings/burg1.glb";

    public static bool Is(int level) => level == Level;

    public static float Height(float x, float z)
    {
        // Height depends only on the distance from the origin, so the mountain forms a ring.
        float d = MathF.Sqrt(x * x + z * z);
        float u = Math.Clamp((d - MountainStart) / (MountainEnd - MountainStart), 0f, 1f);
        // Smoothstep u²(3−2u) gives zero slope at both edges. Example: halfway out, at d=225,
        // u=0.5 gives 6+0.5·40=26.
        return PlainHeight + u * u * (3f - 2f * u) * MountainRise;
    }

    public static bool InCastle(float x, float z) =>
        MathF.Abs(x - CastleX) <= CastleBlockHalf && MathF.Abs(z - CastleZ) <= CastleBlockHalf;

    /// <summary>
    /// Squared distances avoid a square root. PlayRadius sits inside MountainStart, so walkable
    /// ground is always flat.
    /// </summary>
    public static bool IsWalkable(float x, float z) => (x * x + z * z) <= PlayRadius * PlayRadius && !InCastle(x, z);

    /// <summary>
    /// Anything not walkable is marked None, including the castle block.
    /// </summary>
    public static byte GridCell(float x, float z) => IsWalkable(x, z) ? CellType.Red : CellType.None;
}

/// <summary>
/// Walk-grid cell values for the level's grid: None is not walkable, Red is open to players and
/// monsters alike.
/// </summary>
public static class CellType
{
    public const byte None = WalkGrid.Blocked;
    public const byte Red = WalkGrid.Open;
}
