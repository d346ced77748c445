/*
 * Places five building models around a town center, each on the first free spot that stays clear
 * of the wall, the plaza, existing building bodies, NPCs and paths. Place turns root's existing
 * children into x/z rectangles in one shared list, then calls PlaceOne for each spec in order.
 * PlaceOne measures the model once to get a scale, tries sides, depths and offsets until IsFree
 * accepts a footprint, and hands it to Build, which sets the building on the ground and adds a box
 * collider. Each placed footprint joins the shared list, so earlier specs constrain later ones.
 * Obstacles are read from root's children, so buildings and NPCs must be added before Place runs.
 */
namespace Obverio;

using System.Collections.Generic;
using Godot;
using GalbeTec;

/// <summary>Die fünf neuen Gebäude der Stadt: Auktionshaus, Gildenhaus, Spinnenportal, Gildenofen, Walddojo.</summary>
public static class TownNewBuildings
{
    /// <summary>Abstand zum Wegerand; die Gebäude stehen abseits der Gassen.</summary>
    const float PathClearance = 5f;

    /// <summary>Äußerster Rand des Marktplatzes; der Platz selbst bleibt frei.</summary>
    const float PlazaEdge = 26.5f;

    /// <summary>Innenkante der Stadtmauer.</summary>
    const float WallInner = 41f;

    /// <summary>Luft um einen NPC.</summary>
    const float NpcClearance = 5f;

    /// <summary>Luft zwischen zwei Gebäuden.</summary>
    const float OtherClearance = 2f;

    /// <summary>Kastenwand leicht enger als die Hülle.</summary>
    const float CollisionFactor = 0.95f;

    /// <summary>
    /// Width is the target size of the largest horizontal extent; Sides gives the order in which
    /// the four sides of the center are tried.
    /// </summary>
    sealed record Spec(string Scene, float Width, Vector3[] Sides);

    static readonly Spec[] Specs =
    {
        new("res://assets/buildings/auktionshaus.glb", 18f, new[] { Vector3.Left, Vector3.Forward, Vector3.Right, Vector3.Back }),
        new("res://assets/buildings/gildenhaus.glb", 18f, new[] { Vector3.Right, Vector3.Back, Vector3.Left, Vector3.Forward }),
        new("res://assets/buildings/spinnenportal.glb", 9f, new[] { Vector3.Back, Vector3.Forward, Vector3.Left, Vector3.Right }),
        new("res://assets/buildings/gildenofen.glb", 8f, new[] { Vector3.Forward, Vector3.Right, Vector3.Left, Vector3.Back }),
        new("res://assets/buildings/walddojo.glb", 14f, new[] { Vector3.Left, Vector3.Back, Vector3.Forward, Vector3.Right }),
    };

    /// <summary>Platzpositionen entlang einer Seite, Mitte zuerst.</summary>
    static readonly float[] Along = { 0f, -4f, 4f, -8f, 8f, -12f, 12f, -16f, 16f, -20f, 20f, -24f, 24f, -28f, 28f, -32f, 32f };

    /// <summary>Gebäude der Stadt und NPCs als Hindernisse mitnehmen, dann die Neulinge einsetzen.</summary>
    public static void Place(Node3D root, Terrain3D terrain, Vector3 center)
    {
        // Rectangles hold world X in their X and world Z in their Y.
        var taken = new List<Rect2>();
        foreach (var child in root.GetChildren())
        {
            // Only bodies with a child are read, because BodyRect takes child 0 as the collision
            // shape.
            if (child is StaticBody3D body && body.GetChildCount() > 0)
            {
                taken.Add(Inflate(BodyRect(body), OtherClearance));
            }
            else if (child is Npc npc)
            {
                // An NPC counts as a 1x1 square grown by 5 on every side, an 11x11 block.
                taken.Add(Inflate(new Rect2(npc.GlobalPosition.X - 0.5f, npc.GlobalPosition.Z - 0.5f, 1f, 1f), NpcClearance));
            }
        }

        // Specs placed first get the best spots, and their footprints block the later ones.
        foreach (var spec in Specs)
        {
            PlaceOne(root, terrain, center, spec, taken);
        }
    }

