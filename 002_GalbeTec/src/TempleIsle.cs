/*
 * Builds the temple island scene under a given parent: walled square terraces, walled courtyard
 * isles, sloped causeways between them, stairs between terraces, and paved floors. Create drives
 * everything in a fixed order. It opens a Group for the mountain, one per isle and one for the
 * causeways. Builders add visual boxes and plates to the group's Visuals holder and collision
 * bodies straight to its root, and End then merges the visuals into one mesh. BoxCache is static
 * state that lets boxes of equal size reuse one BoxMesh during a single Create call, and wall runs
 * are cut where causeways or stairs from TempleIsleSite cross a wall line.
 */
using System;
using System.Collections.Generic;
using Godot;
using GalbeTec;

/// <summary>
/// The temple island: mountain terraces and courtyard islands joined by
/// causeways and stairs, dressed with walls, floors and corner posts.
/// The visuals are batched: every wall, stair and roof piece is built
/// as a box, pyramid or plate and then merged into a single mesh per
/// group (the mountain, each isle, the causeways). Collisions stay as
/// plain child bodies of their own.
/// </summary>
public static class TempleIsle
{
    private const float WallThickness = 1.2f;
    private const float WallGap = 0.1f;
    private const float WallFoot = 0.6f;
    private const float TerraceParapet = 1.1f;
    private const float IsleParapet = 1.7f;     // the courtyards are walled fortresses
    private const float CausewayParapet = 0.9f;
    private const float MerlonSpacing = 2.4f;
    private const float Tile = 2f;          // floor plate footprint
    private const float PlateLift = 0.04f;
    internal const float PathHalf = 4f;
    private const float StepDepth = 0.5f;
    private const float CheekThickness = 1.2f;
    private const float CheekRise = 0.9f;
    private const float RunnerHalf = 1.2f;

    /// <summary>
    /// Each group is closed with End before the next one is begun, so a merge sees only that
    /// group's pieces. The summit temple is built straight under the site node with the terrain and
    /// belongs to no merged group.
    /// </summary>
    public static void Create(Node parent, Terrain3D terrain, KingdomId kingdom)
    {
        var site = new Node3D { Name = "TempleIsle" };
        parent.AddChild(site);
        TempleIsleMaterials materials = new(kingdom);
        // Emptying the cache first means no BoxMesh from an earlier call is reused.
        BoxCache.Clear();
        Group mountain = Begin(site, "Mountain");
        for (int i = 0; i < TempleIsleSite.Terraces.Length; i++)
        {
            BuildTerrace(mountain, materials, i);
        }

        foreach (TempleIsleSite.Stair stair in TempleIsleSite.Stairs)
        {
            BuildStair(mountain, materials, stair);
        }

        // Decoration is added before End, so its visual pieces are merged into the mountain mesh
        // as well.
        TempleIsleDecor.DecorateMountain(mountain, materials);
        End(mountain);

        for (int i = 0; i < TempleIsleSite.Isles.Length; i++)
        {
            Group isle = Begin(site, "Isle" + i);
            BuildIsle(isle, materials, TempleIsleSite.Isles[i]);
            TempleIsleDecor.DecorateIsle(isle, materials, TempleIsleSite.Isles[i]);
            End(isle);
        }

        Group causeways = Begin(site, "Causeways");
        foreach (TempleIsleSite.Causeway way in TempleIsleSite.Causeways)
        {
            BuildCauseway(causeways, materials, way);
        }

        End(causeways);
        TempleIsleDecor.BuildSummitTemple(site, terrain);
        // Emptying the cache again once every group is merged drops the static references to the
        // box meshes.
        BoxCache.Clear();
    }

    // A group's pieces are built under a visual-only holder, so the
    // finished group can be merged into one mesh without taking along
    // the collisions built beside it.

    internal sealed class Group
    {
        /// <summary>
        /// Root stays in the scene and receives the collision bodies and, after End, the merged
        /// mesh. Visuals is a temporary holder that End frees.
        /// </summary>
        public Node3D Root { get; init; }
        public Node3D Visuals { get; init; }
    }

    private static Group Begin(Node3D root, string name)
    {
        Node3D node = new() { Name = name };
        root.AddChild(node);
        Node3D visuals = new() { Name = "Visuals" };
        node.AddChild(visuals);
        return new Group { Root = node, Visuals = visuals };
    }

