/*
 * Only in a debug build, on map level 2 of the Blue kingdom and with OBVERIO_MONSTERPARADE set to
 * "1", this places every monster that has a model around a fixed point as a non-aggressive figure.
 * A 7 m grid is scanned inside a ring 46 to 120 m from that point. Usable ground points are sorted
 * nearest first and handed out in catalog order by No. Monsters beyond the number of free spots
 * are not placed, and a summary line is printed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using GalbeTec;

/// <summary>
/// Alle Monster am Dorf von Karte 2 aufstellen (Schalter OBVERIO_MONSTERPARADE).
/// Nur für Screenshot-Kontrolle, die sonst umständliche Überflüge braucht.
/// </summary>
public static class MonsterDebugVillage
{
    private const float Step = 7f;
    private const float MinDistance = 46f;
    private const float MaxDistance = 120f;
    private const float MinHeight = 3f;
    private const float MinFlat = 0.92f;

    public static void Place(Node3D root, Terrain3D terrain)
    {
        if (!OS.IsDebugBuild() || GameSession.MapLevel != 2 || GameSession.Kingdom != KingdomId.Blue)
            return;
        if (DebugEnv.Get("OBVERIO_MONSTERPARADE") != "1")
            return;

        List<MonsterInfo> catalog = MonsterData.All
            .Where(m => !string.IsNullOrEmpty(m.ModelPath))
            .OrderBy(m => m.No)
            .ToList();
        List<Vector3> spots = new();
        Vector3 center = new(-176f, 0f, -184f);
        float limit = 248f;
        for (float x = center.X - MaxDistance; x <= center.X + MaxDistance; x += Step)
        {
            for (float z = center.Z - MaxDistance; z <= center.Z + MaxDistance; z += Step)
            {
                float distance = new Vector2(x - center.X, z - center.Z).Length();
                if (distance < MinDistance || distance > MaxDistance)
                    continue;
                // The ring alone is not enough: x = -296 lies exactly 120 m from the centre on the
                // X axis, but |x| = 296 exceeds 248, so it is skipped.
                if (Mathf.Abs(x) > limit || Mathf.Abs(z) > limit)
                    continue;
                Vector3 probe = new(x, 0, z);
                probe.Y = TerrainBuilder.HeightAt(terrain, probe);
                // A normal Y of at least 0.92 rejects slopes steeper than about 23 degrees.
                if (probe.Y < MinHeight || GroundContact.Normal(terrain, probe).Y < MinFlat)
                    continue;
                spots.Add(probe);
            }
        }
        // Sorting by distance gives the lowest No the spot closest to the centre.
        spots = spots.OrderBy(p => new Vector2(p.X - center.X, p.Z - center.Z).Length()).ToList();
        // With fewer spots than monsters, those with the highest No are left out.
        int count = Math.Min(catalog.Count, spots.Count);
        for (int i = 0; i < count; i++)
        {
            MonsterInfo info = catalog[i] with { Aggressive = false };
            Monster monster = new() { Name = $"Parade{info.No}_{info.Id}" };
            root.AddChild(monster);
            // Each monster wanders 1.5 and gets its own seed i+1.
            monster.Setup(terrain, info, 1.5F, spots[i], (ulong)(i + 1));
        }
        GD.Print($"[Parade] {count} von {catalog.Count} Monstern bei Dorf Karte 2 gestellt ({spots.Count} freie Plätze)");
    }
}
