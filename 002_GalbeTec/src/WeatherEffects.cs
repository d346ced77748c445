/*
 * Keeps one weather particle emitter hovering above the player and, during storms, pulses
 * DayNight.Flash to make lightning. _Ready hooks Rebuild to GraphicsSettings.Changed and builds
 * the emitter from DayNight.Weather, and Refresh lets other code rebuild the registered instance.
 * Each frame _Process moves the node, then UpdateLightning times the flashes and pushes them
 * through DayNight.Apply.
 */
using Godot;

/// <summary>
/// Rain and snow follow the player. The particle box stays just above
/// the player so the same emitter serves every area without extra scene wiring.
/// During storms the sun strobes through DayNight to sell lightning.
/// </summary>
public partial class WeatherEffects : Node3D
{
    /// <summary>
    /// Height of the node above the player; the visibility box below reaches from 18 under the node
    /// to 4 above it, so from 4 below the player to 18 above.
    /// </summary>
    const float EmitHeight = 14f;
    const float EmitSize = 36f;
    const float FlashEnergy = 5f;
    /// <summary>
    /// A flash fades linearly from FlashEnergy to zero over this time; with 0.09 s left, Flash is 5
    /// × 0.5 = 2.5.
    /// </summary>
    const float FlashSeconds = 0.18f;

    GpuParticles3D _particles;
    float _flashTimer;
    /// <summary>
    /// Seconds until the next flash starts; it counts down only while no flash is running.
    /// </summary>
    float _nextFlash;
    readonly RandomNumberGenerator _rng = new RandomNumberGenerator();

    /// <summary>
    /// Set in _EnterTree and cleared in _ExitTree only if it still points here, so an older
    /// instance leaving cannot clear a newer one.
    /// </summary>
    public static WeatherEffects Current { get; private set; }

    public static void Create(Node parent)
    {
        parent.AddChild(new WeatherEffects { Name = "WeatherEffects" });
    }

    /// <summary>Call after the weather settings change.</summary>
    public static void Refresh()
    {
        // Does nothing when no instance is in the tree.
        Current?.Rebuild();
    }

    public override void _EnterTree()
    {
        Current = this;
    }

    public override void _ExitTree()
    {
        if (Current == this) Current = null;
        GraphicsSettings.Changed -= Rebuild;
        // Clears any flash in progress so the value does not outlive this node.
        DayNight.Flash = 0f;
    }

    public override void _Ready()
    {
        _rng.Randomize();
        GraphicsSettings.Changed += Rebuild;
        Rebuild();
    }

    public override void _Process(double delta)
    {
        var p = Player.Current;
        if (p != null)
            GlobalPosition = p.GlobalPosition + Vector3.Up * EmitHeight;

        UpdateLightning((float)delta);
    }

    void UpdateLightning(float delta)
    {
        // Any weather other than Storm skips lightning entirely, and the countdowns freeze.
        if (DayNight.Weather != WeatherKind.Storm)
            return;

        if (_flashTimer > 0f)
        {
            _flashTimer -= delta;
            float t = Mathf.Clamp(_flashTimer / FlashSeconds, 0f, 1f);
            DayNight.Flash = FlashEnergy * t;
            DayNight.Apply();
            if (_flashTimer <= 0f)
            {
                DayNight.Flash = 0f;
                DayNight.Apply();
            }
            // Returning here pauses the next-flash countdown until the current flash has faded.
            return;
        }

        _nextFlash -= delta;
        if (_nextFlash <= 0f)
        {
            _flashTimer = FlashSeconds;
            // Later gaps are 4 to 10 s, while the first flash after a rebuild comes 2 to 5 s in.
            _nextFlash = _rng.RandfRange(4f, 10f);
        }
    }

    void Rebuild()
    {
        // QueueFree deletes the old emitter later, so the field is cleared at once and a fresh
        // emitter can be added this call.
        _particles?.QueueFree();
        _particles = null;
        DayNight.Flash = 0f;
        _nextFlash = _rng.RandfRange(2f, 5f);

        WeatherKind kind = DayNight.Weather;
        // Clear weather leaves the node with no emitter.
        if (kind == WeatherKind.Clear) return;

        bool snow = kind == WeatherKind.Snow;
        // With effects off, Storm gets 2600 × 0.4 = 1040 particles and Snow gets 440; the Max in
        // the emitter keeps at least 100.
        float quality = GraphicsSettings.Effects ? 1f : 0.4f;
        int amount = kind switch
        {
            WeatherKind.Rain => 1600,
            WeatherKind.Storm => 2600,
            _ => 1100
        };

        // Zero gravity keeps each particle at its initial speed for its whole life.
        var mat = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(EmitSize * 0.5f, 0.5f, EmitSize * 0.5f),
            Direction = Vector3.Down,
            Gravity = Vector3.Zero
        };

        if (snow)
        {
            mat.Spread = 25f;
            mat.InitialVelocityMin = 1.2f;
            mat.InitialVelocityMax = 2.2f;
            mat.ScaleMin = 0.7f;
            mat.ScaleMax = 1.4f;
        }
        else
        {
            // Storm rain gets wider spread and a tilted direction to look wind-blown.
            mat.Spread = kind == WeatherKind.Storm ? 8f : 2f;
            mat.InitialVelocityMin = 20f;
            mat.InitialVelocityMax = 26f;
            if (kind == WeatherKind.Storm)
                mat.Direction = new Vector3(0.25f, -1f, 0.1f).Normalized();
        }

        // Streaks use Y from the quad size; flakes are small and face the camera.
        var mesh = new QuadMesh
        {
            Size = snow ? new Vector2(0.14f, 0.14f) : new Vector2(0.035f, 0.75f)
        };
        var meshMat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BillboardMode = snow
                ? BaseMaterial3D.BillboardModeEnum.Enabled
                : BaseMaterial3D.BillboardModeEnum.FixedY,
            AlbedoColor = snow
                ? new Color(1f, 1f, 1f, 0.9f)
                : new Color(0.75f, 0.82f, 0.95f, 0.45f),
            DisableReceiveShadows = true,
            NoDepthTest = false
        };
        mesh.Material = meshMat;

        if (snow)
        {
            // Soft white dot; without a texture every flake is a hard square.
            var grad = new Gradient
            {
                Offsets = new float[] { 0f, 0.45f, 1f },
                Colors = new Color[]
                {
                    new Color(1f, 1f, 1f, 1f),
                    new Color(1f, 1f, 1f, 0.8f),
                    new Color(1f, 1f, 1f, 0f)
                }
            };
            meshMat.AlbedoTexture = new GradientTexture2D
            {
                Gradient = grad,
                Fill = GradientTexture2D.FillEnum.Radial,
                FillFrom = new Vector2(0.5f, 0.5f),
                FillTo = new Vector2(1f, 0.5f),
                Width = 32,
                Height = 32
            };
        }

        _particles = new GpuParticles3D
        {
            Name = "Particles",
            Amount = Mathf.Max(100, (int)(amount * quality)),
            Lifetime = snow ? 9.0 : 0.75,
            Preprocess = snow ? 9.0 : 0.75,
            ProcessMaterial = mat,
            DrawPass1 = mesh,
            LocalCoords = false,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            // Keep visible across the whole emission box.
            VisibilityAabb = new Aabb(
                new Vector3(-EmitSize, -18f, -EmitSize),
                new Vector3(EmitSize * 2f, 22f, EmitSize * 2f))
        };

        AddChild(_particles);
    }
}
