/*
 * Builds short-lived weapon effects as Godot node trees for the caller to place: a drifting mist
 * box, a rising spark ring with a light, a timed burst, and a glow overlay on a model's meshes.
 * All particle effects come from one factory, and each particle fades in and out over its life on
 * an additive billboarded quad. The two radial textures are built on first use and cached in
 * static fields, so every later material shares them. Particle counts are smaller when
 * GraphicsSettings.Effects is off. AuraBurst frees itself when its timeline ends, while the other
 * effects are left to the caller.
 */
using Godot;

public static class WeaponFx
{
    /// <summary>
    /// Filled lazily by Puff and Ring and never cleared, so each texture is built once per run.
    /// </summary>
    private static GradientTexture2D _puff;
    private static GradientTexture2D _ringTexture;

    public static Node3D Mist(Color color, Vector3 center, Vector3 extents)
    {
        // Lifetime 1.4 s and quad size 0.3. The peak alpha is capped at 0.2 so overlapping puffs
        // stay faint under additive blending.
        var particles = Particles(GraphicsSettings.Effects ? 46 : 22, 1.4, 0.3f,
            color with { A = 0.2f }, new Color(color.R, color.G, color.B, 0));
        particles.Name = "WeaponMist";
        particles.Position = center;
        particles.EmissionShape = CpuParticles3D.EmissionShapeEnum.Box;
        particles.EmissionBoxExtents = extents;
        // Slow, small velocities in every direction (spread 180) plus a weak upward pull let the
        // mist hang and rise slightly inside the box.
        particles.Gravity = new Vector3(0, 0.1f, 0);
        particles.InitialVelocityMin = 0.02f;
        particles.InitialVelocityMax = 0.1f;
        particles.Spread = 180;
        particles.ScaleAmountMin = 0.7f;
        particles.ScaleAmountMax = 1.5f;
        return particles;
    }