    /// <summary>Erstes freies Fleckchen: Seiten der Reihe nach, je Seite Tiefen und Positionen von der Mitte aus.</summary>
    static void PlaceOne(Node3D root, Terrain3D terrain, Vector3 center, Spec spec, List<Rect2> taken)
    {
        var probe = GD.Load<PackedScene>(spec.Scene);
        if (probe is null)
        {
            GD.PushWarning("Gebäude nicht gefunden: " + spec.Scene);
            return;
        }
        var node = probe.Instantiate<Node3D>();
        root.AddChild(node);
        // The model is added to the tree only for this measurement, then removed and freed.
        var sizeBefore = TownLandmarks.GlobalBounds(node).Size;
        root.RemoveChild(node);
        node.QueueFree();
        // Scales the largest unscaled horizontal extent to spec.Width; a 6 x 4 model with Width 18
        // gets ratio 3, width 18 and depth 12.
        var drawRatio = spec.Width / Mathf.Max(sizeBefore.X, sizeBefore.Z);
        var width = sizeBefore.X * drawRatio;
        var depth = sizeBefore.Z * drawRatio;

        foreach (var side in spec.Sides)
        {
            var beside = side == Vector3.Forward || side == Vector3.Back ? Vector3.Right : Vector3.Forward;
            // True for Left and Right, where the turned building lays its depth along world X.
            var isNorthSouth = side == Vector3.Left || side == Vector3.Right;
            var along = depth;
            // The band between plaza edge and wall shrinks by half the depth on each end; depth 12
            // gives near 32.5 and far 35, and a depth above 14.5 makes near exceed far, so the
            // side is skipped.
            var near = PlazaEdge + along / 2f;
            var far = WallInner - along / 2f;
            if (near > far)
            {
                continue;
            }
            // Middle of the band first, then its inner edge, then its outer edge.
            foreach (var reach in new[] { Mathf.Lerp(near, far, 0.5f), near, far })
            {
                foreach (var across in Along)
                {
                    var position = center + side * reach + beside * across;
                    // Turns the model so its +Z side faces the center; for Forward this gives yaw
                    // 0.
                    var yaw = Mathf.Atan2(-side.X, -side.Z);
                    var halfX = (isNorthSouth ? depth : width) / 2f;
                    var halfZ = (isNorthSouth ? width : depth) / 2f;
                    var footprint = new Rect2(position.X - halfX, position.Z - halfZ, halfX * 2f, halfZ * 2f);
                    // Corners are checked against WallInner by absolute coordinate, which measures
                    // from the world origin, not from center.
                    var reachesOver = Mathf.Max(Mathf.Abs(footprint.Position.X), Mathf.Abs(footprint.Position.Y)) > WallInner
                        || Mathf.Max(Mathf.Abs(footprint.End.X), Mathf.Abs(footprint.End.Y)) > WallInner;
                    if (reachesOver || !IsFree(footprint, taken))
                    {
                        continue;
                    }
                    Build(root, terrain, probe, position, yaw, drawRatio);
                    // Stored grown by 2, so the next building keeps that gap.
                    taken.Add(Inflate(footprint, OtherClearance));
                    GD.Print($"[TOWN] {spec.Scene} bei {position.X:0.0} / {position.Z:0.0}, Drehung {Mathf.RadToDeg(yaw):0}, Größe {width:0.0} x {depth:0.0}");
                    return;
                }
            }
        }
        GD.PushWarning("Kein freier Platz für " + spec.Scene + " in der Stadt");
    }

