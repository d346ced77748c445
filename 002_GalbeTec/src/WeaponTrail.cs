using System.Collections.Generic;
using Godot;

/// <summary>
/// The cut a swinging weapon carves through the air. Each frame the two
/// ends of the blade are recorded in world space and meshed, so the ribbon
/// stays where the blade was while the weapon has moved on.
/// </summary>
public partial class WeaponTrail : MeshInstance3D
{
    private readonly record struct Sample(Vector3 Inner, Vector3 Outer, float Age);

    private readonly List<Sample> _samples = new();
    private readonly ImmediateMesh _mesh = new();

    private const float Lifetime = 0.26f;
    // Each curved stretch between two samples is split into this many steps,
    // and the cut starts 35% of the way up the weapon's height.
    private const int Subdivisions = 4;
    private const float BladeStart = 0.35f;

    public bool Active { get; set; }

    private Node3D _weapon;
    private Vector3 _inner, _outer;
    private Color _color;
    private StandardMaterial3D _material;

    /// <summary>Adds a trail to the weapon, spanning the upper part of its mesh bounds.</summary>
    public static WeaponTrail Attach(Node3D weapon, Color color)
    {
        var bounds = new Aabb();
        var first = true;
        // Each mesh's box is brought into the weapon's local space so the merged bounds do not
        // depend on where the weapon currently stands.
        var fromWeapon = weapon.GlobalTransform.AffineInverse();
        foreach (var node in weapon.FindChildren("*", "MeshInstance3D", recursive: true, owned: false))
        {
            var mesh = (MeshInstance3D)node;
            var part = fromWeapon * mesh.GlobalTransform * mesh.GetAabb();
            // The first box seeds the bounds instead of merging with the default zero box at the
            // origin. With no meshes at all, the bounds stay that zero box.
            bounds = first ? part : bounds.Merge(part);
            first = false;
        }
        var bottom = bounds.Position.Y;
        var top = bounds.End.Y;
        var middle = bounds.GetCenter();
        var trail = new WeaponTrail
        {
            Name = "WeaponTrail",
            TopLevel = true,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            _weapon = weapon,
            _inner = new Vector3(middle.X, Mathf.Lerp(bottom, top, BladeStart), middle.Z),
            _outer = new Vector3(middle.X, top, middle.Z),
            _color = color,
        };
        weapon.AddChild(trail);
        return trail;
    }

    public override void _Ready()
    {
        Mesh = _mesh;
        // Placed at the identity transform and with TopLevel set, the vertices below are already
        // in world space and are not moved by the parent weapon.
        GlobalTransform = Transform3D.Identity;
        _material = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            VertexColorUseAsAlbedo = true,
        };
    }

    public override void _Process(double delta)
    {
        // Iterating backwards lets samples be removed without skipping the one after.
        for (var i = _samples.Count - 1; i >= 0; i--)
        {
            var sample = _samples[i];
            var age = sample.Age + (float)delta;
            if (age >= Lifetime)
                _samples.RemoveAt(i);
            else
                _samples[i] = sample with { Age = age };
        }

        if (Active)
        {
            // World space: the trail sits at the identity transform and
            // does not follow the weapon.
            var transform = _weapon.GlobalTransform;
            _samples.Add(new Sample(transform * _inner, transform * _outer, 0f));
        }

        _mesh.ClearSurfaces();
        // A strip needs at least two samples to make a face, so shorter trails draw nothing.
        if (_samples.Count < 2) return;

        _mesh.SurfaceBegin(Mesh.PrimitiveType.TriangleStrip, _material);
        for (var i = 0; i < _samples.Count - 1; i++)
        {
            // Each stretch is a cubic curve through the samples either side
            // of it, so a fast swing is drawn rounded rather than angular.
            var before = _samples[Mathf.Max(i - 1, 0)];
            var from = _samples[i];
            var to = _samples[i + 1];
            var after = _samples[Mathf.Min(i + 2, _samples.Count - 1)];
            for (var s = 0; s < Subdivisions; s++)
            {
                var t = (float)s / Subdivisions;
                // Alpha drops linearly with age; a sample 0.13 s old is drawn at half strength.
                var fade = 1 - Mathf.Lerp(from.Age, to.Age, t) / Lifetime;
                _mesh.SurfaceSetColor(_color with { A = fade * 0.1f });
                _mesh.SurfaceAddVertex(from.Inner.CubicInterpolate(to.Inner, before.Inner, after.Inner, t));
                _mesh.SurfaceSetColor(_color with { A = fade * 0.9f });
                _mesh.SurfaceAddVertex(from.Outer.CubicInterpolate(to.Outer, before.Outer, after.Outer, t));
            }
        }
        // Interpolation never reaches t = 1, so the newest sample is added here. Its alphas, 0.09
        // and 0.81, are 0.9 times the usual 0.1 and 0.9.
        var newest = _samples[^1];
        _mesh.SurfaceSetColor(_color with { A = 0.09f });
        _mesh.SurfaceAddVertex(newest.Inner);
        _mesh.SurfaceSetColor(_color with { A = 0.81f });
        _mesh.SurfaceAddVertex(newest.Outer);
        _mesh.SurfaceEnd();
    }
}
