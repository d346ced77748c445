/*
 * Builds the lava landscape under a new "FireLand" node. Create fills in fixed stages: glowing
 * lava ribbons along the river lines and discs at vents and the crater, stone bridges, scattered
 * and border rocks, a tented camp with campfires and a stake fence, then point lights and the
 * mood. One shader material is shared by every lava mesh. Bridge rails and camp items add
 * collision to one shared StaticBody3D. Each height comes from sampling the terrain through
 * AdventureKit.Ground, so the terrain must be ready before Create runs.
 */
using Godot;
using GalbeTec;

/// <summary>Feuerland: die Magmakammer.</summary>
public static class FireLand
{
    /// <summary>
    /// Draw range handed to StylizedScatter.PlaceModels for both rock model sets.
    /// </summary>
    const float FarRange = 190f;
    /// <summary>
    /// Rocks are lowered by Sink times their scale, e.g. scale 0.4 puts the pivot 0.06 below the
    /// sampled ground.
    /// </summary>
    const float Sink = 0.15f;

    /// <summary>
    /// Additive, unshaded lava. Two layers of world-space noise scroll with TIME and blend between
    /// a bright and a dark colour to form crust. UV.y fades the colour to black at 0 and at 1 and
    /// keeps it full between 0.35 and 0.65. Ribbons use V 0 and 1 on their two sides, so their
    /// edges fade out. Discs use 0.5 at the centre and 0 on the rim.
    /// </summary>
    const string LavaShader = @"
shader_type spatial;
render_mode unshaded, cull_disabled, blend_add, depth_draw_never;

uniform vec3 hot : source_color = vec3(1.0, 0.62, 0.16);
uniform vec3 dark : source_color = vec3(0.45, 0.08, 0.02);

float hash(vec2 p) { return fract(sin(dot(p, vec2(127.1, 311.7))) * 43758.5453); }
float noise(vec2 p) {
	vec2 i = floor(p); vec2 f = fract(p); f = f * f * (3.0 - 2.0 * f);
	return mix(mix(hash(i), hash(i + vec2(1, 0)), f.x), mix(hash(i + vec2(0, 1)), hash(i + vec2(1, 1)), f.x), f.y);
}

varying vec3 world;
void vertex() { world = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz; }

void fragment() {
	vec2 p = world.xz * 0.18;
	float n = noise(p + vec2(TIME * 0.08, TIME * 0.03)) * 0.6 + noise(p * 2.7 - vec2(TIME * 0.12, 0.0)) * 0.4;
	float crust = smoothstep(0.55, 0.75, n);
	float edge = smoothstep(0.0, 0.35, UV.y) * smoothstep(1.0, 0.65, UV.y);
	vec3 color = mix(hot * 1.5, dark, crust * 0.8);
	ALBEDO = color * edge * (0.85 + 0.15 * sin(TIME * 1.3 + world.x * 0.2));
}
";

    /// <summary>
    /// Parent must be in the tree for the lights and mood to show. Every stage below adds its nodes
    /// under root, except the mood, which goes on parent.
    /// </summary>
    public static void Create(Node3D parent, Terrain3D terrain)
    {
        var root = new Node3D { Name = "FireLand" };
        parent.AddChild(root);
        // Collision shapes for bridge rails and tents all go into this one body.
        var solids = AdventureKit.Solids(root, "FireSolids");

        // Built once and shared by every river and pool, so the shader is compiled a single time.
        var lava = new ShaderMaterial { Shader = new Shader { Code = LavaShader } };

        // 1) Lava in den Senken (Flussbetten, Schlot-Tümpel, Krater)
        foreach (var river in FireLandSite.LavaRivers)
        {
            // halfWidth 5 gives a band 10 m wide, centred on the river line.
            var ribbon = Ribbon(terrain, river, halfWidth: 5f);
            var part = new MeshInstance3D { Name = "LavaRiver", Mesh = ribbon, MaterialOverride = lava };
            // The lava is an additive glow and casts no shadow.
            part.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            root.AddChild(part);
        }

        foreach (var vent in FireLandSite.Vents)
        {
            // Each pool reaches 0.8 m past the vent radius, so the vent is ringed by lava.
            AddPool(root, terrain, lava, vent.X, vent.Z, vent.Radius + 0.8f);
        }
        AddPool(root, terrain, lava, FireLandSite.CraterCenter.X, FireLandSite.CraterCenter.Z, 9f);

        // 2) Steinbrücken über die Lava
        BuildBridges(root, solids, terrain);

        // 3) Felsen am Grund und an den Rändern als dunkle Silhouetten
        BuildRocks(root, terrain);

        // 4) Lager mit Zelten und Kochfeuern
        BuildCamp(root, solids, terrain);

        BuildLights(root, terrain);
        // Attached to parent rather than root, so it sits outside the FireLand subtree.
        AdventureMood.Create(parent, 0.3f);
    }

