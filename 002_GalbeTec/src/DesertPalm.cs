/*
 * Builds a palm as one ArrayMesh with two surfaces. The trunk is a tube whose axis bends
 * quadratically towards a random lean, and the fronds spread out from the crown and droop with
 * distance. Every random value comes from the given rng, so the same generator state and height
 * give the same palm. An upright cylinder collider covers the lower 60% of the height. The two
 * materials are created on first use and then shared by every palm through static fields.
 */
using Godot;

/// <summary>
/// Palm of the desert: a leaning multi-ring trunk with smoothed normals and
/// nine drooping fronds coloured through vertex colours.
/// </summary>
public static class DesertPalm
{
    const int TrunkRings = 8;
    const int TrunkSides = 6;
    const int FrondCount = 9;
    const int FrondSegments = 6;
    /// <summary>
    /// Created on first use and reused for every later palm.
    /// </summary>
    static StandardMaterial3D _trunk, _leaf;

    public static Node3D Create(RandomNumberGenerator rng, float height)
    {
        var root = new Node3D { Name = "Palm" };
        // Random horizontal direction with a length of 0.6 to 1.6; this is the crown's full
        // sideways offset.
        Vector3 lean = new Vector3(
            rng.RandfRange(-1f, 1f), 0f, rng.RandfRange(-1f, 1f)).Normalized()
            * rng.RandfRange(0.6f, 1.6f);

        var mesh = new ArrayMesh();
        BuildTrunk(mesh, height, lean);
        BuildFronds(mesh, rng, height, lean);
        root.AddChild(new MeshInstance3D { Name = "Mesh", Mesh = mesh, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });

        // Layer 1 makes the palm an obstacle. Mask 0 means it looks for nothing itself.
        var body = new StaticBody3D { CollisionLayer = 1, CollisionMask = 0 };
        // Centred at 0.3 of the height, so it spans 0 to 0.6 of the height upright and ignores the
        // lean.
        body.AddChild(new CollisionShape3D
        {
            Shape = new CylinderShape3D { Radius = 0.35f, Height = height * 0.6f },
            Position = new Vector3(0f, height * 0.3f, 0f)
        });
        root.AddChild(body);
        return root;
    }

    /// <summary>The trunk's horizontally shifted axis (t = 0 ground, 1 crown).</summary>
    static Vector3 TrunkCenter(float height, Vector3 lean, float t)
    {
        // The quadratic term keeps the base nearly vertical: at t = 0.5 the axis has shifted a
        // quarter of the lean, and at the crown the full lean.
        return new Vector3(lean.X * t * t, height * t, lean.Z * t * t);
    }

    static void BuildTrunk(ArrayMesh mesh, float height, Vector3 lean)
    {
        _trunk ??= new StandardMaterial3D { AlbedoColor = new Color(0.42f, 0.31f, 0.2f), Roughness = 1f };
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        st.SetMaterial(_trunk);
        // 8 rings × 6 sides × 2 triangles gives 96 trunk triangles.
        for (int ring = 0; ring < TrunkRings; ring++)
        {
            float t0 = ring / (float)TrunkRings, t1 = (ring + 1) / (float)TrunkRings;
            for (int side = 0; side < TrunkSides; side++)
            {
                float a0 = side * Mathf.Tau / TrunkSides, a1 = (side + 1) * Mathf.Tau / TrunkSides;
                Vector3 p00 = RingPoint(height, lean, t0, a0);
                Vector3 p01 = RingPoint(height, lean, t0, a1);
                Vector3 p10 = RingPoint(height, lean, t1, a0);
                Vector3 p11 = RingPoint(height, lean, t1, a1);
                // Two triangles per quad between ring t0 and ring t1, wound the same way so
                // generated normals point outward consistently.
                AddTriangle(st, p00, p11, p10, new Color(0.9f, 0.9f, 0.9f));
                AddTriangle(st, p00, p01, p11, new Color(0.9f, 0.9f, 0.9f));
            }
        }
        st.GenerateNormals(); // smoothed across the grid, kinks hidden
        st.Commit(mesh);
    }

    static Vector3 RingPoint(float height, Vector3 lean, float t, float angle)
    {
        // Tapers from 0.34 to 0.17 with a ±12% sine ripple for ring bumps. At t = 0.5 the base is
        // 0.255, and sin 11 ≈ -1 brings it to about 0.224.
        float radius = Mathf.Lerp(0.34f, 0.17f, t) * (1f + 0.12f * Mathf.Sin(t * 22f));
        return TrunkCenter(height, lean, t)
            + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
    }

