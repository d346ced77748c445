/*
 * Plays a short dust-and-clods burst around a comet node while it rises. Play builds two particle
 * emitters, attaches them to the comet, and sets two scene-tree timers. The first timer stops
 * emission when the rise ends. The second frees the emitters 1.4 seconds later, so particles
 * already in flight can finish. Every dust material shares one lazily built radial texture.
 */
using Godot;

/// <summary>
/// A small puff of dust and flying clods as a comet rises out of the ground.
/// </summary>
public static class CometRise
{
    /// <summary>
    /// Dust starts at this colour and fades to the same colour at zero alpha over each particle's
    /// life, through the ColorRamp.
    /// </summary>
    static readonly Color DustColor = new(0.42f, 0.35f, 0.26f, 0.85f);
    static readonly Color ClodColor = new(0.36f, 0.28f, 0.2f, 1f);

    static GradientTexture2D _softDot;
    /// <summary>
    /// Built on the first call and then shared by all calls: white at the centre, fading to
    /// transparent at the edge, then tinted per particle because vertex colour is used as albedo.
    /// </summary>
    static GradientTexture2D SoftDot => _softDot ??= new GradientTexture2D
    {
        Width = 32, Height = 32, Fill = GradientTexture2D.FillEnum.Radial,
        FillFrom = new Vector2(0.5f, 0.5f), FillTo = new Vector2(1f, 0.5f),
        Gradient = new Gradient
        {
            Colors = [Colors.White, new Color(1, 1, 1, 0)],
            Offsets = [0f, 1f],
        },
    };

    public static void Play(Node3D comet, float radius, float seconds)
    {
        // Rises of 0.05 s or less get no effect, and nothing is created or scheduled.
        if (seconds <= 0.05f) return;

        // The ring scales with the comet. For example, radius 2 emits between 1 and 2 units out,
        // 0.1 above the comet origin.
        var dust = new CpuParticles3D
        {
            Name = "RiseDust",
            Emitting = true,
            Amount = 28,
            Lifetime = 1.1f,
            Direction = Vector3.Up,
            Spread = 70f,
            InitialVelocityMin = 0.6f,
            InitialVelocityMax = 1.8f,
            Gravity = new Vector3(0f, -0.6f, 0f),
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Ring,
            EmissionRingAxis = Vector3.Up,
            EmissionRingRadius = radius,
            EmissionRingInnerRadius = radius * 0.5f,
            EmissionRingHeight = 0.1f,
            ScaleAmountMin = 0.6f,
            ScaleAmountMax = 1.4f,
            Mesh = new QuadMesh { Size = new Vector2(1.2f, 1.2f) },
            MaterialOverride = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
                VertexColorUseAsAlbedo = true,
                AlbedoColor = Colors.White,
                AlbedoTexture = SoftDot,
            },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Position = new Vector3(0f, 0.1f, 0f),
            ColorRamp = new Gradient
            {
                Colors = [DustColor, new Color(DustColor, 0f)],
                Offsets = [0f, 1f],
            },
        };
        // Clods are launched faster and pulled by much stronger gravity than the dust, so they arc
        // up and drop back within their 0.9 s life.
        var clods = new CpuParticles3D
        {
            Name = "RiseClods",
            Emitting = true,
            Amount = 16,
            Lifetime = 0.9f,
            Direction = Vector3.Up,
            Spread = 35f,
            InitialVelocityMin = 2.5f,
            InitialVelocityMax = 4.5f,
            Gravity = new Vector3(0f, -9f, 0f),
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = radius * 0.7f,
            ScaleAmountMin = 0.5f,
            ScaleAmountMax = 1.3f,
            Mesh = new BoxMesh { Size = new Vector3(0.14f, 0.11f, 0.13f) },
            MaterialOverride = new StandardMaterial3D
            {
                AlbedoColor = ClodColor,
                Roughness = 1f,
            },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Position = new Vector3(0f, 0.15f, 0f),
        };
        comet.AddChild(dust);
        comet.AddChild(clods);

        // Stop emitting when the rise ends; the last particles fall on their
        // own and the nodes are freed shortly after.
        void Stop()
        {
            foreach (var p in new[] { dust, clods })
                if (GodotObject.IsInstanceValid(p)) p.Emitting = false;
        }
        // The validity checks cover emitters already freed with their parent comet, since the
        // timers belong to the tree and fire regardless.
        void Free()
        {
            foreach (var p in new[] { dust, clods })
                if (GodotObject.IsInstanceValid(p)) p.QueueFree();
        }
        // The true flag makes these timers run even while the tree is paused.
        comet.GetTree().CreateTimer(seconds, true).Timeout += Stop;
        // The 1.4 s margin exceeds the longest particle lifetime of 1.1 s, so no visible particle
        // is cut off when the nodes are freed.
        comet.GetTree().CreateTimer(seconds + 1.4f, true).Timeout += Free;
    }
}