    /// <summary>Liegt das Rechteck frei von Gebäuden (mit Luft) und vom Weg? 7x7 Proben, damit auch die Ecke zählt.</summary>
    static bool IsFree(Rect2 rect, List<Rect2> taken)
    {
        foreach (var other in taken)
        {
            if (rect.Intersects(other))
            {
                return false;
            }
        }

        // A 7x7 grid that includes edges and corners, one sixth of each side apart; an 18-wide
        // footprint is sampled every 3 units, and the path is checked only at these points.
        for (var across = 0; across <= 6; across++)
        {
            for (var along = 0; along <= 6; along++)
            {
                var x = rect.Position.X + rect.Size.X * across / 6f;
                var z = rect.Position.Y + rect.Size.Y * along / 6f;
                if (MapShape.DistanceToPath(x, z) < PathClearance)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>Wie <see cref="TownLandmarks.PlaceModelWide"/>, aber mit der kleineren Kastenwand.</summary>
    static void Build(Node3D root, Terrain3D terrain, PackedScene scene, Vector3 position, float yaw, float scale)
    {
        var building = scene.Instantiate<Node3D>();
        root.AddChild(building);
        building.Scale = Vector3.One * scale;
        building.Rotation = new Vector3(0f, yaw, 0f);
        var ground = TerrainBuilder.HeightAt(terrain, position);
        building.Position = new Vector3(position.X, ground, position.Z);
        var box = TownLandmarks.GlobalBounds(building);
        building.Position += new Vector3(0f, ground - box.Position.Y, 0f);
        box = TownLandmarks.GlobalBounds(building);

        // Die Box ist in Weltachsen gemessen, der Körper aber gedreht: bei 90 Grad die Achsen tauschen.
        var size = new Vector3(box.Size.X, box.Size.Y, box.Size.Z);
        // Only a yaw within 0.1 radians of plus or minus 90 degrees swaps X and Z; yaw 0 or pi
        // keeps them.
        if (Mathf.Abs(Mathf.Abs(yaw) - Mathf.Pi / 2f) < 0.1f)
        {
            size = new Vector3(box.Size.Z, box.Size.Y, box.Size.X);
        }

        var body = new StaticBody3D { Name = "BuildingBody", CollisionLayer = 1, CollisionMask = 0 };
        body.Rotation = new Vector3(0f, yaw, 0f);
        // The center of the world box includes height, so the body sits halfway up the building.
        body.Position = box.GetCenter();
        body.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = size * CollisionFactor } });
        root.AddChild(body);
    }

    /// <summary>x/z-Rechteck einer Kastenwand in Weltkoordinaten; der Kasten steht schon in der Szene gedreht.</summary>
    static Rect2 BodyRect(StaticBody3D body)
    {
        // If the shape is not a box, a 1-unit cube is used.
        var shape = body.GetChild<CollisionShape3D>(0).Shape as BoxShape3D;
        var size = shape?.Size ?? Vector3.One;
        // A rotated box spans, on each world axis, the sum of absolute basis components times its
        // sizes; a 10 x 4 x 20 box turned 90 degrees about Y spans 20 on X and 10 on Z.
        var basis = body.Basis;
        // Ausdehnung des gedrehten Kastens auf den Weltachsen.
        var radius = new Vector2(
            Mathf.Abs(basis.X.X) * size.X + Mathf.Abs(basis.Y.X) * size.Y + Mathf.Abs(basis.Z.X) * size.Z,
            Mathf.Abs(basis.X.Z) * size.X + Mathf.Abs(basis.Y.Z) * size.Y + Mathf.Abs(basis.Z.Z) * size.Z) / 2f;
        return new Rect2(body.Position.X - radius.X, body.Position.Z - radius.Y, radius.X * 2f, radius.Y * 2f);
    }

    /// <summary>Rechteck nach allen Seiten um <paramref name="margin"/> verbreitern.</summary>
    static Rect2 Inflate(Rect2 rect, float margin)
    {
        // The margin is added on every side, so width and height each grow by twice the margin.
        return rect.Grow(margin);
    }
}
