using System;
using System.Collections.Generic;
using Godot;
using GalbeTec;

/// <summary>
/// Die quadratische Stadtmauer: eine Mauerlinie, die die Hausinseln
/// umschließt — vier Ecktürme, zwölf Mauerstücke je Seite, drei schmale Tore.
/// Die Steine stehen mit ihrem eigenen Kollisionskörper, der Spieler geht nicht
/// hindurch, der Weg hat die Tore.
/// </summary>
public static class TownWalls
{
    /// <summary>Ein Mauerstück (rund 12 m) je Abschnitt — so hält jedes seinen
    /// Abstand zum Taktterrain, das dünner rechnet als die Karte.</summary>
    private const int PiecesPerSide = 12;
    /// <summary>Länge der Mauer-Modelle (Godot-Maße, vom Asset-Skript gemessen).</summary>
    private const float ModelLength = 0.955f;
    /// <summary>Breite einer Lücke im Verlauf für ein Tor.</summary>
    private const float GateClearance = 12f;
    /// <summary>Bis zu drei Tore, je näher am Kaiserweg, je besser.</summary>
    private const int MaxGates = 3;
    /// <summary>Höhen in Godot-Metern: Fenstermauer, schlichte Mauer, Ecktürme.</summary>
    private const float WallHeight = 7.5f;
    private const float PlainHeight = 6f;
    private const float CornerHeight = 10.5f;

    private static readonly float[] CornerYaw = { 0f, 90f, 270f, 180f };
    private const string Folder = "res://assets/walls/";

    /// <summary>
    /// Walls are placed around the origin on a square of half-width 46; the four corner towers go
    /// first, then the side pieces, skipping any slot chosen as a gate.
    /// </summary>
    public static void Create(Node parent, Terrain3D terrain)
    {
        var root = new Node3D { Name = "Walls" };
        parent.AddChild(root);
        float half = 46f;
        int pieces = PiecesPerSide;
        // The 92 m side is divided by GateClearance (12), not by PiecesPerSide, so one slot is
        // about 7.67 m wide and a gate opening is exactly one slot.
        float span = half * 2f / GateClearance;
        // Scales the 0.955-long model to fill one slot: 7.67 / 0.955 ≈ 8.03.
        float scale = span / ModelLength;
        int corner = 0;
        foreach (float sz in new[] { -1f, 1f })
        foreach (float sx in new[] { -1f, 1f })
        {
            // Each corner centre sits half a slot inside the square's corner, at ±(46 − 3.83) ≈
            // ±42.17 on both axes.
            var pos = new Vector3(sx * (half - span / 2f), 0, sz * (half - span / 2f));
            var box = TownLandmarks.PlaceModel(root, terrain, Folder + "mauer_ecke.glb", pos,
                Mathf.DegToRad(CornerYaw[corner++]), scale, false, CornerHeight / (0.77f * scale));
            AddBox(root, box);
        }

        // Verlauf: für jede der vier Linien die Tore nahe am Kaiserweg wählen.
        // Der Kaiserweg beißt sonst mitten hindurch und findet vor dem Tor nichts.
        var sides = new[]
        {
            (dir: Vector3.Right, fwd: Vector3.Forward, yaw: 0f),
            (dir: Vector3.Right, fwd: Vector3.Back, yaw: 0f),
            (dir: Vector3.Forward, fwd: Vector3.Left, yaw: 90f),
            (dir: Vector3.Forward, fwd: Vector3.Right, yaw: 90f),
        };
        // Holds at most one gate candidate per side: its nearest slot that lies closer than
        // GateClearance to the path.
        var distances = new List<(float dist, int side, int index)>();
        for (int i = 0; i < sides.Length; i++)
        {
            var (dir, fwd, _) = sides[i];
            (float, int) best = (float.MaxValue, -1);
            // Slots 0 and pieces−1 are skipped on every side, so a gate never sits in a corner
            // slot and no wall piece is placed there either.
            for (int k = 1; k < pieces - 1; k++)
            {
                var spot = fwd * half + dir * (-half + span * (k + 0.5f));
                float dist = MapShape.DistanceToPath(spot.X, spot.Z);
                // The strict '<' keeps the first slot on a tie; a side whose slots are all 12 m or
                // more from the path gets no candidate and no gate.
                if (dist < GateClearance && dist < best.Item1)
                    best = (dist, k);
            }
            if (best.Item2 >= 0)
                distances.Add((best.Item1, i, best.Item2));
        }
        // Nearest sides first, so when more than three sides have a candidate, only the three
        // closest to the path become gates.
        distances.Sort((x, y) => x.dist.CompareTo(y.dist));
        var gates = new HashSet<(int, int)>();
        for (int i = 0; i < distances.Count && i < MaxGates; i++)
            gates.Add((distances[i].side, distances[i].index));

        for (int i = 0; i < sides.Length; i++)
        {
            var (dir, fwd, yaw) = sides[i];
            for (int k = 1; k < pieces - 1; k++)
            {
                // A gate is simply a slot left empty; no gate model is placed there.
                if (gates.Contains((i, k))) continue;
                var pos = fwd * half + dir * (-half + span * (k + 0.5f));
                // Even slots take the window wall, odd slots the plain wall, and the height factor
                // below follows the same split.
                string model = k % 2 == 0 ? "mauer_fenster.glb" : "mauer.glb";
                // The Forward and Left sides get an extra 180°, so each pair of opposite sides
                // faces opposite ways.
                float yawHere = Mathf.DegToRad(yaw + (fwd == Vector3.Forward || fwd == Vector3.Left ? 180f : 0f));
                var box = TownLandmarks.PlaceModel(root, terrain, Folder + model, pos, yawHere, scale, false,
                    k % 2 == 0 ? WallHeight / (0.48f * scale) : PlainHeight / (0.35f * scale));
                AddBox(root, box);
            }
        }
    }

    /// <summary>
    /// Der Kollisionskörper des Asset-Kastens — der Wächter klettert nicht auf die
    /// Zinnen, und der Spieler geht nicht durch den Stein.
    /// </summary>
    private static void AddBox(Node3D root, Aabb box)
    {
        // Layer 1 is the same world layer the walk baker's sphere query masks, so these boxes
        // become blocked cells. Mask 0 means the body detects nothing itself.
        var body = new StaticBody3D { Name = "WallBody", CollisionLayer = 1, CollisionMask = 0, Position = box.GetCenter() };
        body.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = box.Size } });
        root.AddChild(body);
    }
}
