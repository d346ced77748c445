/*
 * Spawns short-lived procedural spell visuals as children of a caster, so they move and turn with
 * it; negative Z points forward. Mesh effects go through Shape, which adds a hidden unshaded
 * translucent mesh. Run then waits out the delay, reveals the mesh, plays its motion while fading
 * alpha to zero, and frees it. Particle effects go through Particles, which handles start, stop
 * and cleanup the same way; each public method only tunes emission afterwards.
 */
using Godot;

/// <summary>Skill-Effekte. Prozedural.</summary>
public static class SkillFx
{
    public static readonly Color Blue = new("4fb4ff");
    public static readonly Color Green = new("5fe07a");
    public static readonly Color Teal = new("4fd6c8");

    /// <summary>Ring auf dem Boden.</summary>
    public static void Ring(Node3D caster, Color color, float radius, float delay = 0f, float seconds = 0.5f)
    {
        // The torus's outer radius is 1, so the final X/Z scale equals the ring radius in caster
        // units. The 0.06 Y scale flattens it into a thin band just above the ground.
        MeshInstance3D mesh = Shape(caster, new TorusMesh { InnerRadius = 0.86f, OuterRadius = 1f, Rings = 48, RingSegments = 6 },
            color, 0.8f);
        mesh.Position = new Vector3(0, 0.12f, 0); mesh.Scale = new Vector3(0.3f, 0.06f, 0.3f);
        Run(mesh, delay, seconds, tween => tween.TweenProperty(mesh, "scale", new Vector3(radius, 0.06f, radius), seconds)
            .SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic));
    }

    /// <summary>Lichtsäule.</summary>
    public static void Pillar(Node3D caster, Color color, float delay = 0f, float seconds = 0.9f, float radius = 0.75f)
    {
        MeshInstance3D mesh = Shape(caster, new CylinderMesh
        {
            TopRadius = radius, BottomRadius = radius, Height = 1f,
            RadialSegments = 20, Rings = 1, CapTop = false, CapBottom = false
        }, color, 0.4f);
        // The bottom stays on the ground throughout. A unit-height cylinder scaled to 0.8 has
        // half-height 0.4, matching Y 0.4, and at 4.2 its half-height 2.1 matches the target Y
        // 2.1.
        mesh.Position = new Vector3(0, 0.4f, 0); mesh.Scale = new Vector3(1f, 0.8f, 1f);
        Run(mesh, delay, seconds, tween =>
        {
            tween.TweenProperty(mesh, "scale:y", 4.2f, seconds);
            tween.Parallel().TweenProperty(mesh, "position:y", 2.1f, seconds);
        });
    }

    /// <summary>Kugel.</summary>
    public static void Orb(Node3D caster, Color color, Vector3 at, float size, float delay = 0f, float seconds = 0.45f)
    {
        MeshInstance3D mesh = Shape(caster, new SphereMesh { Radius = 0.5f, Height = 1f, RadialSegments = 16, Rings = 8 },
            color, 0.7f);
        // The sphere's diameter is 1, so the orb grows from a quarter of size to a diameter of
        // size.
        mesh.Position = at; mesh.Scale = Vector3.One * size * 0.25f;
        Run(mesh, delay, seconds, tween => tween.TweenProperty(mesh, "scale", Vector3.One * size, seconds)
            .SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic));
    }

    /// <summary>Ausbreitende Welle.</summary>
    public static void Streak(Node3D caster, Color color, float length, float delay = 0f, float seconds = 0.5f)
    {
        MeshInstance3D mesh = Shape(caster, new BoxMesh { Size = new Vector3(0.9f, 1.5f, 1f) }, color, 0.45f);
        // The box grows to depth length while its centre moves to -0.4 - length/2, so its near
        // face ends at -0.4. With length 6 it spans Z -0.4 to -6.4.
        mesh.Position = new Vector3(0, 0.95f, -0.4f); mesh.Scale = new Vector3(1f, 1f, 0.2f);
        Run(mesh, delay, seconds, tween =>
        {
            tween.TweenProperty(mesh, "scale", new Vector3(0.25f, 0.5f, length), seconds);
            tween.Parallel().TweenProperty(mesh, "position:z", -0.4f - length * 0.5f, seconds);
        });
    }

    /// <summary>Funken, die am Wirkenden aufsteigen.</summary>
    public static void Sparks(Node3D caster, Color color, float delay = 0f, float seconds = 1.2f, float radius = 0.9f)
    {
        CpuParticles3D particles = Particles(caster, color, GraphicsSettings.Effects ? 48 : 24, 0.9f, 0.09f, delay, seconds);
        particles.Position = new Vector3(0, 0.15f, 0);
        particles.EmissionShape = CpuParticles3D.EmissionShapeEnum.Ring;
        particles.EmissionRingAxis = Vector3.Up; particles.EmissionRingRadius = radius;
        particles.EmissionRingInnerRadius = radius * 0.7f; particles.EmissionRingHeight = 0.1f;
        // Particles spawn in a thin ring between 70 % and 100 % of radius, and positive Y gravity
        // makes them rise.
        particles.Gravity = new Vector3(0, 2.6f, 0);
    }

    /// <summary>Dunst, der vorwärts ausrollt.</summary>
    public static void Cloud(Node3D caster, Color color, float reach, float delay = 0f, float seconds = 0.9f)
    {
        CpuParticles3D particles = Particles(caster, new Color(color, 0.5f), GraphicsSettings.Effects ? 36 : 18, 0.9f, 0.32f, delay, seconds);
        particles.Position = new Vector3(0, 1.45f, -0.5f);
        particles.Direction = Vector3.Forward; particles.Spread = 14f;
        // Launch speed is 0.8 to 1.3 times reach, while damping slows the puffs and slight
        // downward gravity lets them sink.
        particles.InitialVelocityMin = reach * 0.8f; particles.InitialVelocityMax = reach * 1.3f;
        particles.Gravity = new Vector3(0, -0.4f, 0); particles.DampingMin = 1.5f; particles.DampingMax = 2.5f;
    }

    /// <summary>Pfeil.</summary>
    public static void Arrow(Node3D caster, Color color, float reach, float delay = 0f, float seconds = 0.3f)
    {
        MeshInstance3D mesh = Shape(caster, new BoxMesh { Size = new Vector3(0.06f, 0.06f, 1.2f) }, color, 0.95f);
        mesh.Position = new Vector3(0, 1.42f, -1f);
        // Only Z moves, from -1 to -reach, so a reach below 1 moves the arrow back toward the
        // caster.
        Run(mesh, delay, seconds, tween => tween.TweenProperty(mesh, "position:z", -reach, seconds));
    }

    /// <summary>Projektil.</summary>
    public static void Bolt(Node3D caster, Color color, float reach, float height, float size, float delay = 0f, float seconds = 0.35f)
    {
        MeshInstance3D mesh = Shape(caster, new SphereMesh { Radius = 0.5f, Height = 1f, RadialSegments = 14, Rings = 7 },
            color, 0.9f);
        mesh.Position = new Vector3(0, height, -0.4f); mesh.Scale = Vector3.One * size;
        Run(mesh, delay, seconds, tween =>
        {
            tween.TweenProperty(mesh, "position:z", -reach, seconds);
            // Height eases down to 0.9 during flight; a bolt launched at or below 0.9 keeps its
            // height.
            tween.Parallel().TweenProperty(mesh, "position:y", Mathf.Min(height, 0.9f), seconds).SetEase(Tween.EaseType.In);
        });
    }

    /// <summary>Totenkopf, der über dem Wirkenden aufsteigt.</summary>
    public static void Skull(Node3D caster, Color color, float delay = 0f, float seconds = 1.3f)
    {
        MeshInstance3D head = Shape(caster, new SphereMesh { Radius = 0.42f, Height = 0.95f, RadialSegments = 16, Rings = 8 },
            color, 0.6f);
        head.Position = new Vector3(0, 2.35f, 0);
        // The eyes are children of the head, so they stay hidden, rise and are freed with it. They
        // keep their own opaque material and do not fade.
        foreach (float xn in new[] { -0.15f, 0.15f })
        {
            MeshInstance3D eye = new()
            {
                Mesh = new SphereMesh { Radius = 0.1f, Height = 0.22f, RadialSegments = 10, Rings = 5 },
                Position = new Vector3(xn, 0.05f, -0.36f), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                MaterialOverride = new StandardMaterial3D
                {
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    AlbedoColor = new Color(0.02f, 0.02f, 0.05f, 1f)
                }
            };
            head.AddChild(eye);
        }
        Run(head, delay, seconds, tween => tween.TweenProperty(head, "position:y", 3.1f, seconds));
    }

    /// <summary>Unbeleuchtete, halbtransparente Form, zunächst unsichtbar.</summary>
    private static MeshInstance3D Shape(Node3D caster, Mesh mesh, Color color, float alpha)
    {
        // Starts hidden so a delayed effect stays invisible until Run reveals it. Culling is off,
        // so the inside of open shapes such as the uncapped pillar still shows.
        MeshInstance3D instance = new()
        {
            Mesh = mesh, Visible = false, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            MaterialOverride = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                AlbedoColor = new Color(color, alpha),
                CullMode = BaseMaterial3D.CullModeEnum.Disabled   // von innen/außen gleich
            }
        };
        caster.AddChild(instance);
        return instance;
    }

    /// <summary>Auf die Verzögerung warten, die Form zeigen, bewegen und
    /// dabei ausblenden.</summary>
    private static void Run(MeshInstance3D mesh, float delay, float seconds, System.Action<Tween> move)
    {
        // Run only works on meshes built by Shape, whose override is a StandardMaterial3D; the
        // alpha of that material is what fades.
        StandardMaterial3D material = (StandardMaterial3D)mesh.MaterialOverride;
        Tween tween = mesh.CreateTween();
        // A zero or negative delay is raised to 0.001 s, so the reveal always follows an interval
        // step.
        tween.TweenInterval(Mathf.Max(delay, 0.001f));
        tween.TweenCallback(Callable.From(() => mesh.Visible = true));
        move(tween);
        // Parallel() joins the fade to the last motion step added by move, so the shape fades over
        // the same seconds it moves. The free callback runs after both finish.
        tween.Parallel().TweenProperty(material, "albedo_color:a", 0f, seconds).SetEase(Tween.EaseType.In);
        tween.TweenCallback(Callable.From(mesh.QueueFree));
    }

    private static CpuParticles3D Particles(Node3D caster, Color color, int amount, float lifetime, float size, float delay, float seconds)
    {
        // Each particle fades from full colour to fully transparent over its lifetime.
        Gradient ramp = new();
        ramp.SetColor(0, color);
        ramp.SetColor(1, new Color(color, 0f));
        // Emission starts off, and vertex colour drives albedo so the ramp colours and fades each
        // sphere.
        CpuParticles3D particles = new()
        {
            Amount = amount, Lifetime = lifetime, Emitting = false,
            Mesh = new SphereMesh { Radius = size, Height = size * 2, RadialSegments = 8, Rings = 4 },
            ColorRamp = ramp, ScaleAmountMin = 0.6f, ScaleAmountMax = 1.4f,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            MaterialOverride = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                VertexColorUseAsAlbedo = true
            }
        };
        caster.AddChild(particles);
        Tween tween = particles.CreateTween();
        tween.TweenInterval(Mathf.Max(delay, 0.001f));
        tween.TweenCallback(Callable.From(() => particles.Emitting = true));
        // Emission lasts seconds, and the extra lifetime wait lets the last particles finish
        // before the node is freed. With Sparks' defaults the node goes away 2.1 s after the
        // delay.
        tween.TweenInterval(seconds);
        tween.TweenCallback(Callable.From(() => particles.Emitting = false));
        tween.TweenInterval(lifetime);
        tween.TweenCallback(Callable.From(particles.QueueFree));
        return particles;
    }
}
