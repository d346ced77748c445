using Godot;
using GalbeTec;

/// <summary>Summit Abyss scene pieces — a sunken chasm that spirals down into a magma
/// depth. SummitAbyssSite holds the geometry and terrain field; this class builds the
/// world around it — the bridged arches, ponds and sea, the terraces, the lava, the
/// canyon mood.</summary>
public static class SummitAbyss
{
    /// <summary>
    /// Radius of the arrival clearing around the portal, reused as the layout's safe-zone radius.
    /// </summary>
    private const float PortalSafeRadius = 14f; // arrival clearing

    // Stone arches spanning the chasm at even fractions of the spiral's length.
    private static readonly float[] ArchFractions = { 0.25f, 0.42f, 0.58f, 0.75f, 0.92f };

    // ---- Passive layout data (all media) ----

    public static MapLayoutData CreateLayout()
    {
        var arrival = MapShape.ArrivalPosition(GameSession.Kingdom, 9, 0);
        return new MapLayoutData
        {
            SafeZone = new SafeZoneData { X = arrival.X, Z = arrival.Z, Radius = PortalSafeRadius },
            RingZones = false,
        };
    }

    // ---- Scene build (no net peer) ----

    public static void Create(Node parent, Terrain3D terrain)
    {
        var root = new Node3D { Name = "SummitAbyss" };
        parent.AddChild(root);
        var stone = new StandardMaterial3D
        {
            AlbedoTexture = GD.Load<Texture2D>("res://assets/terrain/stylized_rock_alb_ht.png"),
            AlbedoColor = new Color(0.52f, 0.46f, 0.43f),
            Uv1Triplanar = true,
            Uv1Scale = new Vector3(0.12f, 0.12f, 0.12f),
            Roughness = 1.0f,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled, // thin bridged ribbons
        };
        var ramp = SummitAbyssSite.Abyss;

        // The path's bridges.
        foreach (float fraction in ArchFractions)
            root.AddChild(SummitAbyssArch.Create(ramp.TotalLength * fraction, stone));

        // Lava is placed before water and terraces, so its random sequence does not depend on how
        // many ponds exist.
        AddLava(root, terrain);

        // Still water in the ponds, then the sea.
        foreach (var pond in SummitAbyssSite.Ponds)
            WaterBuilder.CreatePond(root, new Vector3(pond.X, SummitAbyssSite.PondWaterHeight, pond.Z), pond.Radius);
        SummitAbyssSea.Create(root);

        SummitAbyssTerraces.Create(root, terrain);
        // Mood is parented outside the abyss root, so it follows the parent's lifetime rather than
        // the root's.
        SummitAbyssMood.Create(parent);
    }

    private static void AddLava(Node3D root, Terrain3D terrain)
    {
        var lavaShader = new ShaderMaterial
        {
            Shader = new Shader { Code = LavaShader },
        };
        // Fixed seed so cracks and their sizes land in the same places on every build; adding or
        // reordering any Randf call shifts every crack after it.
        var rng = new RandomNumberGenerator { Seed = 9999 };

        // Magma pools at the abyss throat: a ring of glowing cracks and two orange omni
        // lights over the bottom portal.
        var (cx, cz) = SummitAbyssSite.BottomPortal;
        var center = new Vector3(cx, SummitAbyssSite.BottomHeight, cz);
        for (int i = 0; i < 9; i++)
        {
            // Nine cracks spaced evenly around the throat, each jittered by up to a quarter radian
            // so the ring does not look regular.
            float a = Mathf.Tau * i / 9f + rng.RandfRange(-0.25f, 0.25f);
            float d = rng.RandfRange(10f, 20f);
            AddCrack(
                root,
                terrain,
                lavaShader,
                center + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * d,
                rng.RandfRange(2.5f, 5f)
            );
        }
        AddLight(root, center + new Vector3(12f, 3f, 8f), 2.2f, 34f);
        AddLight(root, center + new Vector3(-10f, 3f, -10f), 2.2f, 34f);

        // Terrace lava pits: a few cracks per pit plus a small light.
        foreach (var terrace in SummitAbyssSite.Terraces())
        {
            // Mountain terraces and the two lowest terrace indices get no lava; terrace index 2
            // gets one crack, index 3 two, and so on.
            if (terrace.Mountain || terrace.Index < 2)
                continue;
            var tc = new Vector3(terrace.X, terrace.Height, terrace.Z);
            for (int i = 0; i < terrace.Index - 1; i++)
                AddCrack(
                    root,
                    terrain,
                    lavaShader,
                    tc + new Vector3(rng.RandfRange(-9f, 9f), 0f, rng.RandfRange(-9f, 9f)),
                    rng.RandfRange(2f, 3.5f)
                );
            // Light energy grows with terrace index: index 2 gives 1.4, index 4 gives 2.2,
            // matching the throat lights at the deepest pits.
            AddLight(root, tc + Vector3.Up * 4f, 0.6f + 0.4f * terrace.Index, 26f);
        }
    }