    private static void End(Group group)
    {
        // Only direct Node3D children of the holder are gathered, which is where Add puts every
        // visual piece. Collision bodies live on Root and are left untouched.
        List<Node3D> pieces = new();
        foreach (Node child in group.Visuals.GetChildren())
        {
            if (child is Node3D piece)
            {
                pieces.Add(piece);
            }
        }

        // The merged mesh goes under the group root with a name built from it, for example
        // "Isle0Mesh", and shadow casting is switched off for the whole batch.
        GeometryInstance3D mesh = StaticBatcher.Merge(group.Root, pieces, group.Root.Name + "Mesh");
        mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        // Freeing the holder removes the separate pieces once their geometry lives in the merged
        // mesh. QueueFree defers this to the end of the frame.
        group.Visuals.QueueFree();
    }

    // --- builders -------------------------------------------------------

    // Boxes share a handful of sizes; one mesh per size is enough.

    private static readonly Dictionary<Vector3, BoxMesh> BoxCache = new();

    internal static MeshInstance3D Box(
        Group group,
        Material material,
        Vector3 center,
        Vector3 size,
        Basis? basis = null)
    {
        // The key is the exact size vector, so boxes share a mesh only when all three extents are
        // equal as floats. A tilted box still shares with a level one of the same size, because
        // rotation lives in the transform.
        if (!BoxCache.TryGetValue(size, out BoxMesh mesh))
        {
            mesh = new BoxMesh { Size = size };
            BoxCache[size] = mesh;
        }

        // With no basis the box is axis-aligned, so callers choose which axis gets the length
        // through the size vector.
        return Add(group, mesh, material, new Transform3D(basis ?? Basis.Identity, center));
    }

    internal static MeshInstance3D Add(Group group, Mesh mesh, Material material, Transform3D transform)
    {
        // The material is an override on the instance, so the shared cached mesh carries no
        // material of its own.
        MeshInstance3D visual = new() { Mesh = mesh, MaterialOverride = material, Transform = transform };
        group.Visuals.AddChild(visual);
        return visual;
    }

