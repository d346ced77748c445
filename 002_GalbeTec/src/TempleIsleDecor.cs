using Godot;
using GalbeTec;

/// <summary>
/// Carvings of The Shogunate's builders. Temple Isle is their temple
/// mound: wide terraces climbed on the four stairways, each turn of the
/// mountain an order more grand.
/// </summary>
internal static class TempleIsleDecor
{
    /// <summary>The model of The Tempel, set on the summit terrace.</summary>
    private const string TempleModel = "res://assets/buildings/tempel.glb";

    /// <summary>Stone edge of the Tempel's footprint, along the face.</summary>
    private const float TempleWidth = 16.0f;

    /// <summary>Walled clear channel behind each stairway, along its run.</summary>
    private const float StairClear = 9.0f;

    /// <summary>Flat ground kept clear before a stairway's foot and past its top.</summary>
    private const float StairFlatRun = 4.0f;

    /// <summary>A square stone broken to a point - the Shogunate's
    /// finial over a pavilion.</summary>
    internal static void Pyramid(TempleIsle.Group group, Material material,
            Vector3 basePoint, float side, float height)
    {
        // A four-sided cone is a square pyramid; the corner radius is half the diagonal, so a side
        // of 2 gives a radius of about 1.41.
        var mesh = new CylinderMesh
        {
            TopRadius = 0.0f,
            BottomRadius = side / Mathf.Sqrt2,
            Height = height,
            RadialSegments = 4,
            Rings = 1,
        };
        // The mesh is centred on its origin, so it is lifted by half its height; the quarter turn
        // sets the square's edges along the axes.
        TempleIsle.Add(group, mesh, material,
            new Transform3D(new Basis(Vector3.Up, Mathf.Pi / 4.0f),
                basePoint + Vector3.Up * (height / 2.0f)));
    }

    /// <summary>A roofed lantern on its post: a base block, a post, a
    /// glowing light between four lacquered rods, a pyramid roof.</summary>
    internal static void Lantern(TempleIsle.Group group, TempleIsleMaterials materials,
        Vector3 ground)
    {
        TempleIsle.Box(group, materials.Cap,
            ground + Vector3.Up * 0.2f, new Vector3(1.0f, 0.4f, 1.0f));
        TempleIsle.Box(group, materials.Step,
            ground + Vector3.Up * 1.1f, new Vector3(0.4f, 1.4f, 0.4f));
        TempleIsle.Box(group, materials.Cap,
            ground + Vector3.Up * 1.9f, new Vector3(0.9f, 0.2f, 0.9f));
        TempleIsle.Box(group, materials.Glow,
            ground + Vector3.Up * 2.3f, new Vector3(0.6f, 0.6f, 0.6f));
        foreach (var corner in new[] { (-0.33f, -0.33f), (0.33f, -0.33f),
            (0.33f, 0.33f), (-0.33f, 0.33f) })
        {
            TempleIsle.Box(group, materials.Lacquer,
                ground + new Vector3(corner.Item1, 2.3f, corner.Item2),
                new Vector3(0.12f, 0.62f, 0.12f));
        }
        // The roof's base sits at 2.6, the top of the light box (2.3 plus half of 0.6).
        Pyramid(group, materials.Roof, ground + Vector3.Up * 2.6f, 1.3f, 0.7f);
        // One collision box covers the whole lantern up to its roof base, 2.6 high, centred at
        // 1.3.
        TempleIsle.Solid(group,
            ground + Vector3.Up * 1.3f, new Vector3(0.9f, 2.6f, 0.9f));
    }

