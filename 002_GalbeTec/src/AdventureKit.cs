using Godot;
using System.Collections.Generic;
using GalbeTec;

/// <summary>
/// Shared building pieces for the adventure maps: scattered instances,
/// stone, plain and glowing materials, solid bodies and their shapes,
/// ground height, a position hash, point lights, campfires and tents.
/// </summary>
public static class AdventureKit
{
    public const string RockTexture = "res://assets/terrain/stylized_rock_alb_ht.png";

    /// <summary>
    /// Instances without collision or shadows. With a farRange the set is
    /// split into 48 m cells, each its own MultiMeshInstance3D placed at the
    /// cell's centre, so visibility range culling works per cell.
    /// </summary>
    public static void AddMulti(Node3D root, string name, Mesh mesh, Godot.Material material, List<Transform3D> transforms, float farRange = 0f)
    {
        if (transforms.Count == 0)
        {
            return;
        }
        var cells = new Dictionary<(int, int), List<Transform3D>>();
        foreach (var transform in transforms)
        {
            // Without farRange every transform goes in one cell (0, 0) with its origin at zero, so
            // positions stay as given.
            var cell = farRange > 0f ? (Mathf.FloorToInt(transform.Origin.X / 48f), Mathf.FloorToInt(transform.Origin.Z / 48f)) : (0, 0);
            if (!cells.TryGetValue(cell, out var group))
            {
                cells[cell] = group = new List<Transform3D>();
            }
            group.Add(transform);
        }
        foreach (var ((cx, cz), group) in cells)
        {
            // The instance sits at the cell centre and transforms are made relative to it, so
            // visibility range is measured from that centre.
            var origin = farRange > 0f ? new Vector3((cx + 0.5f) * 48f, 0f, (cz + 0.5f) * 48f) : Vector3.Zero;
            var instances = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, Mesh = mesh, InstanceCount = group.Count };
            for (int i = 0; i < group.Count; i++)
            {
                var local = group[i];
                local.Origin -= origin;
                instances.SetInstanceTransform(i, local);
            }
            root.AddChild(new MultiMeshInstance3D
            {
                Name = $"{name}_{cx}_{cz}",
                Multimesh = instances,
                MaterialOverride = material,
                Position = origin,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                VisibilityRangeEnd = farRange > 0f ? farRange + 36f : 0f,
            });
        }
    }

    public static StandardMaterial3D Stone(Color tint, float scale = 0.2f) => new()
    {
        AlbedoTexture = GD.Load<Texture2D>(RockTexture),
        AlbedoColor = tint,
        Uv1Triplanar = true,
        Uv1Scale = new Vector3(scale, scale, scale),
        Roughness = 1f,
    };

    public static StandardMaterial3D Plain(Color color) => new()
    {
        AlbedoColor = color,
        Roughness = 0.95f,
    };

    /// <summary>An unshaded, double-sided material, translucent or additive when asked.</summary>
    public static StandardMaterial3D Glow(Color color, float alpha = 1f, bool additive = false) => new()
    {
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        AlbedoColor = new Color(color.R, color.G, color.B, alpha),
        Transparency = alpha < 1f || additive ? BaseMaterial3D.TransparencyEnum.Alpha : BaseMaterial3D.TransparencyEnum.Disabled,
        BlendMode = additive ? BaseMaterial3D.BlendModeEnum.Add : BaseMaterial3D.BlendModeEnum.Mix,
        CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        DepthDrawMode = alpha < 1f || additive ? BaseMaterial3D.DepthDrawModeEnum.Disabled : BaseMaterial3D.DepthDrawModeEnum.OpaqueOnly,
    };

    public static StaticBody3D Solids(Node3D root, string name)
    {
        // Mask 0: the body sits on layer 1 for others to hit but looks for nothing itself.
        var body = new StaticBody3D { Name = name, CollisionLayer = 1, CollisionMask = 0 };
        root.AddChild(body);
        return body;
    }

    /// <summary>A cylinder shape centred on position.</summary>
    public static void AddCylinder(StaticBody3D body, Vector3 position, float radius, float height)
    {
        body.AddChild(new CollisionShape3D { Shape = new CylinderShape3D { Radius = radius, Height = height }, Position = position });
    }

    public static void AddBox(StaticBody3D body, Vector3 position, Vector3 size, float yaw = 0f)
    {
        body.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = size }, Position = position, Rotation = new Vector3(0f, yaw, 0f) });
    }

    /// <summary>The terrain's own height, for standing props on it.</summary>
    public static float Ground(Terrain3D terrain, float x, float z) => TerrainBuilder.HeightAt(terrain, new Vector3(x, 0f, z));

    /// <summary>A repeatable 0..1 from an integer: cheap, position-hashed.</summary>
    public static float Hash01(int n)
    {
        // Integer multiplies wrap on overflow by default in C#, which the mixing relies on.
        int h = n * 374761393 + 668265263;
        int mixed = (h ^ (h >> 13)) * 1274126177;
        // The low 24 bits over 2^24 give a value in 0..1, never reaching 1.
        return ((mixed ^ (mixed >> 16)) & 0xFFFFFF) / 16777216f;
    }

    /// <summary>A transform with +Z along direction.</summary>
    public static Transform3D Along(Vector3 position, Vector2 direction, Vector3 scale)
    {
        // Atan2(X, Y) turns yaw so +Z faces the direction, with its Y read as world Z; (0, 1)
        // gives yaw 0.
        float yaw = Mathf.Atan2(direction.X, direction.Y);
        return new Transform3D(new Basis(Vector3.Up, yaw) * Basis.FromScale(scale), position);
    }

    public static void AddLight(Node3D root, string name, Vector3 position, Color color, float energy, float range)
    {
        root.AddChild(new OmniLight3D
        {
            Name = name,
            LightColor = color,
            LightEnergy = energy,
            OmniRange = range,
            ShadowEnabled = false,
            Position = position,
        });
    }

    /// <summary>
    /// A small fire: a ring of stones, two glowing cones and, when asked,
    /// a point light.
    /// </summary>
    public static void AddCampfire(Node3D root, Vector3 at, bool light)
    {
        var fire = new Node3D { Name = "Campfire", Position = at };
        root.AddChild(fire);
        // The ring of stones.
        fire.AddChild(new MeshInstance3D
        {
            Mesh = new TorusMesh { InnerRadius = 0.55f, OuterRadius = 0.95f, Rings = 12, RingSegments = 6 },
            MaterialOverride = Stone(new Color(0.5f, 0.47f, 0.44f)),
            Position = new Vector3(0f, 0.08f, 0f),
            Scale = new Vector3(1f, 0.5f, 1f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        });
        // The flames are unshaded, additive cones.
        fire.AddChild(new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 0f, BottomRadius = 0.45f, Height = 1f, RadialSegments = 6, Rings = 1 },
            MaterialOverride = Glow(new Color(1f, 0.55f, 0.15f), 0.85f, additive: true),
            Position = new Vector3(0f, 0.5f, 0f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        });
        fire.AddChild(new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 0f, BottomRadius = 0.25f, Height = 1.4f, RadialSegments = 6, Rings = 1 },
            MaterialOverride = Glow(new Color(1f, 0.85f, 0.4f), 0.7f, additive: true),
            Position = new Vector3(0.1f, 0.7f, 0.05f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        });
        if (light)
        {
            AddLight(fire, "FireLight", new Vector3(0f, 1.6f, 0f), new Color(1f, 0.6f, 0.3f), 1.4f, 14f);
        }
    }

    /// <summary>
    /// A round tent: one transform for the shared tent mesh, one for its
    /// pole, and a cylinder on the solids body.
    /// </summary>
    public static void AddTent(Node3D root, StaticBody3D solids, Vector3 at, float radius, Color cloth,
        List<Transform3D> tents, List<Transform3D> poles)
    {
        float height = radius * 1.5f;
        // The shared tent mesh is scaled by radius and height, so it is expected to be unit sized
        // and centred; lowered 0.05 m to sink into the ground.
        tents.Add(new Transform3D(Basis.Identity.Scaled(new Vector3(radius, height, radius)), at + new Vector3(0f, height * 0.5f - 0.05f, 0f)));
        // The pole pokes 0.6 m above the tent top.
        poles.Add(new Transform3D(Basis.Identity.Scaled(new Vector3(0.08f, height + 0.6f, 0.08f)), at + new Vector3(0f, (height + 0.6f) * 0.5f, 0f)));
        // The collider is 85 % of the radius, so the sloped cloth edge can be walked up to.
        AddCylinder(solids, at + new Vector3(0f, height * 0.5f, 0f), radius * 0.85f, height);
    }
}
