using Godot;
using GalbeTec;

/// <summary>
/// Das Tempeltor: ein Bogenmodell mit einem Wirbel in der Öffnung und
/// Kollisionswänden um die Durchfahrt.
/// </summary>
public static class TempleGate
{
    /// <summary>Das Bogenmodell.</summary>
    private const string ModelPath = "res://assets/buildings/tempeleingang.glb";

    // Öffnung des Bogens in Anteilen der Modellgröße, damit ein anderes
    // Modell trotzdem passt.
    private const float OpeningFloorShare = 0.1232f / 1.0f;
    private const float OpeningWidthShare = 0.215f;
    private const float OpeningHeightShare = 0.31f;
    private const float OpeningCenterShare = 0.279f;
    private const float FloorLift = 0.03f;
    private const float WingInset = 0.3f;

    /// <summary>
    /// Setzt das Tor auf seinen Platz: Bogenmodell, Kollision, Wirbel in der Öffnung und ein
    /// Auslöser, der durch Portal <paramref name="portalIndex"/> reist.
    /// </summary>
    public static void Create(Node3D root, Terrain3D terrain, int portalIndex)
    {
        var gate = new Node3D { Name = "TempleGate" };
        root.AddChild(gate);
        Aabb box = TownLandmarks.PlaceModel(gate, terrain, ModelPath,
            new Vector3(TempleGateSite.CenterX, 0f, TempleGateSite.CenterZ), 0f, TempleGateSite.Scale, false);
        float floorY = box.Position.Y + box.Size.Y * OpeningFloorShare + FloorLift;
        AddSolids(gate, box, floorY);
        PortalAnimation.Swirl(gate, box, 0f, SwirlColor, SwirlLight,
            OpeningWidthShare, OpeningHeightShare, OpeningCenterShare, 1f);
        // Only the player starts the travel; every other body is ignored.
        var trigger = new Area3D
        {
            Name = "Trigger",
            CollisionLayer = 0,
            CollisionMask = uint.MaxValue,
            Position = new Vector3(box.GetCenter().X, floorY + box.Size.Y * OpeningHeightShare * 0.5f, TempleGateSite.Gate.Z),
        };
        trigger.AddChild(new CollisionShape3D
        {
            Shape = new CylinderShape3D { Radius = box.Size.X * OpeningWidthShare * 0.45f, Height = box.Size.Y * OpeningHeightShare },
        });
        trigger.BodyEntered += (Node3D hit) =>
        {
            if (hit is Player) PortalTravel.Use(portalIndex);
        };
        gate.AddChild(trigger);
    }

    /// <summary>
    /// Kollision: zwei Seitenwände neben der Öffnung und eine Querwand über
    /// der Durchfahrt hinter dem Bogen.
    /// </summary>
    private static void AddSolids(Node3D root, Aabb bounds, float floorY)
    {
        const float arcMinZ = 4.3f;
        StaticBody3D body = AdventureKit.Solids(root, "TempleGateSolids");
        // Each side wall runs from arcMinZ outward to 20 units from the gate axis, so the 8.6-wide
        // gap between them stays open.
        const float wallThickness = 20f - arcMinZ;
        float wallDepth = 29.6f;
        // Walls reach 4 units below the floor and 4 units above the model's top, so nothing slips
        // under or over them.
        float wallH = bounds.End.Y - floorY + 4f;
        float wallCy = floorY - 4f + wallH * 0.5f;
        foreach (float side in new[] { -1f, 1f })
        {
            AdventureKit.AddBox(body, new Vector3(0f + side * (arcMinZ + wallThickness * 0.5f), wallCy, -17f),
                new Vector3(wallThickness, wallH, wallDepth), 0f);
        }
        // Querwand hinter dem Bogen.
        float archFrontZ = TempleGateSite.Gate.Item2 - 2f;
        float archBackZ = -31.8f;
        AdventureKit.AddBox(body, new Vector3(0f, floorY + 6f, (archFrontZ + archBackZ) * 0.5f),
            new Vector3(arcMinZ * 2, 16f, archFrontZ - archBackZ), 0f);
    }

    /// <summary>Bernstein — die Farben des Wirbels im Bogen.
    /// </summary>
    private static readonly Color SwirlColor = new Color(0.92f, 0.62f, 0.22f);
    private static readonly Color SwirlLight = new Color(1.00f, 0.95f, 0.72f);
}
