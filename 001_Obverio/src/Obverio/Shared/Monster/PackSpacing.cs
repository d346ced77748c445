using System;
using System.Collections.Generic;

namespace Obverio.Shared.Monster;

/// <summary>
/// Hält die <b>Spawnzentren</b> der Rudel auseinander: zwei Zentren liegen nie näher
/// als <see cref="MinDistance"/> Einheiten beieinander.
/// Helferanteil: gemeinsame Rasterzellen, gemeinsamer <see cref="IsFree"/>-/<see cref="Claim"/>-Platzhalter.
/// </summary>
public sealed class PackSpacing
{
    /// <summary>Mindestabstand zwischen zwei Spawnzentren in Welt-Einheiten.</summary>
    public const float MinDistance = 8f;

    /// <summary>Kleinster Abstand eines Rudelmitglieds von seinem Spawnzentrum.</summary>
    public const float MemberMinRadius = 2.5f;

    /// <summary>Größter Abstand eines Rudelmitglieds von seinem Spawnzentrum.</summary>
    public const float MemberMaxRadius = 3.8f;

    /// <summary>
    /// Claimed centers bucketed into grid cells with side MinDistance.
    /// </summary>
    private readonly Dictionary<(int X, int Z), List<(float X, float Z)>> _cells = new();

    /// <summary>
    /// Floor keeps negative coordinates in the correct cell; a plain cast would merge cells -1 and
    /// 0.
    /// </summary>
    private static (int X, int Z) Cell(float x, float z)
        => ((int)MathF.Floor(x / MinDistance), (int)MathF.Floor(z / MinDistance));

    /// <summary>Ist der Punkt frei — liegt also kein vergebenes Spawnzentrum näher als <see cref="MinDistance"/>?</summary>
    public bool IsFree(float x, float z)
    {
        var (cx, cz) = Cell(x, z);
        // Because the cells are MinDistance wide, any center closer than MinDistance lies in the
        // 3×3 block around the point.
        for (int x1 = cx - 1; x1 <= cx + 1; x1++)
        for (int z1 = cz - 1; z1 <= cz + 1; z1++)
        {
            if (_cells.TryGetValue((x1, z1), out var cell))
            {
                foreach (var (cellX, cellZ) in cell)
                {
                    float dx = cellX - x;
                    float dz = cellZ - z;
                    // A strict less-than, so a center exactly 8 units away still counts as free.
                    if (dx * dx + dz * dz < MinDistance * MinDistance) return false;
                }
            }
        }
        return true;
    }

    /// <summary>Platzhalter vergeben — danach zählt das Zentrum für jedes weitere Rudel.</summary>
    public void Claim(float x, float z)
    {
        // Claim does not check IsFree; callers must test first, or centers can crowd together.
        var cell = Cell(x, z);
        if (!_cells.TryGetValue(cell, out var points))
            _cells[cell] = points = new List<(float, float)>();
        points.Add((x, z));
    }
}