    /// <summary>A pillar on its plinth: a shaft of the given stone with
    /// two lacquered bands, a cap and a pyramid roof.</summary>
    internal static void Pillar(TempleIsle.Group group, TempleIsleMaterials materials,
        Material stone, Vector3 ground, float height)
    {
        TempleIsle.Box(group, materials.Cap,
            ground + Vector3.Up * 0.3f, new Vector3(1.7f, 0.6f, 1.7f));
        // The shaft stands on the 0.6-high plinth, so its centre is half its height above that.
        TempleIsle.Box(group, stone,
            ground + Vector3.Up * (0.6f + height / 2.0f),
            new Vector3(1.1f, height, 1.1f));
        // The bands sit at 30% and 80% of the shaft's height and are a little wider than it, so
        // they show round it.
        TempleIsle.Box(group, materials.Lacquer,
            ground + Vector3.Up * (0.6f + height * 0.3f),
            new Vector3(1.22f, 0.25f, 1.22f));
        TempleIsle.Box(group, materials.Lacquer,
            ground + Vector3.Up * (0.6f + height * 0.8f),
            new Vector3(1.22f, 0.25f, 1.22f));
        // The cap is 0.3 thick and sits on the shaft's top at 0.6 plus height, so its centre is
        // 0.15 higher.
        TempleIsle.Box(group, materials.Cap,
            ground + Vector3.Up * (0.75f + height),
            new Vector3(1.6f, 0.3f, 1.6f));
        Pyramid(group, materials.Roof, ground + Vector3.Up * (0.9f + height),
            2.0f, 1.0f);
        // The solid runs from the ground to the cap's top, 0.6 plus height in all.
        TempleIsle.Solid(group,
            ground + Vector3.Up * (0.3f + height / 2.0f),
            new Vector3(1.4f, height + 0.6f, 1.4f));
    }

    /// <summary>A guardian carved into a horned-and-whiskered head, seated
    /// on a plinth and turned to the given yaw. The head is built from
    /// scaled spheres and posts.</summary>
    internal static void Guardian(TempleIsle.Group group, TempleIsleMaterials materials,
        Vector3 ground, float yaw)
    {
        TempleIsle.Box(group, materials.Cap,
            ground + Vector3.Up * 0.15f, new Vector3(2.0f, 0.3f, 2.4f),
            new Basis(Vector3.Up, yaw));
        TempleIsle.Box(group, materials.Step,
            ground + Vector3.Up * 0.75f, new Vector3(1.6f, 1.5f, 2.0f),
            new Basis(Vector3.Up, yaw));
        TempleIsle.Box(group, materials.Cap,
            ground + Vector3.Up * 1.58f, new Vector3(1.8f, 0.16f, 2.2f),
            new Basis(Vector3.Up, yaw));
        // The whole carved head is one solid.
        TempleIsle.Solid(group,
            ground + Vector3.Up * 1.4f, new Vector3(1.8f, 2.8f, 2.2f),
            new Basis(Vector3.Up, yaw));
        // The head's parts are placed in the plinth's turned frame.
        var frame = new Transform3D(new Basis(Vector3.Up, yaw),
            ground + Vector3.Up * 1.66f);
        // The unit sphere and unit post are shared by every part and shaped only by the scale in
        // each transform.
        var lathed = new SphereMesh { Radius = 0.50f, Height = 1.0f,
            RadialSegments = 12, Rings = 6 };
        var post = new CylinderMesh { TopRadius = 0.5f, BottomRadius = 0.5f,
            Height = 1.0f, RadialSegments = 8, Rings = 1 };
        // A body, the head over it, the pate and the snout.
        AddStatue(lathed, new Vector3(0.0f, 0.38f, 0.35f),
            new Vector3(1.05f, 0.8f, 1.1f));
        // The head leans back by the pitch, about the plinth's own cross axis.
        AddStatue(lathed, new Vector3(0.0f, 0.72f, -0.05f),
            new Vector3(0.9f, 1.25f, 0.85f), -0.25f);
        AddStatue(lathed, new Vector3(0.0f, 1.32f, -0.22f),
            new Vector3(0.95f, 0.95f, 0.8f));
        AddStatue(lathed, new Vector3(0.0f, 1.30f, -0.50f),
            new Vector3(0.60f, 0.58f, 0.60f));
        AddStatue(lathed, new Vector3(0.0f, 1.16f, -0.72f),
            new Vector3(0.36f, 0.30f, 0.36f));
        // A leg on a post each side, a paw under it, a horn over the head.
        foreach (float side in new float[] { -1.0f, 1.0f })
        {
            AddStatue(post, new Vector3(side * 0.27f, 0.42f, -0.42f),
                new Vector3(0.26f, 0.85f, 0.26f));
            AddStatue(lathed, new Vector3(side * 0.27f, 0.08f, -0.52f),
                new Vector3(0.34f, 0.20f, 0.44f));
            AddStatue(lathed, new Vector3(side * 0.30f, 1.72f, -0.28f),
                new Vector3(0.20f, 0.26f, 0.16f));
        }
        // The part's scale and pitch are applied in the plinth's frame first, then the frame turns
        // and raises it; swapping the product would scale the offsets too.
        void AddStatue(Mesh mesh, Vector3 position, Vector3 scale, float pitch = 0.0f)
        {
            TempleIsle.Add(group, mesh, materials.Statue,
                frame * new Transform3D(
                    new Basis(Vector3.Right, pitch).Scaled(scale), position));
        }
    }

