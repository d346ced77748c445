/*
 * Builds the spider den's decoration under a new "SpiderDen" node added to the parent. It walks
 * every chamber of SpiderDenSite and collects transforms into separate lists for pillars, webs,
 * eggs, mushrooms and bones. Every position, count and size is derived from AdventureKit.Hash01 of
 * chamber and item indices, not from a random source. Each list is then handed, with one shared
 * mesh and material, to AdventureKit.AddMulti. After that come the ruin dressing, a ceiling plane,
 * chamber lights and gate rings, all under the root, plus the mood setup on the parent and a light
 * attached to the current player.
 */
using Obverio.Shared;
using Godot;
using System.Collections.Generic;
using GalbeTec;

/// <summary>
/// Spinnennest: Felspfeiler, Netze, Eier, Pilze und Knochen in den Kammern.
/// </summary>
public static class SpiderDen
{
    private const float PillarRadius = 0.75f;
    private const float WebRange = 70f;

    public static void Create(Node3D parent, Terrain3D terrain)
    {
        Node3D root = new Node3D { Name = "SpiderDen" };
        parent.AddChild(root);
        // The ceiling height is shared by the ceiling plane and by every pillar, which spans from
        // its chamber's floor up to this value.
        float height = 23f;
        var pillars = new List<Transform3D>();
        var webs = new List<Transform3D>();
        var eggs = new List<Transform3D>();
        var shrooms = new List<Transform3D>();
        var bones = new List<Transform3D>();
        for (int i = 0; i < SpiderDenSite.Chambers.Length; i++)
        {
            SpiderDenSite.Chamber ch = SpiderDenSite.Chambers[i];
            float floor = ch.H;
            // Brood chambers get only six eggs and one web. The continue skips their pillars,
            // mushrooms and bones.
            if (ch.Kind == "brood")
            {
                for (int k = 0; k < 6; k++)
                {
                    float a = k * 1.9f + i;
                    // The egg distance from the chamber centre is ch.R times 0.25 plus 0.45 times
                    // the hash value.
                    float rr = ch.R * (0.25f + AdventureKit.Hash01(i * 7 + k) * 0.45f);
                    float s = 0.35f + AdventureKit.Hash01(i + k * 3) * 0.3f;
                    // The sphere mesh has radius 1, so a Y scale of s*1.35 gives a half height of
                    // s*1.35. Centred at floor + s*1.1, the egg sinks 0.25*s into the floor.
                    eggs.Add(new Transform3D(Basis.Identity.Scaled(new Vector3(s, s * 1.35f, s)),
                        new Vector3(ch.X + Mathf.Cos(a) * rr, floor + s * 1.1f, ch.Z + Mathf.Sin(a) * rr)));
                }
                webs.Add(new Transform3D(new Basis(Vector3.Right, -1.3707963f).Scaled(Vector3.One * (ch.R * 0.6f)),
                    new Vector3(ch.X, floor + 5f, ch.Z)));
                continue;
            }
            // Nest chambers get 8 pillars and other chambers 5 or 3, depending on whether the
            // radius is at least 9. For example, R = 8 gives 3 pillars.
            int count = ch.Kind == "nest" ? 8 : ch.R >= 9f ? 5 : 3;
            for (int p = 0; p < count; p++)
            {
                // Hash01(i * 3) does not depend on p, so it rotates the whole evenly spaced ring
                // of a chamber by the same offset.
                float angle = (p + AdventureKit.Hash01(i * 3)) * Mathf.Tau / count;
                float x = ch.X + Mathf.Cos(angle) * (ch.R - 1.6f);
                float z = ch.Z + Mathf.Sin(angle) * (ch.R - 1.6f);
                // This receives the floor height from WallDistance, which the test below does not
                // use.
                float _;
                // A pillar is dropped when the point 2 further outward is not walkable and the
                // wall distance at the pillar exceeds -2.5. A walkable outward point or a distance
                // of at most -2.5 keeps it.
                if (!SpiderDenSite.IsWalkable(x + Mathf.Cos(angle) * 2.0f, z + Mathf.Sin(angle) * 2.0f)
                    && SpiderDenSite.WallDistance(x, z, out _) > -2.5f) continue;
                // The cylinder mesh is 1 tall. Scaling Y by height - floor and centring it at
                // their midpoint makes it reach from floor to ceiling; for example, floor 3 gives
                // scale 20 centred at 13.
                pillars.Add(new Transform3D(Basis.Identity.Scaled(new Vector3(PillarRadius, height - floor, PillarRadius)),
                    new Vector3(x, (height + floor) / 2f, z)));
                // A pillar gets a web only when this hash is below 0.5.
                if (AdventureKit.Hash01(i * 7 + p) >= 0.5f) continue;
                // WebMesh lies in the XY plane with its normal along Z. A yaw of atan2(cos a, sin
                // a) turns that normal to (cos a, 0, sin a), so the web faces the chamber centre.
                float toward = Mathf.Atan2(Mathf.Cos(angle), Mathf.Sin(angle));
                // The web hangs 1.4 inside the pillar toward the centre and 3.2 below the ceiling,
                // scaled to 2.4 plus up to 1.2 times the hash value.
                webs.Add(new Transform3D(new Basis(Vector3.Up, toward) * Basis.Identity.Scaled(Vector3.One * (2.4f + AdventureKit.Hash01(i + p) * 1.2f)),
                    new Vector3(x - Mathf.Cos(angle) * 1.4f, height - 3.2f, z - Mathf.Sin(angle) * 1.4f)));
            }
            // One mushroom cluster sits at a hashed angle halfway between centre and rim. Its four
            // caps are spread 0.6 around that point.
            float n = AdventureKit.Hash01(i + 11) * Mathf.Tau;
            float nx = ch.X + Mathf.Cos(n) * (ch.R * 0.5f);
            float nz = ch.Z + Mathf.Sin(n) * (ch.R * 0.5f);
            for (int k = 0; k < 4; k++)
            {
                float a = k * 1.7f + i;
                float s = 0.25f + AdventureKit.Hash01(i * 5 + k) * 0.3f;
                // The tapered cylinder is 1 tall. With a Y scale of s*1.6 its half height is
                // s*0.8, so centring at floor + s*0.8 puts its base on the floor.
                shrooms.Add(new Transform3D(Basis.Identity.Scaled(new Vector3(s, s * 1.6f, s)),
                    new Vector3(nx + Mathf.Cos(a) * 0.6f, floor + s * 0.8f, nz + Mathf.Sin(a) * 0.6f)));
            }
            // Bones come last in the loop, so this continue only leaves bones out of a chamber
            // whose hash is 0.45 or more.
            if (AdventureKit.Hash01(i + 17) >= 0.45f) continue;
            for (int k = 0; k < 3; k++)
            {
                // The bones scatter within plus or minus half the radius around the centre, on X
                // and Z separately.
                float bx = ch.X + (AdventureKit.Hash01(i * 3 + k) - 0.5f) * ch.R;
                float bz = ch.Z + (AdventureKit.Hash01(i * 5 + k) - 0.5f) * ch.R;
                // The thin 0.7 cylinder is first laid down by a quarter turn about the forward
                // axis, then yawed by k*1.1. Its 0.08 radius matches the 0.08 lift, so it rests on
                // the floor.
                bones.Add(new Transform3D(new Basis(Vector3.Up, k * 1.1f) * new Basis(Vector3.Forward, Mathf.Pi / 2f)
                    * Basis.FromScale(new Vector3(0.08f, 0.7f, 0.08f)), new Vector3(bx, floor + 0.08f, bz)));
            }
        }
        // Ein Netz quer in jedem dritten Gang, an dessen mittlerem Punkt.
        for (int i = 0; i < SpiderDenSite.Tunnels.Length; i += 3)
        {
            SpiderDenSite.Tunnel t = SpiderDenSite.Tunnels[i];
            // Every tunnel used here must have at least three Line points, because indices 0, 1
            // and 2 are read.
            var (x, z) = t.Line[1];
            // Only the floor height from the out parameter is used; the returned distance is
            // ignored.
            WallDistanceFloor(x, z, out float floor);
            var (ax, az) = t.Line[0];
            var (bx, bz) = t.Line[2];
            // The yaw atan2(bx - ax, bz - az) turns the web's normal to the direction from Line[0]
            // to Line[2], so the web spans across the tunnel.
            webs.Add(new Transform3D(new Basis(Vector3.Up, Mathf.Atan2(bx - ax, bz - az)) * Basis.Identity.Scaled(Vector3.One * 2.6f),
                new Vector3(x, floor + 3f, z)));
        }
        // The pillars use the ruin wall material and pass 0 as the last argument, where the other
        // batches pass WebRange.
        AdventureKit.AddMulti(root, "Pillars", new CylinderMesh
        {
            TopRadius = 1, BottomRadius = 1.15f, Height = 1, RadialSegments = 10, Rings = 1,
        }, SpiderDenRuins.WallMaterial(), pillars, 0f);
        AdventureKit.AddMulti(root, "Webs", WebMesh(),
            AdventureKit.Glow(new Color(0.85f, 0.88f, 0.9f), 0.55f), webs, WebRange);
        AdventureKit.AddMulti(root, "Eggs", new SphereMesh
        {
            Radius = 1, Height = 2, RadialSegments = 10, Rings = 6,
        }, AdventureKit.Glow(new Color(0.78f, 0.8f, 0.72f), 1.0f), eggs, WebRange);
        AdventureKit.AddMulti(root, "Shrooms", new CylinderMesh
        {
            TopRadius = 1f, BottomRadius = 0.25f, Height = 1, RadialSegments = 7, Rings = 1,
        }, AdventureKit.Glow(new Color(0.35f, 0.95f, 0.75f), 1.0f), shrooms, WebRange);
        AdventureKit.AddMulti(root, "Bones", new CylinderMesh
        {
            TopRadius = 1, BottomRadius = 1, Height = 1, RadialSegments = 5, Rings = 1,
        }, AdventureKit.Plain(new Color(0.8f, 0.77f, 0.68f)), bones, WebRange);
        // The ruins, ceiling, lights and gate marks go under root, while AdventureMood is created
        // on parent.
        SpiderDenRuins.Create(root);
        BuildCeiling(root, height);
        BuildLights(root);
        BuildGateMarks(root);
        AdventureMood.Create(parent, 0.85f);
        AddHeroLight();
    }