    static void BuildFronds(ArrayMesh mesh, RandomNumberGenerator rng, float height, Vector3 lean)
    {
        if (_leaf == null)
        {
            _leaf = new StandardMaterial3D
            {
                VertexColorUseAsAlbedo = true,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                Roughness = 1f
            };
        }
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        st.SetMaterial(_leaf);
        Vector3 crown = TrunkCenter(height, lean, 1f);
        // The random start angle turns the whole crown. Fronds are spaced evenly around it, each
        // shifted by up to ±0.2 rad.
        float start = rng.RandfRange(0f, Mathf.Tau);
        for (int index = 0; index < FrondCount; index++)
        {
            float angle = start + index * Mathf.Tau / FrondCount + rng.RandfRange(-0.2f, 0.2f);
            var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            // Horizontal perpendicular to the frond direction, used to spread the leaf width.
            var normal = new Vector3(-direction.Z, 0f, direction.X);
            float length = rng.RandfRange(2.6f, 3.4f);
            // Initial upward slope of the frond before it droops.
            float rise = rng.RandfRange(0.45f, 0.75f);
            float tint = rng.RandfRange(0.85f, 1.10f);
            for (int segment = 0; segment < FrondSegments; segment++)
            {
                float s0 = segment / (float)FrondSegments, s1 = (segment + 1) / (float)FrondSegments;
                AddLeafQuad(st, crown, direction, normal, length, rise, tint, s0, s1);
            }
        }
        st.GenerateNormals();
        st.Commit(mesh);
    }

    static Vector3 FrondPoint(Vector3 crown, Vector3 direction, float length, float rise, float s)
    {
        return crown + direction * (length * s)
            + Vector3.Up * (length * (rise * s - 0.95f * s * s) + 0.15f);
    }

    static float FrondWidth(float s)
    {
        // Sine profile that peaks at 0.62 mid-frond. The 0.04 offset keeps both ends about 0.145
        // wide instead of zero.
        return 0.62f * Mathf.Pow(Mathf.Sin(Mathf.Pi * Mathf.Clamp(s * 0.92f + 0.04f, 0f, 1f)), 0.7f);
    }

    /// <summary>One segment of a frond: four triangles from the centre line to both drooping edges.</summary>
    static void AddLeafQuad(
        SurfaceTool st, Vector3 crown, Vector3 direction, Vector3 side,
        float length, float rise, float tint, float s0, float s1)
    {
        Vector3 a = FrondPoint(crown, direction, length, rise, s0);
        Vector3 b = FrondPoint(crown, direction, length, rise, s1);
        float wa = FrondWidth(s0), wb = FrondWidth(s1);
        // Dark green at the base, lighter towards the tip, scaled by the frond's tint.
        Color ca = new Color(0.16f, 0.34f, 0.10f).Lerp(new Color(0.34f, 0.52f, 0.17f), s0) * tint;
        Color cb = new Color(0.16f, 0.34f, 0.10f).Lerp(new Color(0.34f, 0.52f, 0.17f), s1) * tint;
        // Multiplying by tint also scales alpha, so it is reset to 1.
        ca.A = 1f; cb.A = 1f;
        // Edges move sideways by the width and down by 35% of it, which folds each segment into a
        // V along the centre line.
        Vector3 a0 = a + side * wa + Vector3.Down * (wa * 0.35f);
        Vector3 a1 = a - side * wa + Vector3.Down * (wa * 0.35f);
        Vector3 b0 = b + side * wb + Vector3.Down * (wb * 0.35f);
        Vector3 b1 = b - side * wb + Vector3.Down * (wb * 0.35f);
        // Culling is disabled on the leaf material, so both faces of every triangle render.
        AddTriangle(st, a, a0, b0, ca, ca, cb);
        AddTriangle(st, a, b0, b, ca, cb, cb);
        AddTriangle(st, a, b, b1, ca, cb, cb);
        AddTriangle(st, a, b1, a1, ca, cb, ca);
    }

    static void AddTriangle(SurfaceTool st, Vector3 a, Vector3 b, Vector3 c, Color color)
    {
        AddTriangle(st, a, b, c, color, color, color);
    }

    /// <summary>
    /// SurfaceTool attaches the current colour to the next vertex added, so each colour is set just
    /// before its vertex.
    /// </summary>
    static void AddTriangle(SurfaceTool st, Vector3 a, Vector3 b, Vector3 c,
        Color ca, Color cb, Color cc)
    {
        st.SetColor(ca);
        st.AddVertex(a);
        st.SetColor(cb);
        st.AddVertex(b);
        st.SetColor(cc);
        st.AddVertex(c);
    }
}
