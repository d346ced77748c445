/*
 * Builds the temple plateau's props when the map has a temple: two stacked floor discs, a ring
 * wall with gaps at +X and −X flanked by pillars, the temple model and the teacher NPC, then hands
 * the same root to TempleBridges. Create runs every step in order under one "TemplePlateau" node,
 * and each piece takes its height from Ground, so the terrain must already be shaped. BuildTemple
 * must come before BuildTeacher, because the teacher is placed from the bounding box the temple
 * returns. Wall and pillar bodies sit on collision layer 1 with mask 0.
 */
using Godot;
using GalbeTec;

/// <summary>
/// Temple plateau: a stone wall with gates due east and due west, each between
/// two pillars, the temple building itself (<c>tempel.glb</c>), and the teacher
/// — a plain <see cref="Npc"/>. Props only.
/// </summary>
public static class TemplePlateau
{
    private const string TempleModel = "res://assets/buildings/tempel.glb";

    private const float TempleWidth = 15f;
    /// <summary>Temple centre's X offset from the plateau centre.</summary>
    private const float TempleOffset = 8.5f;
    /// <summary>How far the teacher stands in front of the temple building.</summary>
    private const float TeacherDistance = 3.5f;
    /// <summary>
    /// The ring is split into 44 equal slots of about 8.18°. Slot centres fall at 4.09° and 355.91°
    /// beside angle 0, and at 175.91° and 184.09° beside π, all within 10° of a gate, so 4 slots
    /// are skipped and 40 are built.
    /// </summary>
    private const int WallSegments = 44;
    /// <summary>
    /// In degrees; it is converted with DegToRad before being compared against radian angles.
    /// </summary>
    private const float GateHalfAngle = 10f;
    private const float WallHeight = 2.8f;
    private const float WallThickness = 1.3f;

    public static void Create(Node parent, Terrain3D terrain, KingdomId kingdom)
    {
        // Without a temple nothing is added, not even the bridges.
        if (!MapShape.HasTemple) return;

        var root = new Node3D { Name = "TemplePlateau" };
        parent.AddChild(root);
        // Materials depend on the kingdom, so stone, roof and brick colours follow the caller's
        // kingdom.
        var materials = new TownBuilder.TownMaterials(kingdom);

        BuildFloor(root, terrain, materials);
        BuildWall(root, terrain, materials);
        var templeBox = BuildTemple(root, terrain);
        BuildTeacher(root, terrain, templeBox);
        TempleBridges.Create(root, terrain);
    }

    /// <summary>Terrain-clamped point (XZ given, Y from the shared level's own HeightAt).</summary>
    private static Vector3 Ground(Terrain3D terrain, Vector2 point)
        => new(point.X, TerrainBuilder.HeightAt(terrain, new Vector3(point.X, 0, point.Y)), point.Y);

    /// <summary>One stone ring marking the plateau's border plus a disc of
    /// turned bricks inside it.</summary>
    private static void BuildFloor(Node3D root, Terrain3D terrain, TownBuilder.TownMaterials materials)
    {
        var center = MapShape.TempleCenter;
        var ground = Ground(terrain, center);
        // Both discs are flat at the height sampled at the plateau centre. The border ring (21.1)
        // sits just inside the wall radius of 21.5, and the floor (20.2) leaves a 0.9 stone rim
        // visible.
        const float border = 21.1f;

        root.AddChild(new MeshInstance3D
        {
            Name = "TempleBorder",
            Mesh = new CylinderMesh
            {
                TopRadius = border,
                BottomRadius = border,
                Height = 0.06f,
                RadialSegments = 64,
                Rings = 1
            },
            MaterialOverride = materials.Stone,
            Position = new Vector3(center.X, ground.Y + 0.04f, center.Y),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        });

        // The 0.06-high discs are centred 0.04 and 0.08 above ground, so the floor spans 0.05–0.11
        // and covers the border's 0.01–0.07 except at its rim.
        root.AddChild(new MeshInstance3D
        {
            Name = "TempleFloor",
            Mesh = new CylinderMesh
            {
                TopRadius = border - 0.9f,
                BottomRadius = border - 0.9f,
                Height = 0.06f,
                RadialSegments = 64,
                Rings = 1
            },
            MaterialOverride = TurnedBricks(materials),
            Position = new Vector3(center.X, ground.Y + 0.08f, center.Y),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        });
    }