    /// <summary>An iron basket of live fire on its stand: a hot core in a
    /// clear glow, and a light when asked.</summary>
    internal static void Brazier(TempleIsle.Group group, TempleIsleMaterials materials,
        Vector3 ground, bool light)
    {
        TempleIsle.Box(group, materials.Cap,
            ground + Vector3.Up * 0.15f, new Vector3(1.1f, 0.3f, 1.1f));
        // The stand tapers from 0.30 at the foot to 0.18 under the basket.
        TempleIsle.Add(group,
            new CylinderMesh { TopRadius = 0.18f, BottomRadius = 0.30f, Height = 1.0f,
                RadialSegments = 8, Rings = 1 },
            materials.Cap, new Transform3D(Basis.Identity, ground + Vector3.Up * 0.8f));
        // The basket is the same mesh kind turned upside down by its radii, flaring to 0.75 at the
        // top.
        TempleIsle.Add(group,
            new CylinderMesh { TopRadius = 0.75f, BottomRadius = 0.30f, Height = 0.45f,
                RadialSegments = 10, Rings = 1 },
            materials.Cap,
            new Transform3D(Basis.Identity, ground + Vector3.Up * 1.5f));
        // The flames: a tall outer flame with a glowing core inside.
        var lathed = new SphereMesh { Radius = 0.5f, Height = 1.0f,
            RadialSegments = 10, Rings = 6 };
        // The outer flame and its smaller core share one sphere mesh, told apart only by scale and
        // material.
        TempleIsle.Add(group, lathed, materials.Flame,
            new Transform3D(Basis.Identity.Scaled(new Vector3(0.95f, 1.25f, 0.95f)),
                ground + Vector3.Up * 2.05f));
        TempleIsle.Add(group, lathed, materials.Glow,
            new Transform3D(Basis.Identity.Scaled(new Vector3(0.5f, 0.95f, 0.5f)),
                ground + Vector3.Up * 2.3f));
        TempleIsle.Solid(group,
            ground + Vector3.Up * 0.9f, new Vector3(1.0f, 1.8f, 1.0f));
        // Lights are added straight to the group's root, not through the group's mesh list.
        if (light)
        {
            group.Root.AddChild(new OmniLight3D
            {
                Name = "Fire",
                LightColor = new Color(1.0f, 0.6f, 0.3f),
                LightEnergy = 1.4f,
                OmniRange = 9.0f,
                ShadowEnabled = false,
                Position = ground + Vector3.Up * 2.6f,
            });
        }
    }

    /// <summary>A stone torii spanning the way: a post at each end, two
    /// lintels, a roof over them and a cap beyond each post.</summary>
    internal static void Gate(TempleIsle.Group group, TempleIsleMaterials materials,
        Vector3 ground, Vector3 across, float halfWidth)
    {
        // Only a way along X or along Z is handled; any other direction is treated as Z.
        bool alongX = Mathf.Abs(across.X) > 0.5f;
        Vector3 Size(float wide, float high, float deep)
        {
            // Box collision carries no rotation, so the sizes are swapped
            // to lie across the way.
            return alongX
                ? new Vector3(wide, high, deep)
                : new Vector3(deep, high, wide);
        }
        // A post each side.
        foreach (float end in new[] { -1.0f, 1.0f })
        {
            var p = ground + across * end * halfWidth;
            TempleIsle.Box(group, materials.Cap,
                p + Vector3.Up * 0.3f, new Vector3(1.4f, 0.6f, 1.4f));
            TempleIsle.Box(group, materials.Lacquer,
                p + Vector3.Up * 2.6f, new Vector3(0.8f, 5.2f, 0.8f));
            TempleIsle.Solid(group,
                p + Vector3.Up * 2.6f, new Vector3(1.2f, 5.2f, 1.2f));
        }
        // The nuki lintel, the beam over it and a small roof on top.
        float spanWide = halfWidth * 2.0f;
        // Each beam is wider than the posts' span, and each higher one more so, so they overhang
        // at both ends.
        TempleIsle.Box(group, materials.Lacquer,
            ground + Vector3.Up * 4.1f,
            Size(spanWide + 1.6f, 0.45f, 0.50f));
        TempleIsle.Box(group, materials.Lacquer,
            ground + Vector3.Up * 5.0f,
            Size(spanWide + 3.0f, 0.55f, 0.70f));
        TempleIsle.Box(group, materials.Roof,
            ground + Vector3.Up * 5.4f,
            Size(spanWide + 4.6f, 0.22f, 3.0f));
        // The prism's ridge runs along its Z, so it is turned a quarter turn when the way runs
        // along X.
        var roof = new PrismMesh
            { Size = new Vector3(2.4f, 0.9f, spanWide + 4.0f) };
        TempleIsle.Add(group, roof, materials.Roof,
            new Transform3D(alongX
                    ? new Basis(Vector3.Up, Mathf.Pi / 2.0f) : Basis.Identity,
                ground + Vector3.Up * 5.96f));
        // The roof's end caps, beyond each post.
        foreach (float end in new[] { -1.0f, 1.0f })
            TempleIsle.Box(group, materials.Roof,
                ground + across * end * (halfWidth + 2.5f) + Vector3.Up * 5.7f,
                Size(0.9f, 0.4f, 3.2f));
    }