    /// <summary>
    /// This forwards to SpiderDenSite.WallDistance and exists so callers can read the floor height.
    /// </summary>
    private static float WallDistanceFloor(float x, float z, out float floor) =>
        SpiderDenSite.WallDistance(x, z, out floor);

    private static void BuildCeiling(Node3D root, float height)
    {
        // FlipFaces turns the plane's face downward toward the chambers. Unshaded rendering,
        // disabled culling and no shadows keep it a flat near-black lid.
        MeshInstance3D decke = new MeshInstance3D
        {
            Name = "Ceiling",
            Mesh = new PlaneMesh { Size = new Vector2(240.00002f, 240.00002f), FlipFaces = true },
            Position = new Vector3(0, height, 0),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            MaterialOverride = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                AlbedoColor = new Color(0.025f, 0.025f, 0.03f), CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            },
        };
        root.AddChild(decke);
    }

    /// <summary>
    /// Leuchtringe am Boden der beiden Ausgangshallen.
    /// </summary>
    private static void BuildGateMarks(Node3D root)
    {
        // Chambers 0 and 12 are indexed directly, so Chambers needs at least 13 entries.
        foreach (var (i, color) in new[]
        {
            (0, new Color(0.35f, 0.9f, 0.4f)),
            (12, new Color(0.3f, 0.75f, 1f, 1f)),
        })
        {
            SpiderDenSite.Chamber ch = SpiderDenSite.Chambers[i];
            // The torus inner and outer radii give a ring 0.4 wide, 1.5 to 1.9 inside the rim; for
            // example, R = 10 gives 8.1 to 8.5. A Y scale of 0.05 flattens it just above the
            // floor.
            root.AddChild(new MeshInstance3D
            {
                Name = "GateMark",
                Mesh = new TorusMesh { InnerRadius = ch.R - 1.9f, OuterRadius = ch.R - 1.5f, Rings = 40, RingSegments = 4 },
                MaterialOverride = AdventureKit.Glow(color, 0.8f),
                Scale = new Vector3(1, 0.05f, 1),
                Position = new Vector3(ch.X, ch.H + 0.06f, ch.Z),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            });
        }
    }

    private static void BuildLights(Node3D root)
    {
        var warm = new Color(0.55f, 0.75f, 0.85f, 1f);
        for (int i = 0; i < SpiderDenSite.Chambers.Length; i++)
        {
            SpiderDenSite.Chamber ch = SpiderDenSite.Chambers[i];
            // Gate chambers get a light of energy 1.0 and range 20 at 5 above the floor. Nest
            // chambers get one of range 36 at 8 above the floor.
            if (ch.Kind == "gate")
            {
                AdventureKit.AddLight(root, $"LightGate{i}", new Vector3(ch.X, ch.H + 5f, ch.Z),
                    new Color(0.7f, 0.6f, 1f), 1.0f, 20f);
                continue;
            }
            if (ch.Kind == "nest") { AdventureKit.AddLight(root, "LightNest", new Vector3(ch.X, ch.H + 8f, ch.Z), warm, 1.0f, 36f); continue; }
            // Chambers other than gates and nests are lit only at even indices, with energy 0.8
            // and range 26 at 6 above the floor.
            if (i % 2 != 0) continue;
            AdventureKit.AddLight(root, $"Light{i}", new Vector3(ch.X, ch.H + 6f, ch.Z), warm, 0.8f, 26f);
        }
    }

    /// <summary>Ein Licht über dem Spieler.</summary>
    private static void AddHeroLight()
    {
        // Without a current player no hero light is created, so calling Create before the player
        // exists leaves it out.
        if (Player.Current == null) return;
        // As a child of the player, the light follows it at offset (0, 3, 1).
        Player.Current.AddChild(new OmniLight3D
        {
            Name = "HeroLight", LightColor = new Color(0.95f, 0.9f, 0.8f), LightEnergy = 1.5f,
            OmniRange = 14f, ShadowEnabled = false, Position = new Vector3(0, 3f, 1f),
        });
    }

    /// <summary>
    /// Die große Netzschicht: radiale Fäden und dazwischengelegte Spiralfäden.
    /// </summary>
    private static ArrayMesh WebMesh()
    {
        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        // Eight spokes run from the origin to the unit circle at 45 degree steps.
        for (int i = 0; i < 8; i++)
        {
            float a = i * Mathf.Tau / 8;
            Strip(tool, Vector3.Zero, new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0), 0.018f);
        }
        // Five rings lie at radii 0.19 to 0.95. Each segment between neighbouring spokes is split
        // at its midpoint, scaled by 0.9 toward the centre so the thread sags inward. For ring 5,
        // the midpoint lies at about 0.88 before the scaling and 0.79 after.
        for (int ring = 1; ring <= 5; ring++)
        {
            float r = ring * 0.19f;
            for (int i = 0; i < 8; i++)
            {
                float a0 = i * Mathf.Tau / 8, a1 = (i + 1) * Mathf.Tau / 8;
                float curve = 0.9f;   // klein nach innen gezogen
                Vector3 p0 = new Vector3(Mathf.Cos(a0), Mathf.Sin(a0), 0) * r;
                Vector3 p1 = new Vector3(Mathf.Cos(a1), Mathf.Sin(a1), 0) * r;
                Vector3 mid = (p0 + p1) * 0.5f * curve;
                Strip(tool, p0, mid, 0.0144f);
                Strip(tool, mid, p1, 0.0144f);
            }
        }
        return tool.Commit();
    }

    /// <summary>Ein Faden als flache Leiste aus zwei Dreiecken.</summary>
    private static void Strip(SurfaceTool tool, Vector3 a, Vector3 b, float width)
    {
        Vector3 direction = (b - a).Normalized();
        // The offset is perpendicular within the XY plane, so the strip is 2*width wide and only
        // suits threads drawn in that plane.
        Vector3 perp = new Vector3(-direction.Y, direction.X, 0) * width;
        // The two triangles a-, a+, b+ and a-, b+, b- cover the quad between the offset edges.
        tool.AddVertex(a - perp); tool.AddVertex(a + perp); tool.AddVertex(b + perp);
        tool.AddVertex(a - perp); tool.AddVertex(b + perp); tool.AddVertex(b - perp);
    }
}