    /// <summary>Duplicates <see cref="TownBuilder.TownMaterials.Brick"/> with its
    /// texture rotated 90° clockwise.</summary>
    private static StandardMaterial3D TurnedBricks(TownBuilder.TownMaterials materials)
    {
        // Working on a duplicate means the new texture is assigned only here, and materials.Brick
        // keeps its own texture.
        var material = (StandardMaterial3D)materials.Brick.Duplicate();
        var image = material.AlbedoTexture?.GetImage();
        // Without an albedo image, the duplicate is returned unrotated.
        if (image != null)
        {
            image.Rotate90(ClockDirection.Clockwise);
            image.GenerateMipmaps();
            material.AlbedoTexture = ImageTexture.CreateFromImage(image);
        }
        return material;
    }

    /// <summary>Circular wall with gates due east and due west, each flanked by
    /// two pillars.</summary>
    private static void BuildWall(Node3D root, Terrain3D terrain, TownBuilder.TownMaterials materials)
    {
        var center = MapShape.TempleCenter;
        var wallRadius = 21.5f;
        // Chord length of one slot: 2 × 21.5 × sin(π/44) ≈ 3.07. Meshes add 0.1 so neighbouring
        // boxes overlap instead of leaving slits.
        float arc = 2f * wallRadius * Mathf.Sin(Mathf.Pi / WallSegments);
        float gateAngle = Mathf.DegToRad(GateHalfAngle);

        for (int i = 0; i < WallSegments; i++)
        {
            // The +0.5 puts the angle at the slot's middle, which is what the gate test checks.
            float angle = (i + 0.5f) / WallSegments * Mathf.Tau;
            if (Mathf.Abs(Mathf.AngleDifference(angle, Mathf.Pi)) < gateAngle
                || Mathf.Abs(Mathf.AngleDifference(angle, 0f)) < gateAngle)
                continue;

            var point = Ground(terrain, center + new Vector2(
                Mathf.Cos(angle) * wallRadius, Mathf.Sin(angle) * wallRadius));
            // With this heading the box's local X maps to (−sin a, 0, cos a), tangent to the
            // circle, and local Z points radially inward, so WallThickness runs across the ring.
            // At a = 0 the heading is −π/2 and the box's length runs along +Z.
            float heading = Mathf.Atan2(-Mathf.Cos(angle), -Mathf.Sin(angle));
            var rotation = new Basis(Vector3.Up, heading);

            // Centred 0.9 up with height 3.8, the wall spans from 1 below ground to WallHeight,
            // hiding gaps on sloped ground.
            root.AddChild(new MeshInstance3D
            {
                Name = "Wall",
                Mesh = new BoxMesh { Size = new Vector3(arc + 0.1f, WallHeight + 1f, WallThickness) },
                MaterialOverride = materials.Stone,
                Transform = new Transform3D(rotation, point + Vector3.Up * (WallHeight - 1f) / 2f)
            });
            // Centred at WallHeight + 0.25 with height 0.5, the cap sits from 2.8 to 3.3, on the
            // wall's top and 0.25 wider on each side.
            root.AddChild(new MeshInstance3D
            {
                Name = "WallTop",
                Mesh = new BoxMesh { Size = new Vector3(arc + 0.1f, 0.5f, WallThickness + 0.5f) },
                MaterialOverride = materials.StoneDark,
                Transform = new Transform3D(rotation, point + Vector3.Up * (WallHeight + 0.5f / 2f))
            });

            var body = new StaticBody3D
            {
                Name = "WallBody",
                CollisionLayer = 1,
                CollisionMask = 0,
                Transform = new Transform3D(rotation, point)
            };
            // The collision box runs from ground to 3.8, taller than the visible 3.3 and starting
            // at ground level, not below it.
            body.AddChild(new CollisionShape3D
            {
                Shape = new BoxShape3D { Size = new Vector3(arc, WallHeight + 1f, WallThickness) },
                Position = new Vector3(0, WallHeight / 2f, 0)
            });
            root.AddChild(body);
        }

        // Gate pillars: one on each side of both gates, just outside their
        // angular range — a plain cylinder needs no rotation.
        foreach (var (side, extra) in new[] { (-1f, Mathf.Pi), (1f, Mathf.Pi), (-1f, 0f), (1f, 0f) })
        {
            // 0.02 rad (≈1.15°) past the 10° gate edge gives ±11.15°, inside the first built slot
            // beside each gap.
            float angle = extra + side * (gateAngle + 0.02f);
            AddPillar(root, terrain, materials, center + new Vector2(
                Mathf.Cos(angle) * wallRadius, Mathf.Sin(angle) * wallRadius));
        }
    }