    /// <summary>What each stairway gets: a guardian or a pillar on either
    /// side of its foot (none on the first terrace's stairs), and a torii
    /// at its head.</summary>
    internal static void DecorateStair(TempleIsle.Group group,
        TempleIsleMaterials materials, TempleIsleSite.Stair stair, float low, float high)
    {
        var (dirX, dirZ) = TempleIsleSite.Outward(stair.Side);
        var toward = new Vector3(dirX, 0.0f, dirZ);
        // A stair running along X is spanned across Z, and one along Z across X.
        var across = dirX != 0.0f ? Vector3.Back : Vector3.Right;
        const float flank = 5.9f;
        // The guardians face outward, down the stair.
        float frontYaw = Mathf.Atan2(-toward.X, -toward.Z);
        // No flanking pieces on the first terrace's stairs.
        foreach (float side in stair.Terrace == 0
            ? new float[0]
            : new[] { -1.0f, 1.0f })
        {
            // Points are taken 2.6 back from the stair's start and 5.9 out to each side.
            var (x, z) = TempleIsleSite.StairPoint(stair, -2.6f, side * flank);
            var foot = new Vector3(x, low, z);
            // The odd ones are changing: a pillar there.
            if (stair.Terrace % 2 == 0)
                Guardian(group, materials, foot, frontYaw);
            else
                Pillar(group, materials, materials.TerraceWalls[stair.Terrace],
                    foot, 3.2f);
        }
        // The torii stands at the head of the run, on the upper
        // terrace's paving, spanning across the way.
        var (gx, gz) = TempleIsleSite.StairPoint(stair,
            TempleIsleSite.StairRun + 1.4f, 0.0f);
        // The gate spans 11 across, half-width 5.5.
        Gate(group, materials, new Vector3(gx, high, gz), across, 5.5f);
    }