    /// <summary>A flat emissive crack resting on the terrain — rippling magma via shader:
    /// drifting noise inside a soft-edged disc, bright and hot at the core.</summary>
    private static void AddCrack(Node3D root, Terrain3D terrain, Material material,
        Vector3 position, float radius)
    {
        // Snaps the crack onto the terrain surface; the 0.06 lift keeps the plane from z-fighting
        // with the ground.
        position.Y = TerrainBuilder.HeightAt(terrain, position) + 0.06f;
        root.AddChild(new MeshInstance3D
        {
            Name = "LavaCrack",
            Mesh = new PlaneMesh { Size = new Vector2(radius * 2f, radius * 2f) },
            MaterialOverride = material,
            Position = position,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        });
    }

    private static void AddLight(Node3D root, Vector3 position, float energy, float range)
    {
        root.AddChild(new OmniLight3D
        {
            Name = "LavaLight",
            LightColor = new Color(1.0f, 0.45f, 0.15f),
            LightEnergy = energy,
            OmniRange = range,
            ShadowEnabled = false,
            Position = position,
        });
    }

    // ------------------------------------------------------------------
    // Lava shader — unshaded additive glow on crack planes: drifting noise gives
    // the ripple, a soft radial mask confines it to a roughly circular magma
    // pool, and a slow pulse makes it breathe.

    private const string LavaShader =
        "\nshader_type spatial;\nrender_mode unshaded, blend_add, cull_disabled, depth_draw_never;\n" +
        "\nuniform vec3 glow : source_color = vec3(1.0, 0.36, 0.08);\n" +
        "\nfloat hash(vec2 p) { return fract(sin(dot(p, vec2(127.1, 311.7))) * 43758.5453); }" +
        "\nfloat noise(vec2 p) {" +
        "\n\tvec2 i = floor(p); vec2 f = fract(p); f = f * f * (3.0 - 2.0 * f);" +
        "\n\treturn mix(mix(hash(i), hash(i + vec2(1, 0)), f.x), mix(hash(i + vec2(0, 1)), hash(i + vec2(1, 1)), f.x), f.y);" +
        "\n}" +
        "\n\nvoid fragment() {" +
        "\n\tvec2 p = UV - vec2(0.5);" +
        "\n\tfloat r = length(p) * 2.0;" +
        "\n\tfloat n = noise(UV * 7.0 + vec2(TIME * 0.15, -TIME * 0.1)) * 0.6 + noise(UV * 19.0 - TIME * 0.2) * 0.4;" +
        "\n\tfloat crack = smoothstep(0.45, 0.75, n) * (1.0 - smoothstep(0.55, 1.0, r));" +
        "\n\tfloat pulse = 0.75 + 0.25 * sin(TIME * 1.7 + UV.x * 6.0);" +
        "\n\tALBEDO = glow * crack * pulse * 1.6;" +
        "\n}\n";
}

/// <summary>The bridged switchback arches: a half-ring bow across the spiral path, with
/// front, back, outer and inner faces, standing on inner and outer feet wherever the
/// ground falls away beneath it.</summary>
public static class SummitAbyssArch
{
    private const int Segments = 18; // arc resolution around the half ring
    private const float Thickness = 2.4f; // foot size along the span
    private const float Depth = 3.2f; // foot depth