    private static void AddPillar(Node3D root, Terrain3D terrain, TownBuilder.TownMaterials materials, Vector2 point)
    {
        var ground = Ground(terrain, point);
        // Height 5.6 centred 1.8 up places the shaft from 1 below ground to 4.6, tapering from
        // radius 1.3 to 1.15.
        root.AddChild(new MeshInstance3D
        {
            Name = "GatePillar",
            Mesh = new CylinderMesh
            {
                TopRadius = 1.15f,
                BottomRadius = WallThickness,
                Height = WallHeight * 2f,
                RadialSegments = 14,
                Rings = 1
            },
            MaterialOverride = materials.Stone,
            Position = ground + Vector3.Up * (WallHeight - 1f)
        });
        // With top radius 0 this is a cone; its centre at 5.35 and height 1.5 place it from 4.6 to
        // 6.1, directly on the shaft.
        root.AddChild(new MeshInstance3D
        {
            Name = "GatePillarCap",
            Mesh = new CylinderMesh
            {
                TopRadius = 0f,
                BottomRadius = 1.65f,
                Height = 1.5f,
                RadialSegments = 14,
                Rings = 1
            },
            MaterialOverride = materials.Roof,
            Position = ground + Vector3.Up * (WallHeight * 2f - 1f + 0.75f)
        });
        var body = new StaticBody3D
        {
            Name = "PillarBody",
            CollisionLayer = 1,
            CollisionMask = 0,
            Position = ground
        };
        // The collision cylinder runs from ground to 4.6, matching the shaft's visible top and its
        // top radius of 1.15.
        body.AddChild(new CollisionShape3D
        {
            Shape = new CylinderShape3D
            {
                Radius = 1.15f,
                Height = WallHeight + 1.8f
            },
            Position = new Vector3(0, (WallHeight + 1.8f) / 2f, 0)
        });
        root.AddChild(body);
    }

    /// <summary>Places <c>tempel.glb</c> east of the plateau centre, turned a
    /// quarter turn.</summary>
    private static Aabb BuildTemple(Node3D root, Terrain3D terrain)
    {
        var center = MapShape.TempleCenter;
        // The returned box is the only link to BuildTeacher; its size may be zero, which
        // BuildTeacher checks.
        return TownLandmarks.PlaceModelWide(root, terrain, TempleModel,
            new Vector3(center.X + TempleOffset, 0, center.Y),
            -Mathf.Pi / 2f, TempleWidth, true);
    }

    /// <summary>Places the teacher just west of the temple building's
    /// footprint, along X.</summary>
    private static void BuildTeacher(Node3D root, Terrain3D terrain, Aabb templeBox)
    {
        var center = MapShape.TempleCenter;
        // Falls back to a plain clearance estimate if the box came back empty.
        float xEnd = templeBox.Size == Vector3.Zero ? center.X + 1f : templeBox.Position.X;
        var point = new Vector3(xEnd - TeacherDistance, 0f, center.Y);

        // The name comes from the dialog key for the Teacher kind, so it follows the same lookup
        // as other teacher dialogs.
        Npc.Create(root, terrain, point, Mathf.Pi / 2f, NpcKind.Teacher,
            DialogWindow.NpcNameKey(NpcKind.Teacher), new Color("e8d27a"));
    }
}