    /// <summary>Eine leuchtende Bahn dicht über dem tiefsten Boden entlang der Linie.</summary>
    static ArrayMesh Ribbon(Terrain3D terrain, (float X, float Z)[] line, float halfWidth)
    {
        // Resamples the polyline to steps of at most 2 m so the ribbon can follow the ground. A 5
        // m segment gives ceil(2.5)=3 points, at fractions 0, 1/3 and 2/3. The segment's end point
        // is left to the next segment or to the closing Add below.
        var pts = new System.Collections.Generic.List<Vector2>();
        for (int i = 1; i < line.Length; i++)
        {
            var a = new Vector2(line[i - 1].X, line[i - 1].Z);
            var b = new Vector2(line[i].X, line[i].Z);
            int sub = Mathf.Max(1, Mathf.CeilToInt(a.DistanceTo(b) / 2));
            for (int k = 0; k < sub; k++) pts.Add(a.Lerp(b, (float)k / sub));
        }
        // Adds the final point. The line needs at least one point; with only one point no quad is
        // built.
        pts.Add(new Vector2(line[^1].X, line[^1].Z));

        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        Vector3? prevLeft = null, prevRight = null;
        float along = 0f;
        for (int i = 0; i < pts.Count; i++)
        {
            // Querrichtung aus den Nachbarpunkten
            var dir = (pts[Mathf.Min(i + 1, pts.Count - 1)] - pts[Mathf.Max(i - 1, 0)]).Normalized();
            var perp = new Vector2(-dir.Y, dir.X);
            // Höhe: tiefster Boden aus Mitte und beiden Seiten
            static float Level(Terrain3D t, float x, float z) => AdventureKit.Ground(t, x, z);
            // Samples the ground at the centre and 2 m to each side and keeps the lowest, so the
            // ribbon hugs the bottom of the bed. It is then raised 0.5 m.
            float center = Mathf.Min(Level(terrain, pts[i].X, pts[i].Y),
                Mathf.Min(Level(terrain, pts[i].X + perp.X * 2f, pts[i].Y + perp.Y * 2f),
                    Level(terrain, pts[i].X - perp.X * 2f, pts[i].Y - perp.Y * 2f)));
            float y = center + 0.5f;
            var left = new Vector3(pts[i].X + perp.X * halfWidth, y, pts[i].Y + perp.Y * halfWidth);
            var right = new Vector3(pts[i].X - perp.X * halfWidth, y, pts[i].Y - perp.Y * halfWidth);
            if (i > 0)
            {
                // Running arc length, fed to Quad as the U coordinate that advances along the
                // river.
                along += pts[i].DistanceTo(pts[i - 1]);
                // Joins the previous cross-section to this one. The corner order keeps left edges
                // at V=0 and right edges at V=1 inside Quad.
                Quad(st, prevLeft!.Value, prevRight!.Value, right, left, along);
            }
            prevLeft = left;
            prevRight = right;
        }
        return st.Commit();
    }

    static void Quad(SurfaceTool st, Vector3 a, Vector3 b, Vector3 c, Vector3 d, float along)
    {
        // Two triangles, a-b-c and a-c-d. a and d get V=0, b and c get V=1. All four corners share
        // the same U, which is along * 0.1.
        var verts = new[] { (a, 0f), (b, 1f), (c, 1f), (a, 0f), (c, 1f), (d, 0f) };
        foreach (var (point, u) in verts)
        {
            st.SetNormal(Vector3.Up);
            st.SetUV(new Vector2(along * 0.1f, u));
            st.AddVertex(point);
        }
    }