    /// <summary>
    /// Paints every mesh in a weapon with a translucent additive overlay, or
    /// removes the overlay when no color is given. All meshes share the one
    /// overlay material.
    /// </summary>
    public static void SetGlow(Node3D model, Color? color)
    {
        // A null or already freed model is ignored rather than searched.
        if (model == null || !GodotObject.IsInstanceValid(model)) return;
        StandardMaterial3D glow = null;
        // A null color leaves glow null, and assigning that below clears any earlier overlay.
        if (color is Color c)
        {
            // A fresh material is built on each call. The input alpha is replaced by 0.22.
            glow = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                BlendMode = BaseMaterial3D.BlendModeEnum.Add,
                AlbedoColor = c with { A = 0.22f },
            };
        }
        // owned: false also finds meshes that came from instanced scenes. The type filter
        // guarantees the cast.
        foreach (var node in model.FindChildren("*", "MeshInstance3D", recursive: true, owned: false))
            ((MeshInstance3D)node).MaterialOverlay = glow;
    }

    /// <summary>Sparks rising from a ring around the carrier, with a soft light above.</summary>
    public static Node3D HeroAura(Color color)
    {
        var aura = new Node3D { Name = "HeroAura" };
        var sparks = Particles(
            GraphicsSettings.Effects ? 70 : 35, 1.2, 0.3f,
            color with { A = 0.9f }, new Color(color.R, color.G, color.B, 0));
        sparks.Position = new Vector3(0, 0.1f, 0);
        // Sparks spawn in a band 0.6–0.85 from the centre, 0.1 high, and the upward gravity of 1.6
        // makes them climb.
        sparks.EmissionShape = CpuParticles3D.EmissionShapeEnum.Ring;
        sparks.EmissionRingAxis = Vector3.Up;
        sparks.EmissionRingRadius = 0.85f;
        sparks.EmissionRingInnerRadius = 0.6f;
        sparks.EmissionRingHeight = 0.1f;
        sparks.Gravity = new Vector3(0, 1.6f, 0);
        sparks.ScaleAmountMin = 0.4f;
        sparks.ScaleAmountMax = 1.0f;
        aura.AddChild(sparks);

        // Sits 1.2 above the carrier with shadows off, lighting a 4-unit radius.
        var light = new OmniLight3D
        {
            LightColor = color,
            LightEnergy = 1.2f,
            OmniRange = 4.0f,
            Position = new Vector3(0, 1.2f, 0),
            ShadowEnabled = false,
        };
        aura.AddChild(light);
        return aura;
    }

    public static Node3D AuraBurst(Color main, Color flame)
    {
        var fx = new Node3D { Name = "AuraBurst" };
        var orb = new MeshInstance3D
        {
            Mesh = new QuadMesh { Size = new Vector2(1.5f, 1.5f) },
            Position = new Vector3(0, 1.32f, -0.42f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        // The orb starts fully transparent and only appears when the tween raises its alpha. It
        // faces the camera and is drawn over other geometry.
        var orbMaterial = Glow(Puff(), new Color(1.0f, 0.93f, 0.8f, 0));
        orbMaterial.BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled;
        orbMaterial.NoDepthTest = true;
        orb.MaterialOverride = orbMaterial;
        fx.AddChild(orb);

        var ring = new MeshInstance3D
        {
            Mesh = new PlaneMesh { Size = new Vector2(1.0f, 1.0f) },
            Position = new Vector3(0, 0.1f, 0),
            Scale = Vector3.One * 1.2f,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        // The plane lies flat on the ground. It starts invisible at alpha 0 and at scale 1.2.
        var ringMaterial = Glow(Ring(), main with { A = 0 });
        ring.MaterialOverride = ringMaterial;
        fx.AddChild(ring);

        var flames = Particles(
            GraphicsSettings.Effects ? 36 : 18, 0.9, 1.0f, flame with { A = 0.28f },
            new Color(flame.R, flame.G, flame.B, 0));
        flames.Position = new Vector3(0, 0.2f, 0);
        flames.EmissionShape = CpuParticles3D.EmissionShapeEnum.Ring;
        flames.EmissionRingAxis = Vector3.Up;
        flames.EmissionRingRadius = 1.9f;
        flames.EmissionRingInnerRadius = 0.7f;
        flames.EmissionRingHeight = 0.2f;
        flames.Gravity = new Vector3(0, 4, 0);
        flames.ScaleAmountMin = 0.8f;
        flames.ScaleAmountMax = 1.6f;
        // Kept off until the tween's callback, so no flames show during the rise delay.
        flames.Emitting = false;
        fx.AddChild(flames);

        // Timeline: wait 0.62 s, flames on, fade in while the ring grows over 0.85 s, hold 0.4 s,
        // flames off, fade out 0.35 s, wait 0.9 s, then free. That totals 3.12 s.
        var tween = fx.CreateTween();
        tween.TweenInterval(AuraRise);
        tween.TweenCallback(Callable.From(() => flames.Emitting = true));
        tween.TweenMethod(Callable.From<float>(value =>
        {
            // Only alpha changes. At full fade the orb reaches 0.8 and the ring reaches 0.32.
            orbMaterial.AlbedoColor = orbMaterial.AlbedoColor with { A = value * 0.8f };
            ringMaterial.AlbedoColor = ringMaterial.AlbedoColor with { A = value * 0.32f };
        }), 0f, 1f, 0.1);
        // Parallel joins the 0.1 s fade-in, so this step lasts 0.85 s and the ring widens from 1.2
        // to 6.5 with a sine ease-out.
        tween.Parallel().TweenProperty(ring, "scale", Vector3.One * 6.5f, AuraHold)
            .SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
        tween.TweenInterval(0.4);
        tween.TweenCallback(Callable.From(() => flames.Emitting = false));
        tween.TweenMethod(Callable.From<float>(value =>
        {
            orbMaterial.AlbedoColor = orbMaterial.AlbedoColor with { A = value * 0.8f };
            ringMaterial.AlbedoColor = ringMaterial.AlbedoColor with { A = value * 0.32f };
        }), 1f, 0f, 0.35);
        // Matches the flames' 0.9 s lifetime, so the last flames finish before the node is freed.
        tween.TweenInterval(0.9);
        tween.TweenCallback(Callable.From(fx.QueueFree));

        return fx;
    }

    /// <summary>
    /// AuraRise is the delay before anything appears. AuraHold is how long the ring takes to
    /// expand.
    /// </summary>
    private const double AuraRise = 0.62;
    private const double AuraHold = 0.85;

    // --- helpers --------------------------------------------------------------

    private static StandardMaterial3D Glow(Texture2D texture, Color color) => new()
    {
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        BlendMode = BaseMaterial3D.BlendModeEnum.Add,
        CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        AlbedoTexture = texture,
        AlbedoColor = color,
    };

    /// <summary>
    /// Overwriting both default gradient ends with the transparent end color and adding start at
    /// 0.3 makes every particle fade in, then out. For Mist, alpha is 0 at birth, 0.2 at 0.42 s and
    /// 0 at 1.4 s. LocalCoords is false, so emitted particles stay behind when the parent moves.
    /// </summary>
    private static CpuParticles3D Particles(int amount, double lifetime,
        float size, Color start, Color end)
    {
        var gradient = new Gradient();
        gradient.SetColor(0, end);
        gradient.SetColor(1, end);
        gradient.AddPoint(0.3f, start);
        return new CpuParticles3D
        {
            Amount = amount,
            Lifetime = lifetime,
            Mesh = new QuadMesh
            {
                Size = new Vector2(size, size),
                Material = new StandardMaterial3D
                {
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    BlendMode = BaseMaterial3D.BlendModeEnum.Add,
                    BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
                    BillboardKeepScale = true,
                    VertexColorUseAsAlbedo = true,
                    AlbedoTexture = Puff(),
                    NoDepthTest = false,
                },
            },
            ColorRamp = gradient,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            LocalCoords = false,
        };
    }

    /// <summary>A ring band: glowing in the middle, fading out at both edges, seamless around.</summary>
    private static GradientTexture2D Ring()
    {
        // The radial fill runs from the centre to the middle of the right edge. On 256 px the band
        // is 0.35 at the centre, dips to 0.2 at about 70 px, peaks white at about 100 px and
        // reaches 0 at 128 px.
        if (_ringTexture != null) return _ringTexture;
        var gradient = new Gradient();
        gradient.SetColor(0, new Color(1, 1, 1, 0.35f));
        gradient.SetColor(1, new Color(1, 1, 1, 0));
        gradient.AddPoint(0.55f, new Color(1, 1, 1, 0.2f));
        gradient.AddPoint(0.78f, Colors.White);
        return _ringTexture = new GradientTexture2D
        {
            Gradient = gradient,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5f, 0.5f),
            FillTo = new Vector2(1, 0.5f),
            Width = 256,
            Height = 256,
        };
    }

    /// <summary>
    /// A 64 px soft dot, opaque white at the centre and fading linearly to transparent at a 32 px
    /// radius.
    /// </summary>
    private static GradientTexture2D Puff()
    {
        if (_puff != null) return _puff;
        var gradient = new Gradient();
        gradient.SetColor(0, Colors.White);
        gradient.SetColor(1, new Color(1, 1, 1, 0));
        return _puff = new GradientTexture2D
        {
            Gradient = gradient,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5f, 0.5f),
            FillTo = new Vector2(1, 0.5f),
            Width = 64,
            Height = 64,
        };
    }
}