    /// <summary>The mountain's own landscaping: lantern rings on the two
    /// lower terraces, a colonnade on the third, braziers round the
    /// fourth and pillars with braziers on the summit.</summary>
    internal static void DecorateMountain(TempleIsle.Group group,
        TempleIsleMaterials materials)
    {
        // This expects at least five terraces, reading indices 0 to 4.
        var terraces = TempleIsleSite.Terraces;
        // The lantern ring on the landing terrace, clear of the stairways.
        foreach (var p in RingPoints(terraces[1].Half + 3.5f, 14.0f, 0))
            Lantern(group, materials, new Vector3(p.X, terraces[0].Height, p.Y));
        // A wider-spaced ring on the second terrace.
        foreach (var p in RingPoints(
            (terraces[1].Half + terraces[2].Half) / 2.0f + 4.5f, 26.0f, 1))
            Lantern(group, materials, new Vector3(p.X, terraces[1].Height, p.Y));
        // The hall's colonnade, two rings on the third terrace.
        foreach (var half in new[] { terraces[3].Half + 4.0f, terraces[2].Half - 4.0f })
            foreach (var p in RingPoints(half, 12.0f, 2))
                Pillar(group, materials, materials.TerraceWalls[2],
                    new Vector3(p.X, terraces[2].Height, p.Y), 4.2f);
        // Braziers round the fourth terrace, lit only at its corners.
        var peakHalf = terraces[3].Half - 3.0f;
        foreach (var p in RingPoints(peakHalf, 11.0f, 3))
        {
            // A point is a corner when both of its coordinates lie within 0.5 of the ring's
            // half-size.
            bool corner = Mathf.Abs(Mathf.Abs(p.X) - peakHalf) < 0.5f
                && Mathf.Abs(Mathf.Abs(p.Y) - peakHalf) < 0.5f;
            Brazier(group, materials, new Vector3(p.X, terraces[3].Height, p.Y), corner);
        }
        // On the summit, a pillar at each corner and two lit braziers.
        var atop = terraces[4];
        foreach (float x in new[] { -1.0f, 1.0f })
        {
            foreach (float z in new[] { -1.0f, 1.0f })
            {
                Pillar(group, materials, materials.TerraceWalls[4],
                    new Vector3(x * (atop.Half - 2.5f), atop.Height,
                        z * (atop.Half - 2.5f)), 5.5f);
            }
            // Both summit braziers share X of 7 and lie at Z of plus and minus 6.5.
            Brazier(group, materials, new Vector3(7f,
                atop.Height, x * 6.5f), true);
        }
    }

    /// <summary>Each isle's own stonework, by its kind: lanterns, pillars,
    /// the monument with its braziers, or rows of guardians.</summary>
    internal static void DecorateIsle(TempleIsle.Group group,
        TempleIsleMaterials materials, TempleIsleSite.Isle isle)
    {
        var deck = isle.Height;
        switch (isle.Kind)
        {
            case TempleIsleSite.IsleKind.Start:
                // Lanterns on each side, one at the far end, one near.
                foreach (float side in new[] { -1.0f, 1.0f })
                {
                    // Lanterns stand 3 in from the far end and 6 in from the start, 6.5 to each
                    // side.
                    Lantern(group, materials, new Vector3(isle.X + isle.HalfX - 3.0f, deck, isle.Z + side * 6.5f));
                    Lantern(group, materials, new Vector3(isle.X - isle.HalfX + 6.0f, deck, isle.Z + side * 6.5f));
                }
                return;
            case TempleIsleSite.IsleKind.Wild:
                // A pillar at each corner of the isle's walk.
                foreach (float x in new[] { -1.0f, 1.0f })
                    foreach (float side in new[] { -1.0f, 1.0f })
                        Pillar(group, materials, materials.IsleWall,
                            new Vector3(isle.X + x * (isle.HalfX - 3.0f), deck,
                                isle.Z + side * 6.5f), 3.0f);
                return;
            case TempleIsleSite.IsleKind.Lanterns:
                // Her lanterns down each side, along the isle's length.
                for (float x = isle.X - isle.HalfX + 4.0f; x <= isle.X + isle.HalfX - 3.9f; x += 8.0f)
                    foreach (float side in new[] { -1.0f, 1.0f })
                        Lantern(group, materials,
                            new Vector3(x, deck, isle.Z + side * 6.0f));
                return;
            case TempleIsleSite.IsleKind.Plaza:
                // The monument on its corner, and braziers round the heart.
                Monument(group, materials, new Vector3(isle.X + 14f, deck, isle.Z + 14f));
                Brazier(group, materials, new Vector3(isle.X + 6.5f, deck, isle.Z + 6.5f), true);
                Brazier(group, materials, new Vector3(isle.X - 6.5f, deck, isle.Z + 6.5f), false);
                Brazier(group, materials, new Vector3(isle.X + 6.5f, deck, isle.Z - 6.5f), false);
                return;
            case TempleIsleSite.IsleKind.Guardians:
                // Guardians in rows along both roads, facing the way.
                for (float x = 8.0f; x <= isle.HalfZ - 4.0f; x += 9.0f)
                {
                    Guardian(group, materials,
                        new Vector3(isle.X - 6.5f, deck, isle.Z + x), -Mathf.Pi / 2.0f);
                    Guardian(group, materials,
                        new Vector3(isle.X + 6.5f, deck, isle.Z + x), Mathf.Pi / 2.0f);
                    Guardian(group, materials,
                        new Vector3(isle.X - x, deck, isle.Z - 6.5f), Mathf.Pi);
                    Guardian(group, materials,
                        new Vector3(isle.X - x, deck, isle.Z + 6.5f), 0.0f);
                }
                return;
        }
    }