    static void AddPool(Node3D root, Terrain3D terrain, ShaderMaterial material, float x, float z, float radius)
    {
        // Height is sampled only at the centre, and the flat disc is lifted 0.3 m above that
        // point.
        float ground = AdventureKit.Ground(terrain, x, z);
        var pool = new MeshInstance3D
        {
            Name = "LavaPool",
            Mesh = Disc(radius, 20),
            MaterialOverride = material,
            Position = new Vector3(x, ground + 0.3f, z),
        };
        pool.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        root.AddChild(pool);
    }

    /// <summary>A flat disc whose UV.y is 0.5 at the centre and 0 on the rim, so the shader's edge
    /// fade only softens the border.</summary>
    static ArrayMesh Disc(float radius, int segments)
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        for (int i = 0; i < segments; i++)
        {
            // Slice i spans angles a0 to a1, e.g. with 20 segments each slice covers 18 degrees.
            float a0 = Mathf.Tau * i / segments, a1 = Mathf.Tau * (i + 1) / segments;
            // One triangle per slice: the centre with V 0.5, then two rim points with V 0, as the
            // shader's edge fade expects.
            foreach (var (point, v) in new[] { (Vector3.Zero, 0.5f),
                (new Vector3(Mathf.Cos(a0) * radius, 0f, Mathf.Sin(a0) * radius), 0f),
                (new Vector3(Mathf.Cos(a1) * radius, 0f, Mathf.Sin(a1) * radius), 0f) })
            {
                st.SetNormal(Vector3.Up);
                st.SetUV(new Vector2(0f, v));
                st.AddVertex(point);
            }
        }
        return st.Commit();
    }

    /// <summary>Die Steinbrücken: Decke und Brüstungen beidseits je Spannfeld; die Brüstungen der
    /// inneren Spannfelder bekommen Kollision.</summary>
    static void BuildBridges(Node3D root, StaticBody3D solids, Terrain3D terrain)
    {
        // Transforms are gathered over all bridges and drawn by one multi-mesh each.
        var decks = new System.Collections.Generic.List<Transform3D>();
        var walls = new System.Collections.Generic.List<Transform3D>();
        foreach (var br in FireLandSite.Bridges)
        {
            var from = new Vector2(br.A.X, br.A.Z);
            var to = new Vector2(br.B.X, br.B.Z);
            var axis = (to - from).Normalized();
            var side = new Vector2(-axis.Y, axis.X);
            float span = from.DistanceTo(to);
            // Splits the bridge into pieces at most 2 m long. A 9 m bridge gives ceil(4.5)=5 spans
            // with step 1.8.
            int spans = Mathf.Max(1, Mathf.CeilToInt(span / 2f));
            float step = span / spans;
            for (int s = 0; s < spans; s++)
            {
                // Midpoint of span s, e.g. s=0 lies 0.9 m from the start when step is 1.8.
                var pos = from + axis * ((s + 0.5f) * step);
                float ground = AdventureKit.Ground(terrain, pos.X, pos.Y);
                // Decke: Oberkante knapp über dem Boden, nach unten weit hinab
                decks.Add(AdventureKit.Along(new Vector3(pos.X, ground - 1.5f, pos.Y), axis,
                    new Vector3(6.8f, 3.05f, step + 0.05f)));
                foreach (float m in new[] { -1f, 1f })
                {
                    // Rails sit 3.25 m to each side, inside the 6.8 m deck, whose half-width is
                    // 3.4.
                    var w = pos + side * m * 3.25f;
                    float wg = AdventureKit.Ground(terrain, w.X, w.Y);
                    // Brüstung
                    walls.Add(AdventureKit.Along(new Vector3(w.X, ground + 0.35f, w.Y), axis,
                        new Vector3(0.5f, 0.9f, step + 0.05f)));
                    // Kollision nur an den inneren Spannfeldern, über dem höheren Boden von Mitte und Rand
                    if (s >= 1 && s <= spans - 2)
                    {
                        // Takes the higher of centre and rail ground, so the box stays above the
                        // surface on a slope. The Atan2 yaw turns its long side along the bridge
                        // axis.
                        var bottom = new Vector3(w.X, Mathf.Max(ground, wg) + 0.6f, w.Y);
                        AdventureKit.AddBox(solids, bottom, new Vector3(0.5f, 1.2f, step + 0.05f),
                            Mathf.Atan2(axis.X, axis.Y));
                    }
                }
            }
        }
        // Unit boxes, so each transform's scale alone sets a deck or rail's size.
        AdventureKit.AddMulti(root, "BridgeDecks", new BoxMesh { Size = Vector3.One },
            AdventureKit.Stone(new Color(0.62f, 0.58f, 0.54f)), decks);
        AdventureKit.AddMulti(root, "BridgeWalls", new BoxMesh { Size = Vector3.One },
            AdventureKit.Stone(new Color(0.5f, 0.46f, 0.43f)), walls);
    }

    static void BuildRocks(Node3D root, Terrain3D terrain)
    {
        var a = new System.Collections.Generic.List<Transform3D>();
        var b = new System.Collections.Generic.List<Transform3D>();
        // Tries at most 900 hashed positions and stops once 70 rocks are accepted. Even tries go
        // to Rock01 and odd ones to Rock02.
        for (int i = 0; i < 900 && a.Count + b.Count < 70; i++)
        {
            float x = (AdventureKit.Hash01(i * 2 + 1) - 0.5f) * 440f;
            float z = (AdventureKit.Hash01(i * 2 + 2) - 0.5f) * 440f;
            // Rejected positions still use up a try, so the final count can fall below 70.
            if (!FreeForRock(x, z)) continue;
            // Kleine Felsen, leicht eingesunken
            float scale = 0.3f + AdventureKit.Hash01(i * 5 + 3) * 0.2f;
            var t = new Transform3D(new Basis(Vector3.Up, AdventureKit.Hash01(i * 7) * Mathf.Tau)
                    .Scaled(Vector3.One * scale),
                new Vector3(x, AdventureKit.Ground(terrain, x, z) - Sink * scale, z));
            (i % 2 == 0 ? a : b).Add(t);
        }
        // Felsmassen entlang der vier Ränder, alle 16 m
        for (int side = 0; side < 4; side++)
            for (float t = -230; t < 230; t += 16f)
            {
                int seed = side * 100 + (int)t;
                float depth = 240f + AdventureKit.Hash01(seed) * 6f;
                // Sides 0 and 1 sit at z = -depth and +depth. Sides 2 and 3 sit at x = -depth and
                // +depth.
                float x = side < 2 ? t : side == 2 ? -depth : depth;
                float z = side < 2 ? (side == 0 ? -depth : depth) : t;
                float scale = 0.5f + AdventureKit.Hash01(seed + 7) * 0.6f;
                b.Add(new Transform3D(new Basis(Vector3.Up, AdventureKit.Hash01(seed + 3) * Mathf.Tau)
                        .Scaled(Vector3.One * scale),
                    new Vector3(x, AdventureKit.Ground(terrain, x, z) - Sink * scale, z)));
            }
        var dark = new Color(0.36f, 0.3f, 0.28f);
        StylizedScatter.PlaceModels(root, "Rock01", a, FarRange, dark);
        StylizedScatter.PlaceModels(root, "Rock02", b, FarRange, dark);
    }

    static bool FreeForRock(float x, float z)
    {
        // A rock needs walkable ground that keeps clear of lava (9 m), bridges (12 m) and paths (6
        // m). The later checks also keep it clear of the camp, crater, portals and spawn spots.
        if (!FireLandSite.IsWalkable(x, z) || FireLandSite.LavaDistance(x, z) < 9f
            || FireLandSite.BridgeDistance(x, z, out _) < 12f || MapShape.DistanceToPath(x, z) < 6f)
            return false;
        if (new Vector2(x - FireLandSite.CampCenter.X, z - FireLandSite.CampCenter.Z).Length() < 28f
            || new Vector2(x - FireLandSite.CraterCenter.X, z - FireLandSite.CraterCenter.Z).Length() < 25f)
            return false;
        foreach (var portal in FireLandSite.Portals)
            if (new Vector2(x - portal.X, z - portal.Z).Length() < 18f) return false;
        // Spawn- und Lagerplätze frei
        foreach (var spot in FireLandSite.SpawnSpots)
            if (new Vector2(x - spot.X, z - spot.Z).Length() < spot.Radius + 5f) return false;
        return true;
    }

    static void BuildCamp(Node3D root, StaticBody3D solids, Terrain3D terrain)
    {
        var canvas = new System.Collections.Generic.List<Transform3D>();
        var poles = new System.Collections.Generic.List<Transform3D>();
        var stakes = new System.Collections.Generic.List<Transform3D>();
        var center = FireLandSite.CampCenter;
        int fires = 0;
        // Four tents at fixed offsets from the camp centre. Their canvas and poles are batched
        // into the lists drawn at the end.
        foreach (var (dx, dz) in new[] { (16f, -8f), (-14f, 12f), (2f, 36f), (-20f, -2f) })
        {
            float x = center.X + dx, z = center.Z + dz;
            AdventureKit.AddTent(root, solids, new Vector3(x, AdventureKit.Ground(terrain, x, z), z), 1.8f,
                default, canvas, poles);
        }
        // Only spots of kind "camp" get a fire. The post-increment passes true to the first two of
        // them and false to any after.
        foreach (var spot in FireLandSite.SpawnSpots)
            if (spot.Kind == "camp")
                AdventureKit.AddCampfire(root, new Vector3(spot.X, AdventureKit.Ground(terrain, spot.X, spot.Z), spot.Z),
                    fires++ < 2);

        // Ein loser Pferch um das Lager
        for (int i = 0; i < 18; i++)
        {
            // 18 stakes on a 25 m ring, from -0.9 to 0.8 rad in 0.1 steps. Stakes on ground that
            // is not walkable are left out, which leaves gaps.
            float angle = -0.9f + i * 0.1f;
            float px = center.X + Mathf.Cos(angle) * 25f, pz = center.Z + Mathf.Sin(angle) * 25f;
            if (!FireLandSite.IsWalkable(px, pz)) continue;
            float height = 1.8f + AdventureKit.Hash01(i + 400) * 0.6f;
            // Tilts each stake 0.25 rad about the ring's tangent, then scales it to 0.18 wide and
            // its hashed height of 1.8 to 2.4.
            stakes.Add(new Transform3D(new Basis(new Vector3(-Mathf.Sin(angle), 0, Mathf.Cos(angle)), 0.25f)
                    * Basis.FromScale(new Vector3(0.18f, height, 0.18f)),
                new Vector3(px, AdventureKit.Ground(terrain, px, pz) + height * 0.45f, pz)));
        }
        // TopRadius 0 makes the tent and stake meshes cones.
        AdventureKit.AddMulti(root, "Tents", new CylinderMesh { TopRadius = 0f, BottomRadius = 1f, Height = 1f,
            RadialSegments = 7, Rings = 1 }, AdventureKit.Plain(new Color(0.3f, 0.22f, 0.18f)), canvas);
        AdventureKit.AddMulti(root, "TentPoles", new CylinderMesh { TopRadius = 1f, BottomRadius = 1f, Height = 1f,
            RadialSegments = 5, Rings = 1 }, AdventureKit.Plain(new Color(0.2f, 0.16f, 0.12f)), poles);
        AdventureKit.AddMulti(root, "Stakes", new CylinderMesh { TopRadius = 0f, BottomRadius = 1f,
            Height = 1f, RadialSegments = 5, Rings = 1 }, AdventureKit.Plain(new Color(0.25f, 0.19f, 0.14f)), stakes);
    }

    static void BuildLights(Node3D root, Terrain3D terrain)
    {
        // Der Krater glüht von unten, ein schwacher Orangeschimmer an einigen Brücken
        var crater = FireLandSite.CraterCenter;
        // The crater light hangs 6 m above the crater floor.
        AdventureKit.AddLight(root, "CraterLight",
            new Vector3(crater.X, AdventureKit.Ground(terrain, crater.X, crater.Z) + 6f, crater.Z),
            new Color(1.0f, 0.45f, 0.15f), 2.2f, 34f);
        // Reads fixed indices, so FireLandSite.Bridges needs at least six entries.
        foreach (int i in new[] { 1, 3, 5 })
        {
            var br = FireLandSite.Bridges[i];
            // The light sits above the bridge's midpoint, 4 m over the ground there.
            float x = (br.A.X + br.B.X) * 0.5f, z = (br.A.Z + br.B.Z) * 0.5f;
            AdventureKit.AddLight(root, $"LavaLight{i}",
                new Vector3(x, AdventureKit.Ground(terrain, x, z) + 4f, z),
                new Color(1f, 0.5f, 0.2f), 1.4f, 26f);
        }
    }
}
