/*
 * Creates one portal node per entry in MapShape.Portals under a shared "Portals" root, except for
 * two combinations of current map and target level. For each portal, Build instantiates and scales
 * the model and lifts it so its lowest mesh point rests on the terrain. It then measures the
 * merged mesh bounds and derives the pillar colliders, swirl, trigger, light and label from shares
 * of those bounds. The whole node is rotated toward MapShape.Town last. A portal is treated as
 * open when its TargetLevel is above zero. The trigger passes the portal's list index to
 * PortalTravel.Use.
 */
using Godot;
using GalbeTec;

/// <summary>
/// Baut die Portale aus dem Referenzclient: Felsbogen, eigene Wirbelanimation und
/// ein Ziellabel. Die geometrischen Maße liegen als
/// Anteile der Pfeilerbox fest und gelten für jedes importierte Portalmodell.
/// </summary>
public static class PortalBuilder
{
    private const float OpeningWidthShare = 0.62f;   // innere Breite der Lücke / Modellbreite
    private const float OpeningHeightShare = 0.78f;  // Höhe der Wirbelanimation / Modellhöhe
    private const float OpeningCenterShare = 0.47f;  // Höhe des Wirbelzentrums / Modellhöhe
    private const float CollisionOpeningShare = 0.78f; // kollidierbare Öffnung / Modellbreite

    private const string ModelPath = "res://assets/buildings/portal_leer.glb";
    /// <summary>
    /// A uniform scale; every size below comes from the bounds measured after this scale is
    /// applied.
    /// </summary>
    private const float ModelScale = 8.0f;

    public static void Create(Node parent, Terrain3D terrain)
    {
        Node3D root = new Node3D { Name = "Portals" };
        // The root is added before the model is loaded, so if the model is missing an empty
        // "Portals" node remains.
        parent.AddChild(root);

        PackedScene scene = GD.Load<PackedScene>(ModelPath);
        if (scene == null)
        {
            GD.PushWarning("Portalmodell nicht gefunden: " + ModelPath);
            return;
        }

        for (int i = 0; i < MapShape.Portals.Count; i++)
        {
            PortalInfo info = MapShape.Portals[i];
            // Skipped entries still use up their index, so node names and trigger indices keep
            // matching positions in MapShape.Portals.
            if ((DesertSite.Is(GameSession.MapLevel) && info.TargetLevel == 15)
                || (OrcValleySite.Is(GameSession.MapLevel) && info.TargetLevel == 7))
            {
                continue;
            }

            Build(root, terrain, scene, info.Position, $"Portal{i}", info.TargetLevel > 0, i);
        }
    }

