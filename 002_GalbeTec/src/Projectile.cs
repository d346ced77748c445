using System;
using System.Collections.Generic;
using Godot;

/// <summary>
/// Immutable description of a shot. Everything the projectile needs travels in this record.
/// </summary>
public record ProjectileSpec(float Speed, float Range, float Multiplier,
                             int Pierce, float Splash, Color Color,
                             float Radius, bool IsSkill = false);

/// <summary>
/// A bolt that flies along a straight line until it reaches its range or an enemy.
/// A projectile may pierce through several bodies or explode into splash damage
/// on impact.
/// </summary>
public partial class Projectile : Node3D
{
    /// <summary>Splash damage is this fraction of the direct hit.</summary>
    const float SplashFactor = 0.6f;

    /// <summary>Extra reach added to both hit radii.</summary>
    const float HitSlack = 0.3f;
    /// <summary>Maximum height difference between shot and target.</summary>
    const float VerticalReach = 3.0f;

    /// <summary>
    /// Never changed after Launch, so every hit of one flight uses the same multiplier, splash and
    /// skill flag.
    /// </summary>
    ProjectileSpec _spec;
    Vector3 _direction;
    float _traveled;
    Player _owner;

    /// <summary>Monsters already struck this flight, so piercing never repeats.</summary>
    readonly HashSet<Monster> _hit = new();
    /// <summary>
    /// Pierce 0 breaks on the first body; Pierce 2 passes through two and breaks on the third.
    /// </summary>
    int _pierceLeft;

    /// <summary>Creates and launches a projectile.</summary>
    public static void Launch(Player owner, Vector3 origin, Vector3 direction,
                              ProjectileSpec spec)
    {
        // Direction is normalized here so that Speed is in world units per second whatever length
        // the caller passes.
        var p = new Projectile
        {
            _spec = spec,
            _direction = direction.Normalized(),
            _owner = owner,
            _pierceLeft = spec.Pierce,
            Name = "Projectile",
        };
        // GlobalPosition is set only after AddChild, because a global transform is only meaningful
        // inside the tree.
        owner.GetParent().AddChild(p);
        p.GlobalPosition = origin;
        p.Build();
    }

    public override void _Process(double delta)
    {
        // Hits are dealt through the owner and effects are parented to the owner's parent, so a
        // shot whose owner is gone removes itself instead.
        if (!IsInstanceValid(_owner))
        {
            QueueFree();
            return;
        }

        float step = _spec.Speed * (float)delta;
        GlobalPosition += _direction * step;
        // The range check comes after the hits, so the last frame can still strike at up to one
        // step past Range.
        _traveled += step;

        foreach (var m in Monster.All)
        {
            // _hit stops a body that stays within reach over several frames from being struck
            // again by the same bolt.
            if (!m.IsAlive || _hit.Contains(m) || !Touches(m)) continue;
            _hit.Add(m);
            _owner.HitMonster(m, _spec.Multiplier, _spec.IsSkill);

            // A splashing shot always ends at its first body, whatever Pierce says.
            if (_spec.Splash > 0f)
            {
                Explode(m);
                QueueFree();
                return;
            }

            // Post-decrement: the test sees the count before this hit, so a shot with one pierce
            // left survives this body and breaks on the next.
            if (_pierceLeft-- <= 0)
            {
                Burst(GlobalPosition, 0.9f);
                QueueFree();
                return;
            }
        }

        if (_traveled >= _spec.Range) QueueFree();
    }

    /// <summary>
    /// Contact check: horizontal distance against both body radii, plus a height
    /// cap so a bolt passing above a slope cannot hit whatever stands below it.
    /// </summary>
    bool Touches(Monster monster)
    {
        var diff = monster.GlobalPosition - GlobalPosition;
        // The height is measured apart and capped, so a tall slope difference cannot count as a
        // horizontal touch.
        float dy = Mathf.Abs(diff.Y);
        diff.Y = 0f;
        return diff.Length() <= monster.HitRadius + _spec.Radius + HitSlack
            && dy <= VerticalReach;
    }

    /// <summary>Damages everything inside the splash radius around the first body hit.</summary>
    void Explode(Monster first)
    {
        foreach (var m in Monster.All)
        {
            // The first body already took the full direct hit, so it is skipped here rather than
            // struck twice.
            if (!m.IsAlive || m == first) continue;
            // Unlike Touches, this is a full 3D distance with no height cap. For example, splash 2
            // and HitRadius 0.5 reach 2.5 units at 60% of the multiplier.
            if ((m.GlobalPosition - GlobalPosition).Length() <= _spec.Splash + m.HitRadius)
                _owner.HitMonster(m, _spec.Multiplier * SplashFactor, _spec.IsSkill);
        }
        // Splash is the ring's final radius, so the visible blast matches the damage area.
        Burst(GlobalPosition, _spec.Splash);
    }

    /// <summary>Brief expanding ring at one place: the same feedback for a blast and a breaking bolt.</summary>
    void Burst(Vector3 position, float radius)
    {
        var ring = new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = 0.5f, Height = 1f, RadialSegments = 12, Rings = 6 },
            MaterialOverride = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                AlbedoColor = new Color(_spec.Color.R, _spec.Color.G, _spec.Color.B, SplashFactor),
            },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Scale = Vector3.One * 0.3f,
        };
        // The ring hangs off the owner's parent, not the bolt, so it outlives the QueueFree that
        // follows the Burst call.
        _owner.GetParent().AddChild(ring);
        ring.GlobalPosition = position;

        var tween = ring.CreateTween().SetParallel();
        // The mesh radius is 0.5, so a scale of radius*2 gives a world radius equal to radius. For
        // example, 0.9 gives a scale of 1.8.
        tween.TweenProperty(ring, "scale", Vector3.One * radius * 2f, 0.25);
        tween.TweenProperty(ring.MaterialOverride, "albedo_color:a", 0.0f, 0.25);
        // Chain waits for both parallel tweens, so the ring is freed only after it has grown and
        // faded.
        tween.Chain().TweenCallback(Callable.From(ring.QueueFree));
    }

    /// <summary>The visible body of the bolt: a bright core inside a translucent haze.</summary>
    void Build()
    {
        var sphere = new MeshInstance3D
        {
            Mesh = new SphereMesh
            {
                Radius = _spec.Radius,
                Height = _spec.Radius * 2f,
                RadialSegments = 12,
                Rings = 6,
            },
            MaterialOverride = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                AlbedoColor = _spec.Color.Lightened(0.5f),
            },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(sphere);

        // The haze is 1.8 times the core radius and drawn at 0.35 alpha, so the core shows through
        // it.
        var haze = new MeshInstance3D
        {
            Mesh = new SphereMesh
            {
                Radius = _spec.Radius * 1.8f,
                Height = _spec.Radius * 3.6f,
                RadialSegments = 12,
                Rings = 6,
            },
            MaterialOverride = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                AlbedoColor = new Color(_spec.Color.R, _spec.Color.G, _spec.Color.B, 0.35f),
            },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(haze);
    }
}
