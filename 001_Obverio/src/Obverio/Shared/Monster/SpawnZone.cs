using System;
using Obverio.Shared.Items;

namespace Obverio.Shared.Monster;

/// <summary>
/// Ein Spawngebiet aus <c>Obverio.Shared/Data/monsters.json</c>.
/// </summary>
public record SpawnZone(
    MonsterInfo Monster,
    string BaseName,
    int Count,
    float WanderRadius,
    float MinDistance,
    float MaxDistance,
    int PackMin = 1,
    int PackMax = 1,
    int Level = 0,
    float CenterX = 0f,
    float CenterZ = 0f,
    float AreaMinX = 0f,
    float AreaMaxX = 0f,
    float AreaMinZ = 0f,
    float AreaMaxZ = 0f,
    MonsterInfo[]? Team = null,
    bool RoamAnywhere = false)
{
    /// <summary>Ist das Gebiet eingegrenzt (sonst gilt die ganze Welt)?</summary>
    public bool HasArea => AreaMaxX > AreaMinX && AreaMaxZ > AreaMinZ;

    /// <summary>Liegt der Punkt im Gebiet? (Eingegrenzt: nur der Bereich zählt.)</summary>
    public bool InArea(float x, float z)
        => !HasArea || (x >= AreaMinX && x <= AreaMaxX && z >= AreaMinZ && z <= AreaMaxZ);

    /// <summary>Hat das Gebiet eine <see cref="Team"/>-Rotte?</summary>
    public bool HasTeam => Team is { Length: > 0 };

    /// <summary>Wie groß die nächste Horde hier ist: die Rottenliste, oder ein zufälliger Rudelwurf.</summary>
    public int GroupSize(IRandom rng) => HasTeam ? Team!.Length : RollPackSize(rng);

    /// <summary>Monsteraussehen des <paramref name="index"/>-ten Rottenmitglieds — ohne Rotte immer das Rudeltier.</summary>
    public MonsterInfo MemberInfo(int index) => HasTeam ? Team![Math.Clamp(index, 0, Team.Length - 1)] : Monster;

    /// <summary>
    /// Distanz eines Rudelmitglieds: der Zufallswert wird zwischen den
    /// <see cref="MinDistance"/>/<see cref="MaxDistance"/>-Quadraten (also flächengleich)
    /// interpoliert.
    /// </summary>
    public float RollDistance(float unit)
    {
        // Interpolates the squares so that points spread evenly over the ring's area. With Min 2,
        // Max 4 and unit 0.5, the result is √(4 + 0.5·12) = √10 ≈ 3.16, not 3.
        float minSquared = MinDistance * MinDistance;
        return MathF.Sqrt(minSquared + unit * (MaxDistance * MaxDistance - minSquared));
    }

    /// <summary>Wie viele die nächste Horde hier umfasst: zwischen <see cref="PackMin"/> und <see cref="PackMax"/>, begrenzt auf 1..4 (Viererrotte).</summary>
    public int RollPackSize(IRandom rng)
    {
        // Clamps to 1..4 regardless of the data, and max is never below min.
        var min = Math.Clamp(PackMin, 1, 4);
        var max = Math.Clamp(PackMax, min, 4);
        // With min 2, max 4 and a roll of 0.5, the size is 2 + 1 = 3. Math.Min guards a roll of
        // exactly 1.
        return Math.Min(max, min + (int)(rng.Next() * (max - min + 1)));
    }
}