    private static void Build(Node3D root, Terrain3D terrain, PackedScene scene, Vector2 position,
        string name, bool open, int index)
    {
        // The 2D map position gives X and Z; Y is filled in with the terrain height at that point.
        Vector3 groundPosition = new Vector3(position.X, 0.0f, position.Y);
        groundPosition.Y = TerrainBuilder.HeightAt(terrain, groundPosition);
        Vector2 toTown = MapShape.Town - position;

        Node3D node = new Node3D { Name = name, Position = groundPosition };
        root.AddChild(node);

        Node3D model = scene.Instantiate<Node3D>();
        node.AddChild(model);
        model.Scale = Vector3.One * ModelScale;

        Aabb box = Bounds(model);
        // Example: ground height 5 with the lowest mesh point at 3.2 raises the model by 1.8, so
        // its bottom meets the terrain.
        model.Position += new Vector3(0.0f, groundPosition.Y - box.Position.Y, 0.0f);
        // The box is measured again because the lift changed the global bounds used by everything
        // below.
        box = Bounds(model);

        // Example: a box 10 wide with a collidable opening of 0.78 gives pillars 1.1 wide each,
        // leaving a 7.8 wide gap between them.
        float pillarWidth = box.Size.X * (1.0f - CollisionOpeningShare) / 2.0f;
        // The node is not rotated yet and sits at groundPosition, so subtracting groundPosition
        // turns the world box center into node-local coordinates.
        Vector3 center = box.GetCenter() - groundPosition;

        foreach (float side in new[] { -1.0f, 1.0f })
        {
            // Each pillar is centered at half the width minus half the pillar width (5 - 0.55 =
            // 4.45 in the example), so its outer face lines up with the box edge; layer 1 with
            // mask 0 makes it an obstacle that does not scan anything itself.
            StaticBody3D pillar = new StaticBody3D
            {
                Name = side < 0.0f ? "PillarLeft" : "PillarRight",
                CollisionLayer = 1,
                CollisionMask = 0,
                Position = new Vector3(
                    center.X + side * (box.Size.X / 2.0f - pillarWidth / 2.0f),
                    center.Y, center.Z)
            };
            pillar.AddChild(new CollisionShape3D
            {
                Shape = new BoxShape3D
                {
                    Size = new Vector3(pillarWidth, box.Size.Y, Mathf.Max(box.Size.Z, 1.2f))
                }
            });
            node.AddChild(pillar);
        }

        Color pillarColorA = open ? new Color(0.2f, 0.35f, 1.0f) : new Color(0.3f, 0.1f, 0.1f);
        Color pillarColorB = open ? new Color(0.8f, 0.9f, 1.0f) : new Color(0.62f, 0.4f, 0.36f);
        // The yaw is 0 because the swirl is a child of the node, and the node's rotation at the
        // end turns it together with everything else.
        PortalAnimation.Swirl(node, box, 0.0f, pillarColorA, pillarColorB,
            OpeningWidthShare, OpeningHeightShare, OpeningCenterShare, 1.0f);

        // Layer 0 with all mask bits set lets the area detect bodies on any layer while nothing
        // detects the area.
        Area3D trigger = new Area3D
        {
            Name = "Trigger",
            CollisionLayer = 0,
            CollisionMask = 0xFFFFFFFFu,
            Position = new Vector3(center.X,
                box.Position.Y - groundPosition.Y + box.Size.Y * 0.4f, center.Z)
        };
        trigger.AddChild(new CollisionShape3D
        {
            Shape = new CylinderShape3D
            {
                Radius = box.Size.X * OpeningWidthShare * 0.45f,
                Height = box.Size.Y * 0.7f
            }
        });
        // The handler keeps this portal's index and reacts only to Player bodies.
        trigger.BodyEntered += delegate(Node3D body)
        {
            if (body is Player)
            {
                PortalTravel.Use(index);
            }
        };
        node.AddChild(trigger);

        // The light sits at the swirl's center height and 1.2 along local +Z, which the final
        // rotation turns toward the town.
        OmniLight3D light = new OmniLight3D
        {
            Name = "Glow",
            LightColor = open ? new Color(0.5f, 0.65f, 1.0f) : new Color(0.8f, 0.4f, 0.35f),
            LightEnergy = 1.3f,
            OmniRange = 11.0f,
            ShadowEnabled = false,
            Position = new Vector3(center.X,
                box.Position.Y - groundPosition.Y + box.Size.Y * OpeningCenterShare, 1.2f)
        };
        node.AddChild(light);

        PortalInfo info = MapShape.Portals[index];
        // A negative TargetKingdom means the target is in the kingdom of the current map.
        KingdomId targetKingdom = info.TargetKingdom >= 0
            ? (KingdomId)info.TargetKingdom : MapShape.CurrentKingdom;
        node.AddChild(PortalLabel.Create(
            MapNames.PortalName(info.TargetLevel, targetKingdom),
            open ? new Color(0.8f, 0.9f, 1.0f) : new Color(1.0f, 0.78f, 0.74f),
            box.Size.Y + 0.5f));

        // Rotating by Atan2(dx, dz) about Y turns local +Z toward the town; for a town straight
        // along +X the yaw is π/2.
        node.Rotation = new Vector3(0.0f, Mathf.Atan2(toTown.X, toTown.Y), 0.0f);
    }

    /// <summary>
    /// Merges the world-space bounds of all MeshInstance3D descendants at any depth, regardless of
    /// owner; with no meshes it returns an empty box at the origin.
    /// </summary>
    private static Aabb Bounds(Node3D node)
    {
        bool found = false;
        Aabb result = new Aabb();
        foreach (Node child in node.FindChildren("*", "MeshInstance3D", true, false))
        {
            MeshInstance3D mesh = (MeshInstance3D)child;
            // Transforming the local AABB by the global transform gives an axis-aligned box that
            // encloses the mesh in world space.
            Aabb transformed = mesh.GlobalTransform * mesh.GetAabb();
            // The first mesh starts the result instead of merging into the default box, which
            // would otherwise stretch the bounds to the world origin.
            result = found ? result.Merge(transformed) : transformed;
            found = true;
        }
        return result;
    }
}