    internal static void Solid(Group group, Vector3 center, Vector3 size, Basis? basis = null)
    {
        // The collider sits on layer 1 with an empty mask, so it can be found on layer 1 but looks
        // for nothing itself. It goes on the group root, outside the holder that End frees.
        StaticBody3D wall = new()
        {
            Name = "Solid",
            CollisionLayer = 1,
            CollisionMask = 0,
            Transform = new Transform3D(basis ?? Basis.Identity, center),
        };
        wall.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = size } });
        group.Root.AddChild(wall);
    }

    private static void BuildTerrace(Group group, TempleIsleMaterials materials, int index)
    {
        TempleIsleSite.Terrace terrace = TempleIsleSite.Terraces[index];
        // Each terrace wall reaches down to the floor height of the terrace before it in the
        // table. The first one starts at -4, the same base used for isles and causeways.
        float bottom = index == 0 ? -4f : TempleIsleSite.Terraces[index - 1].Height;
        BuildRectWalls(group, materials.TerraceWalls[index], materials.Cap,
            Vector2.Zero, new Vector2(terrace.Half, terrace.Half),
            bottom, terrace.Height, TerraceParapet, true);
        BuildTerraceFloor(group, materials, index);

        // only the outermost terrace gets corner posts
        if (index == 0)
        {
            // Posts are given the crest height, terrace height plus TerraceParapet, and
            // AddCornerPosts raises them further above it.
            AddCornerPosts(group, materials, materials.TerraceWalls[index], Vector2.Zero,
                new Vector2(terrace.Half, terrace.Half), bottom, terrace.Height + TerraceParapet);
        }
    }

    private static void BuildIsle(Group group, TempleIsleMaterials materials, TempleIsleSite.Isle isle)
    {
        // Wild isles use their own wall material; every other kind shares the common isle wall.
        StandardMaterial3D wall = isle.Kind == TempleIsleSite.IsleKind.Wild
            ? materials.WildWall : materials.IsleWall;
        Vector2 center = new(isle.X, isle.Z);
        Vector2 half = new(isle.HalfX, isle.HalfZ);
        // Isles get the taller IsleParapet and merlons, with gaps wherever a causeway or stair
        // crosses one of their walls.
        BuildRectWalls(group, wall, materials.Cap, center, half,
            -4f, isle.Height, IsleParapet, true);
        AddCornerPosts(group, materials, wall, center, half, -4f,
            isle.Height + IsleParapet);
        BuildIsleFloor(group, materials, isle);
    }

    private static void BuildCauseway(Group group, TempleIsleMaterials materials, TempleIsleSite.Causeway way)
    {
        Vector2 a = new(way.X0, way.Z0);
        Vector2 b = new(way.X1, way.Z1);
        // side is axis turned a quarter turn, so the two passes set one wall PathHalf to each side
        // of the centre line, each facing away from the path.
        Vector2 axis = (b - a).Normalized();
        Vector2 side = new(-axis.Y, axis.X);
        foreach (float sign in new[] { -1f, 1f })
        {
            Vector2 offset = side * sign * PathHalf;
            // Causeway walls have no merlons, no end extension and no openings. Their rise of H1
            // minus H0 tilts the run so its crest climbs from one end's height to the other's.
            WallRun(group, materials.IsleWall, materials.Cap, a + offset, b + offset, side * sign,
                -4f, way.H0, CausewayParapet, false, 0f, null, way.H1 - way.H0);
        }

        BuildCausewayFloor(group, materials, way);
    }

    // --- fortifications -------------------------------------------------

    private static void BuildRectWalls(
        Group group, Material wall, Material cap,
        Vector2 center, Vector2 half, float bottom, float floor, float parapet, bool merlons)
    {
        // Corners go around the rectangle in order, and each edge's outward normal is its
        // direction turned clockwise. For the first edge, from (-X,-Z) to (+X,-Z), axis is (1,0)
        // and outward is (0,-1), away from the centre.
        Vector2[] corners =
        {
            center + new Vector2(-half.X, -half.Y),
            center + new Vector2(half.X, -half.Y),
            center + new Vector2(half.X, half.Y),
            center + new Vector2(-half.X, half.Y),
        };
        for (int i = 0; i < 4; i++)
        {
            Vector2 a = corners[i];
            Vector2 b = corners[(i + 1) % 4];
            Vector2 axis = (b - a).Normalized();
            Vector2 outward = new(axis.Y, -axis.X);
            // Every side extends WallThickness plus 0.1 past both corners, so neighbouring sides
            // overlap and close the corner.
            WallRun(group, wall, cap, a, b, outward, bottom, floor, parapet, merlons,
                extend: WallThickness + 0.1f, openings: Openings(a, b));
        }
    }

    // a wall is cut open where a causeway or a stair crosses its line

    private static List<(float From, float To)> Openings(Vector2 a, Vector2 b)
    {
        // Openings are distances along the segment from a to b, measured from a.
        List<(float From, float To)> result = new();
        Vector2 along = (b - a).Normalized();
        float length = a.DistanceTo(b);
        void Test(Vector2 c, Vector2 d)
        {
            // Only paths running perpendicular to the wall line can open it; a path in any other
            // direction is skipped.
            if (Mathf.Abs((d - c).Normalized().Dot(along)) > 0.01f)
            {
                return;
            }

            float s = (c - a).Dot(along);   // position along the line
            Vector2 across = new(-along.Y, along.X);
            // ca and cb are the path's two endpoints measured across the line, so the test passes
            // when they lie on opposite sides of it or one touches it within 0.01.
            float ca = (c - a).Dot(across), cb = (d - a).Dot(across);
            if (s > 0f && s < length &&
                Mathf.Min(ca, cb) <= 0.01f && Mathf.Max(ca, cb) >= -0.01f)
            {
                // The crossing must lie strictly between the wall's ends, and the gap reaches
                // PathHalf to either side. A crossing at s = 30 opens the wall from 26 to 34.
                result.Add((s - PathHalf, s + PathHalf));
            }
        }

        foreach (TempleIsleSite.Causeway way in TempleIsleSite.Causeways)
        {
            Test(new Vector2(way.X0, way.Z0), new Vector2(way.X1, way.Z1));
        }

        // A stair is tested as the segment from its start to StairRun along its centre line.
        foreach (TempleIsleSite.Stair stair in TempleIsleSite.Stairs)
        {
            (float ax, float az) = TempleIsleSite.StairPoint(stair, 0f, 0f);
            (float bx, float bz) = TempleIsleSite.StairPoint(stair, TempleIsleSite.StairRun, 0f);
            Test(new Vector2(ax, az), new Vector2(bx, bz));
        }

        // Sorting by start lets WallRun merge the gaps in a single pass.
        result.Sort((left, right) => left.From.CompareTo(right.From));
        return result;
    }

    // A straight run with gaps (causeway and stair mouths) and an
    // optional merlon crest; every run is also a collision body.
    // Openings may overlap and are merged into their union before the
    // runs are built.

    private static void WallRun(
        Group group, Material wall, Material cap,
        Vector2 a, Vector2 b, Vector2 outward, float bottom,
        float floor, float parapet, bool merlons, float extend, List<(float From, float To)> openings, float rise = 0f)
    {
        // Positions along the line run from -extend to length + extend, measured from a.
        Vector2 along = (b - a).Normalized();
        float length = a.DistanceTo(b);
        float startAlong = -extend;
        List<(float From, float To)> runs = new();
        if (openings != null)
        {
            foreach ((float From, float To) in openings)
            {
                // Openings are taken in sorted order. Each one closes the piece built so far, and
                // startAlong moves to the furthest end seen, so overlapping gaps act as their
                // union. With length 20, extend 1.3 and gaps (6,14) and (10,18), the pieces are
                // (-1.3,6) and (18,21.3).
                if (From > startAlong)
                {
                    runs.Add((startAlong, From));
                }

                startAlong = Mathf.Max(startAlong, To);
            }
        }

        // If the last opening reaches past the far end, no closing piece is added.
        if (startAlong < length + extend)
        {
            runs.Add((startAlong, length + extend));
        }

        // a lifted run is pitched along the incline of its own chord
        bool alongX = Mathf.Abs(along.X) > 0.5f;
        // Size puts the run's length on X when the line mostly follows X and on Z otherwise,
        // because unrotated boxes are axis-aligned.
        Vector3 Size(float cx, float cy, float dt) =>
            alongX ? new Vector3(cx, cy, dt) : new Vector3(dt, cy, cx);
        Basis? slope = null;
        if (Mathf.Abs(rise) > 0.001f)
        {
            // The tilt axis is horizontal and perpendicular to the line, and the angle is atan2 of
            // rise over length. A rise of 2 over a length of 20 gives about 5.7 degrees.
            Vector3 axis = new Vector3(along.X, 0f, along.Y).Cross(Vector3.Up);
            slope = new Basis(axis.Normalized(), Mathf.Atan2(rise, length));
        }

        // pitch gives the floor height at any point along the line. A line shorter than 0.001 gets
        // no pitch, which avoids the division.
        float pitch = length > 0.001f ? rise / length : 0f;
        foreach ((float From, float To) in runs)
        {
            float span = To - From;
            float mid = (From + To) / 2f;
            // Each piece is set at the floor height of its midpoint, so on a lifted run the pieces
            // step up with the slope.
            float surface = floor + pitch * mid;
            float top = surface + parapet;
            float foundation = bottom - WallFoot;
            // The wall body is shifted outward by half its thickness less 0.05, so its inner face
            // sits 0.05 inside the line and covers the floor edge.
            Vector2 center = a + along * mid + outward * (WallThickness / 2f - 0.05f);
            Box(group, wall,
                new Vector3(center.X, (top + foundation) / 2f, center.Y),
                Size(span, top - foundation, WallThickness), slope);
            // The collider has the same centre, size and tilt as the visual box.
            Solid(group, new Vector3(center.X, (top + foundation) / 2f, center.Y),
                Size(span, top - foundation, WallThickness), slope);
            // The cap sits WallGap above the top, is 0.35 wider than the wall, and is WallGap
            // longer than the piece.
            Box(group, cap, new Vector3(center.X, top + WallGap, center.Y),
                Size(span + WallGap, 0.22f, WallThickness + 0.35f), slope);

            // a walk along the inner face, level with the floor
            Vector2 inner = a + along * mid + outward * -(0.05f);
            Box(group, cap, new Vector3(inner.X, surface + 0.08f, inner.Y),
                Size(span, 0.3f, 0.4f), slope);

            if (merlons)
            {
                // At least one merlon is placed, spread evenly over the piece. A span of 10 gives
                // floor(10 / 2.4) = 4 merlons 2.5 apart, centred at 1.25, 3.75, 6.25 and 8.75 from
                // the piece start.
                int count = Mathf.Max(1, Mathf.FloorToInt(span / MerlonSpacing));
                float step = span / count;
                for (int i = 0; i < count; i++)
                {
                    Vector2 notch = a + along * (From + step * (i + 0.5f)) + outward * (WallThickness / 2f - 0.05f);
                    Box(group, wall, new Vector3(notch.X, top + 0.55f, notch.Y),
                        Size(WallThickness, 0.7f, WallThickness));
                }
            }
        }
    }

    // a post with a pyramid cap on each of the four corners

    private static void AddCornerPosts(
        Group group, TempleIsleMaterials materials, Material wall, Vector2 center, Vector2 half,
        float bottom, float top)
    {
        // Posts stand just outside the wall line, half a wall thickness plus 0.1 beyond each
        // corner on both axes.
        float outset = WallThickness / 2f + 0.1f;
        foreach (float dx in new[] { -1f, 1f })
        {
            foreach (float dz in new[] { -1f, 1f })
            {
                float x = center.X + dx * (half.X + outset);
                float z = center.Y + dz * (half.Y + outset);
                float foundation = bottom - WallFoot;
                // A post rises 1.3 above the top it is given and reaches WallFoot below the
                // bottom, like the walls. Its pyramid roof starts at that raised height.
                float spring = top + 1.3f;
                Box(group, wall, new Vector3(x, (foundation + spring) / 2f, z),
                    new Vector3(3f, spring - foundation, 3f));
                Solid(group, new Vector3(x, (foundation + spring) / 2f, z),
                    new Vector3(3f, spring - foundation, 3f));

                TempleIsleDecor.Pyramid(group, materials.Roof, new Vector3(x, spring, z),
                    4f, 1.6f);
            }
        }
    }

    // --- floors and roads -----------------------------------------------

    // floors are plates raised slightly above the terrain

    private static void BuildTerraceFloor(Group group, TempleIsleMaterials materials, int index)
    {
        // A null floor material leaves the plain floor out, so only the paving is laid.
        StandardMaterial3D floor = materials.TerraceFloors[index];
        TempleIsleSite.Terrace terrace = TempleIsleSite.Terraces[index];
        bool ringPath = index <= 1; // the lower terraces carry a paved ring and paths to the stairs
        // middle is halfway between this terrace's half size and the next one's, so the ring
        // follows the square between the two walls. This reads a terrace after index 1 from the
        // table. With halves of 100 and 80, middle is 90 and the ring covers square radius 87 to
        // 93.
        float middle = ringPath ? (terrace.Half + TempleIsleSite.Terraces[index + 1].Half) / 2f : 0f;
        float y = terrace.Height + PlateLift;
        if (floor != null)
        {
            // max(|x|, |z|) is the square distance from the centre, so the ring is a band 6 wide.
            // When ringPath is set, the two predicates split this terrace's own cells off the
            // stairs between floor and paving; otherwise the floor takes all of them.
            Plate(group, floor, -terrace.Half, -terrace.Half, terrace.Half, terrace.Half, y,
                (x, z) => TempleIsleSite.TerraceAt(x, z) == index && !TempleIsleSite.OnStair(x, z)
                    && !(ringPath && (Mathf.Abs(Mathf.Max(Mathf.Abs(x), Mathf.Abs(z)) - middle) < 3f || NearStair(x, z, index))));
        }

        if (ringPath)
        {
            Plate(group, materials.Paving, -terrace.Half, -terrace.Half, terrace.Half, terrace.Half, y,
                (x, z) => TempleIsleSite.TerraceAt(x, z) == index && !TempleIsleSite.OnStair(x, z)
                    && (Mathf.Abs(Mathf.Max(Mathf.Abs(x), Mathf.Abs(z)) - middle) < 3f || NearStair(x, z, index)));
        }
    }

    private static bool NearStair(float x, float z, int terrace)
    {
        foreach (TempleIsleSite.Stair stair in TempleIsleSite.Stairs)
        {
            // Stairs belonging to this terrace and to the next one in the table are both
            // considered.
            if (stair.Terrace != terrace && stair.Terrace != terrace + 1)
            {
                continue;
            }

            TempleIsleSite.StairCoordinates(stair, x, z, out float alongs, out float across);
            // A point counts as near when it is within PathHalf + 4 of the stair's centre line and
            // lies from 12 before its start to 12 past its run.
            if (Mathf.Abs(across) < PathHalf + 4f && alongs > -12f && alongs < TempleIsleSite.StairRun + 12f)
            {
                return true;
            }
        }

        return false;
    }

    private static void BuildIsleFloor(Group group, TempleIsleMaterials materials, TempleIsleSite.Isle isle)
    {
        // Isles not on the way get no floor plates at all.
        if (!isle.OnWay)
        {
            return;
        }

        // Kinds with no floor material get only the paved paths.
        StandardMaterial3D floor = isle.Kind switch
        {
            TempleIsleSite.IsleKind.Garden => materials.Gravel,
            TempleIsleSite.IsleKind.Plaza => materials.Brick,
            TempleIsleSite.IsleKind.Start => materials.TerraceFloors[2],
            _ => null,
        };

        float y = isle.Height + PlateLift;
        if (floor != null)
        {
            // The same rectangle is laid twice with opposite predicates, so each cell gets either
            // floor or paving.
            Plate(group, floor, isle.X - isle.HalfX, isle.Z - isle.HalfZ, isle.X + isle.HalfX, isle.Z + isle.HalfZ, y,
                (x, z) => !OnIslePath(isle, x, z));
        }

        Plate(group, materials.Paving, isle.X - isle.HalfX, isle.Z - isle.HalfZ, isle.X + isle.HalfX, isle.Z + isle.HalfZ, y,
            (x, z) => OnIslePath(isle, x, z));
    }

    internal static bool OnIslePath(TempleIsleSite.Isle isle, float x, float z)
    {
        // The main strip test comes from TempleIsleSite; only the Plaza kind adds more paths.
        bool main = TempleIsleSite.OnIsleStrip(isle, x, z, 0f);
        if (isle.Kind != TempleIsleSite.IsleKind.Plaza)
        {
            return main;
        }

        // this courtyard's paths also run from its gate corner down to
        // its centre line and across to the centre
        bool gate = Mathf.Abs(x - -168f) < 10f
            && Mathf.Abs(z - 168f) < 10f;
        bool westLeg = Mathf.Abs(x - -168f) < 4f
            && z > isle.Z - 4f && z < 168f;
        bool cross = Mathf.Abs(z - isle.Z) < 4f
            && x > -172f && x < isle.X;
        return main || gate || westLeg || cross;
    }

    private static void BuildCausewayFloor(Group group, TempleIsleMaterials materials, TempleIsleSite.Causeway way)
    {
        const float reach = 4f;
        // A causeway counts as running along X when its two ends share Z; otherwise it is treated
        // as running along Z.
        bool alongX = Mathf.Abs(way.Z0 - way.Z1) < 0.01f;
        // The rectangle is widened by reach, equal to PathHalf, only across the path. A causeway
        // from (0,10) to (40,10) covers x 0 to 40 and z 6 to 14.
        float minX = Mathf.Min(way.X0, way.X1) - (alongX ? 0f : reach);
        float maxX = Mathf.Max(way.X0, way.X1) + (alongX ? 0f : reach);
        float minZ = Mathf.Min(way.Z0, way.Z1) - (alongX ? reach : 0f);
        float maxZ = Mathf.Max(way.Z0, way.Z1) + (alongX ? reach : 0f);

        // the walkway follows the causeway's own height and leaves out
        // the stairs
        Plate(group, materials.Paving, minX, minZ, maxX, maxZ,
            (x, z) => TempleIsleSite.CausewayHeight(way, x, z) + PlateLift,
            (x, z) => !TempleIsleSite.OnStair(x, z));
    }

    private static void Plate(
        Group group, Material material, float minX, float minZ, float maxX, float maxZ,
        float y, Func<float, float, bool> inside)
    {
        // A fixed height becomes a height function that ignores its inputs.
        Plate(group, material, minX, minZ, maxX, maxZ, (_, _) => y, inside);
    }

    private static void Plate(
        Group group, Material material, float minX, float minZ, float maxX, float maxZ,
        Func<float, float, float> heightAt, Func<float, float, bool> inside)
    {
        SurfaceTool tool = new();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        // The upward normal set once applies to every vertex added afterwards.
        tool.SetNormal(Vector3.Up);
        bool any = false;
        // Cells are Tile square, starting at the minimum corner. The 0.01 slack stops float drift
        // from adding an extra row or column. A range that is not a multiple of Tile still gets a
        // last cell, and that cell overhangs the maximum.
        for (float z = minZ; z < maxZ - 0.01f; z += Tile)
        {
            for (float x = minX; x < maxX - 0.01f; x += Tile)
            {
                // A cell is kept or dropped as a whole by testing its centre.
                if (!inside(x + Tile / 2f, z + Tile / 2f))
                {
                    continue;
                }

                any = true;
                // Each corner gets its own height, and each cell is two triangles sharing the a–c
                // diagonal.
                Vector3 a = new(x, heightAt(x, z), z);
                Vector3 b = new(x + Tile, heightAt(x + Tile, z), z);
                Vector3 c = new(x + Tile, heightAt(x + Tile, z + Tile), z + Tile);
                Vector3 d = new(x, heightAt(x, z + Tile), z + Tile);
                tool.AddVertex(a);
                tool.AddVertex(b);
                tool.AddVertex(c);
                tool.AddVertex(a);
                tool.AddVertex(c);
                tool.AddVertex(d);
            }
        }

        // A plate with no kept cell adds no mesh. Vertices are in the holder's own coordinates,
        // hence the identity transform.
        if (any)
        {
            Add(group, tool.Commit(), material, Transform3D.Identity);
        }
    }

    // --- stairs ---------------------------------------------------------

    private static void BuildStair(Group group, TempleIsleMaterials materials, TempleIsleSite.Stair stair)
    {
        // With a run of 12 there are 24 steps, and a height gain of 6 gives a rise of 0.25 per
        // step.
        float low = TempleIsleSite.LowerHeight(stair.Terrace);
        float high = TempleIsleSite.Terraces[stair.Terrace].Height;
        float run = TempleIsleSite.StairRun;
        int steps = Mathf.RoundToInt(run / StepDepth);
        float rise = (high - low) / steps;
        (float outX, float outZ) = TempleIsleSite.Outward(stair.Side);
        // spanX is true when the stair faces along X. Steps are then StepDepth deep on X and full
        // width on Z, and the other way round otherwise.
        bool spanX = outX != 0f;
        float width = 8.2f; // the stair's full width

        for (int i = 0; i < steps; i++)
        {
            (float positionX, float positionZ) = TempleIsleSite.StairPoint(stair, (i + 0.5f) * StepDepth, 0f);
            // Step i covers i to i+1 step depths along the run, and its top sits (i+1) rises above
            // low. Each box is 0.8 tall, so a rise under 0.8 lets it reach below the previous
            // tread.
            float top = low + (i + 1) * rise;
            Box(group, materials.Step,
                new Vector3(positionX, top - 0.4f, positionZ),
                spanX ? new Vector3(StepDepth, 0.8f, width) : new Vector3(width, 0.8f, StepDepth));
        }

        // the flight's incline: a sloped collider under the steps, a
        // runner strip and a rail on either side
        Vector3 slope = new Vector3(-outX * run, high - low, -outZ * run).Normalized();
        // slope points up the flight, against the stair's outward direction, and forward lies
        // horizontally across the stair. Their cross product is the incline's surface normal,
        // flipped to point upward.
        Vector3 forward = spanX ? Vector3.Back : Vector3.Right;
        Vector3 tread = forward.Cross(slope);
        if (tread.Y < 0f)
        {
            tread = -tread;
        }

        // The basis maps local X across the flight, Y along the normal and Z up the incline, so
        // the boxes below give width, thickness and slope length in that order.
        Basis slopeTurn = new(tread.Cross(slope), tread, slope);
        // flightRun is the incline length: a run of 12 with a height gain of 5 gives 13.
        float flightRun = Mathf.Sqrt(run * run + (high - low) * (high - low));
        (float midX, float midZ) = TempleIsleSite.StairPoint(stair, run / 2f - StepDepth, 0f);
        Vector3 center = new(midX, (low + high) / 2f, midZ);

        // The collider is 0.4 thick and moved half that along the normal, so its upper face lies
        // on the incline through the centre. It is WallFoot wider than the steps.
        Solid(group, center - tread * 0.2f, new Vector3(width + WallFoot, 0.4f, flightRun), slopeTurn);
        // The runner is MerlonSpacing wide, which equals twice RunnerHalf. The rails sit
        // RunnerHalf + 0.12 to either side of the centre, along its edges.
        Box(group, materials.Runner, center + tread * 0.02f - tread * 0.06f,
            new Vector3(MerlonSpacing, 0.12f, flightRun), slopeTurn);
        foreach (float side in new[] { -1f, 1f })
        {
            Box(group, materials.Cap, center + slopeTurn.X * side * (RunnerHalf + 0.12f) - tread * 0.03f,
                new Vector3(0.24f, 0.14f, flightRun), slopeTurn);

            // a sloped cheek wall along the foot of the flight
            float cheekStart = -1.2f;
            float cheekEnd = 4.4f;
            StandardMaterial3D wall = materials.TerraceWalls[stair.Terrace];
            (float cheekMidX, float cheekMidZ) = TempleIsleSite.StairPoint(
                stair, (cheekStart + cheekEnd) / 2f, side * 4.7f);
            // cheekY is the incline height at the cheek's midpoint, offset by one StepDepth.
            // cheekLength is scaled by flightRun over run, so it is measured along the slope.
            float cheekY = low + ((cheekStart + cheekEnd) / 2f + StepDepth) * (high - low) / run;
            float cheekLength = (cheekEnd - cheekStart) * flightRun / run;
            // The cheek is moved CheekRise down along the normal, so with its height of 3.6 its
            // top is 0.9 above the incline. The cap goes 1.85 up along the normal from that
            // centre.
            Vector3 cheekCenter = new Vector3(cheekMidX, cheekY, cheekMidZ) + tread * (-CheekRise);
            Box(group, wall, cheekCenter, new Vector3(CheekThickness, 3.6f, cheekLength), slopeTurn);
            Solid(group, cheekCenter, new Vector3(CheekThickness, 3.6f, cheekLength), slopeTurn);
            Box(group, materials.Cap, cheekCenter + tread * 1.85f,
                new Vector3(1.5f, 0.2f, cheekLength + WallGap), slopeTurn);

            // a level wall beside the rest of the flight, from the lower
            // footing up to the upper terrace's parapet
            float arm0 = 2.7f;
            // The level arm runs from 2.7 along the stair to 0.4 past its run, overlapping the
            // cheek, which ends at 4.4. It stands 4.5 to the side instead of the cheek's 4.7.
            float arm1 = run + 0.4f;
            (float armMidX, float armMidZ) = TempleIsleSite.StairPoint(stair, (arm0 + arm1) / 2f, side * 4.5f);
            float armTop = high + TerraceParapet;
            float foundation = low - WallFoot;
            // The arm is not tilted, so its length goes on the axis the stair faces along, as with
            // the steps.
            Vector3 armSize = spanX
                ? new Vector3(arm1 - arm0, armTop - foundation, WallThickness)
                : new Vector3(WallThickness, armTop - foundation, arm1 - arm0);
            Vector3 armAt = new(armMidX, (armTop + foundation) / 2f, armMidZ);
            Box(group, wall, armAt, armSize);
            Solid(group, armAt, armSize);
            Box(group, materials.Cap, new Vector3(armMidX, armTop + WallGap, armMidZ),
                spanX ? new Vector3(arm1 - arm0 + WallGap, 0.22f, WallThickness + 0.35f)
                      : new Vector3(WallThickness + 0.35f, 0.22f, arm1 - arm0 + WallGap));
        }

        // Stair decoration is added to the same group, so it is merged into the mountain mesh.
        TempleIsleDecor.DecorateStair(group, materials, stair, low, high);
    }
}