    public static Node3D Create(float meters, Material material)
    {
        var ramp = SummitAbyssSite.Abyss;
        // Arch placement is by path length, so the fractions in ArchFractions space bridges evenly
        // along the walked spiral, not by angle.
        float theta = ramp.ThetaAtLength(meters);
        var (cx, cz) = ramp.PointAt(theta);
        float tangent = ramp.StartAngle + theta;
        Vector3 radial = new(Mathf.Cos(tangent), 0f, Mathf.Sin(tangent));
        // The bow clears the path's half width by 2.6 m; inner and outer radii then sit 1.2 m
        // either side of that.
        float halfWidth = SummitAbyssSite.HalfWidth(ramp, theta) + 2.6f;
        float deckY = SummitAbyssSite.Height(cx, cz);

        var arch = new Node3D
        {
            Name = "Arch",
            // Oriented to the spiral's angle here, up is world up.
            Transform = new Transform3D(
                new Basis(radial, Vector3.Up, radial.Cross(Vector3.Up)),
                new Vector3(cx, deckY, cz)
            ),
        };
        // Bow ring is 2.4 m thick, centred on halfWidth so the feet stand under its middle.
        float inner = halfWidth - 1.2f, outer = halfWidth + 1.2f;
        arch.AddChild(new MeshInstance3D
        {
            Name = "Bow",
            Mesh = BuildBow(inner, outer),
            MaterialOverride = material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        });
        foreach (float side in new[] { -1f, 1f })
        {
            // Feet reach down to the ground on each side of the span.
            var foot = new Vector3(cx, 0f, cz) + radial * side * halfWidth;
            // Ground height relative to the deck, minus 3 m of bow-foot allowance; a negative
            // value means open air below the foot.
            float support = SummitAbyssSite.Height(foot.X, foot.Z) - deckY - 3f;
            // Feet shallower than 0.2 m are skipped rather than built as slivers.
            if (support >= -0.2f)
                continue; // no foot here: the ground is close enough below the bow
            float drop = -support;
            arch.AddChild(new MeshInstance3D
            {
                Name = side < 0f ? "FootInner" : "FootOuter",
                Mesh = new BoxMesh { Size = new Vector3(Thickness, drop, Depth) },
                MaterialOverride = material,
                Position = new Vector3(side * halfWidth, -drop * 0.5f, 0f),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            });
        }
        return arch;
    }

    /// <summary>The bow as four strips around a half ring: front, back, outer face and
    /// inner face.</summary>
    private static ArrayMesh BuildBow(float inner, float outer)
    {
        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        float h = 1.6f; // half depth of the bow
        for (int i = 0; i < Segments; i++)
        {
            // Angles run 0 to pi, so the half ring rises from one side of the path over to the
            // other in the arch's local XY plane.
            float a0 = Mathf.Pi * i / Segments, a1 = Mathf.Pi * (i + 1) / Segments;
            var u0 = new Vector3(Mathf.Cos(a0), Mathf.Sin(a0), 0f);
            var u1 = new Vector3(Mathf.Cos(a1), Mathf.Sin(a1), 0f);
            var o0 = new Vector3(0f, 0f, h);
            var o1 = new Vector3(0f, 0f, -h);
            // Front and back use opposite vertex winding so each face's triangles face outward
            // along its normal.
            Quad(tool, u0 * inner + o0, u0 * outer + o0, u1 * outer + o0, u1 * inner + o0, Vector3.Back);       // front
            Quad(tool, u0 * outer + o1, u0 * inner + o1, u1 * inner + o1, u1 * outer + o1, Vector3.Forward);    // back
            // Side faces use the mid-segment direction as a flat normal for the whole quad.
            Quad(tool, u0 * outer + o0, u0 * outer + o1, u1 * outer + o1, u1 * outer + o0, (u0 + u1).Normalized());  // outer face
            Quad(tool, u0 * inner + o1, u0 * inner + o0, u1 * inner + o0, u1 * inner + o1, -(u0 + u1).Normalized()); // inner face
        }
        return tool.Commit();
    }

    private static void Quad(SurfaceTool tool, Vector3 a, Vector3 b, Vector3 c,
        Vector3 d, Vector3 normal)
    {
        foreach (var v in new[] { a, b, c, a, c, d })
        {
            tool.SetNormal(normal);
            // UVs come from position at a quarter scale, so the stone texture stays the same size
            // on every arch regardless of its radius.
            tool.SetUV(new Vector2(v.X + v.Z, v.Y) * 0.25f);
            tool.AddVertex(v);
        }
    }
}