    /// <summary>The founder's monument: a stepped plinth, a banded
    /// column of the third terrace's stone, a cap and a pyramid roof.</summary>
    private static void Monument(TempleIsle.Group group,
        TempleIsleMaterials materials, Vector3 ground)
    {
        var stone = materials.TerraceWalls[2];
        // The plinth climbs in two steps, the column on top.
        TempleIsle.Box(group, materials.Step,
            ground + Vector3.Up * 0.3f, new Vector3(6f, 0.6f, 6f));
        TempleIsle.Box(group, materials.Step,
            ground + Vector3.Up * 0.9f, new Vector3(4.4f, 0.6f, 4.4f));
        // The column stands on the 1.2-high plinth; its 6 height puts its top at 7.2.
        TempleIsle.Box(group, stone,
            ground + Vector3.Up * 4.2f, new Vector3(2.4f, 6f, 2.4f));
        TempleIsle.Box(group, materials.Lacquer,
            ground + Vector3.Up * 2.2f, new Vector3(2.6f, 0.4f, 2.6f));
        TempleIsle.Box(group, materials.Lacquer,
            ground + Vector3.Up * 6.2f, new Vector3(2.6f, 0.4f, 2.6f));
        TempleIsle.Box(group, materials.Cap,
            ground + Vector3.Up * 7.35f, new Vector3(3.2f, 0.3f, 3.2f));
        Pyramid(group, materials.Roof, ground + Vector3.Up * 7.5f, 4.2f, 2.0f);
        // One solid, 7 high, covers the whole monument from the ground up.
        TempleIsle.Solid(group, ground + Vector3.Up * 3.5f, new Vector3(6f, 7f, 6f));
    }

    /// <summary>Even points around a square of the given half-size,
    /// every side. Points that would stand on a stair of the given
    /// terrace are dropped.</summary>
    private static System.Collections.Generic.IEnumerable<Vector2> RingPoints(
        float half, float spacing, int terrace)
    {
        // With half 20 and spacing 14, count is round(40 / 14) = 3 and step is 13.33; at least one
        // point is always kept per side.
        int count = Mathf.Max(1, Mathf.RoundToInt(half * 2.0f / spacing));
        float step = half * 2.0f / count;
        var corners = new[]
        {
            new Vector2(-half, -half), new Vector2(half, -half),
            new Vector2(half, half), new Vector2(-half, half),
        };
        // Each side runs from one corner up to, but not including, the next, so each corner is
        // given just once.
        for (int side = 0; side < 4; side++)
        {
            var from = corners[side];
            // The run is normalised, so a point's distance from its corner is step times i.
            var run = (corners[(side + 1) % 4] - from).Normalized();
            for (int i = 0; i < count; i++)
            {
                // Never a lantern on a stair slab - a bare gap instead.
                var point = from + run * (step * i);
                if (!NearStair(point, terrace))
                    yield return point;
            }
        }
    }

    /// <summary>Whether a point lands on, or hard against, one of
    /// Temple Isle's stair slabs on the given terrace.</summary>
    private static bool NearStair(Vector2 point, int terrace)
    {
        foreach (var stair in TempleIsleSite.Stairs)
        {
            // Both a terrace's own stairs and the ones climbing from it onto the next are checked.
            if (stair.Terrace != terrace && stair.Terrace != terrace + 1)
                continue;
            TempleIsleSite.StairCoordinates(stair, point.X, point.Y,
                out float along, out float across);
            // A point is blocked when it lies within the clear channel and along the run,
            // including the flat run at both ends.
            if (Mathf.Abs(across) < StairClear
                && along > -StairFlatRun
                && along < TempleIsleSite.StairRun + StairFlatRun)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The Tempel itself, set whole on the summit terrace.</summary>
    internal static void BuildSummitTemple(Node3D root, Terrain3D terrain)
    {
        var spot = new Vector3(-6.0f, 0.0f, 0.0f);
        // Both the site's position and the quarter turn are passed here; the model's width sets
        // its scale along the face.
        TownLandmarks.PlaceModelWide(root, terrain, TempleModel, spot, Mathf.Pi / 2.0f,
            TempleWidth, true);
    }
}
