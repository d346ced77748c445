/*
 * Scatters decorative plant sprites and, optionally, prop sprites over a terrain as children of a
 * given parent node. Create walks the catalog and loads each texture. It draws random points from
 * a generator seeded from the seed argument and keeps those that pass TrySample's terrain, path,
 * river and noise tests. It batches the accepted transforms and tint colors into one
 * MultiMeshInstance3D per texture. Props are placed only when the OBVERIO_PROPS debug value is
 * "1": PlanProps picks spots at fixed path distances or at the first flat, dry spot FindDryAnchor
 * finds, and AddProps builds a billboard quad plus a flat blob shadow for each.
 */
using Obverio;
using Godot;
using GalbeTec;

public static class SpriteScatter
{
    private const string SpriteFolder = "res://assets/sprites/";
    /// <summary>
    /// Points closer than this to a path centre line are rejected, so the cleared corridor is 9 m
    /// wide.
    /// </summary>
    private const float PathClearHalfWidth = 4.5f;
    /// <summary>
    /// Minimum distance from the spawn point, checked only when TrySample's isRock flag is true.
    /// </summary>
    private const float SpawnClearForRocks = 8f;
    private const float TownClearRadius = 9f;
    /// <summary>
    /// Fraction of a prop's height by which it is pushed into the ground.
    /// </summary>
    private const float PropSink = 0.07f;
    /// <summary>
    /// Fraction of a prop's width used as the probe radius when finding the lowest ground under it.
    /// </summary>
    private const float FootprintFactor = 0.35f;
    /// <summary>
    /// Height of the blob shadow above the ground.
    /// </summary>
    private const float ShadowLift = 0.06f;
    /// <summary>
    /// Extra multiplier on the instance count of every Cross sprite.
    /// </summary>
    private const float PlantDensity = 1.2f;
    /// <summary>
    /// Size multiplier for Cross sprites; the high view distance setting also uses it as the count
    /// scale.
    /// </summary>
    private const float PlantScale = 1.3f;

    /// <summary>
    /// Height is the base height in metres before random variation. Count is the base instance
    /// count before scaling. Patchy adds a noise mask that leaves bare gaps. OtherKingdomFactor
    /// scales the count.
    /// </summary>
    private sealed record Spec(
        string File, float Height,
        SpriteKind Kind, SpritePlacement Where, int Count,
        bool Patchy = false, float OtherKingdomFactor = 1f);

    private static readonly Spec[] Catalog =
    {
        new("plants/gras_gruen_1.png", 0.75f, SpriteKind.Cross, SpritePlacement.Meadow, 90),
        new("plants/gras_gruen_2.png", 0.80f, SpriteKind.Cross, SpritePlacement.Meadow, 90),
        new("plants/gras_gruen_3.png", 0.60f, SpriteKind.Cross, SpritePlacement.Meadow, 100),
        new("plants/gras_gruen_4.png", 0.55f, SpriteKind.Cross, SpritePlacement.Meadow, 100),
        new("plants/gras_gruen_5.png", 0.50f, SpriteKind.Cross, SpritePlacement.Meadow, 110),
        new("plants/gras_gruen_6.png", 0.60f, SpriteKind.Cross, SpritePlacement.Meadow, 110),
        new("plants/gras_trocken_1.png", 0.70f, SpriteKind.Cross, SpritePlacement.Meadow, 90, false, 0.3f),
        new("plants/gras_trocken_2.png", 0.65f, SpriteKind.Cross, SpritePlacement.Meadow, 90, false, 0.3f),
        new("plants/gras_trocken_3.png", 0.70f, SpriteKind.Cross, SpritePlacement.Meadow, 90, false, 0.3f),
        new("plants/kraut_1.png", 0.70f, SpriteKind.Cross, SpritePlacement.Meadow, 45, true),
        new("plants/kraut_2.png", 0.50f, SpriteKind.Cross, SpritePlacement.Meadow, 45, true),
        new("plants/kraut_3.png", 0.50f, SpriteKind.Cross, SpritePlacement.Meadow, 45, true),
        new("plants/kraut_4.png", 0.60f, SpriteKind.Cross, SpritePlacement.Meadow, 45, true),
        new("plants/blume_gelb_1.png", 0.70f, SpriteKind.Cross, SpritePlacement.Meadow, 30, true),
        new("plants/blume_gelb_2.png", 0.60f, SpriteKind.Cross, SpritePlacement.Meadow, 30, true),
        new("plants/blume_rot_1.png", 0.60f, SpriteKind.Cross, SpritePlacement.Meadow, 30, true),
        new("plants/blume_rot_2.png", 0.70f, SpriteKind.Cross, SpritePlacement.Meadow, 30, true),
        new("plants/blume_rot_3.png", 0.55f, SpriteKind.Cross, SpritePlacement.Meadow, 30, true),
        new("plants/blume_weiss_1.png", 0.70f, SpriteKind.Cross, SpritePlacement.Meadow, 30, true),
        new("plants/blume_gaensebluemchen.png", 0.55f, SpriteKind.Cross, SpritePlacement.Meadow, 30, true),
        new("plants/farn_1.png", 0.90f, SpriteKind.Cross, SpritePlacement.RiverBank, 80),
        new("plants/farn_2.png", 0.90f, SpriteKind.Cross, SpritePlacement.RiverBank, 80),
    };

    private sealed record CampProp(string File, float Dx, float Dz, float Height);
    private sealed record Ruin(string File, int PathIndex, float StartMeters, float EndMeters, float Side, float Height);
    private sealed record Placement(string File, Vector3 Position, float Height);

    private static readonly CampProp[] CampProps =
    {
        new("props/fass_gross.png", -2.0f, -0.5f, 1.30f),
        new("props/fass_klein.png", 0.0f, 0.5f, 0.85f),
        new("props/fass_klein.png", 1.3f, -0.8f, 0.85f),
        new("props/kiste.png", 3.0f, -1.0f, 0.95f),
        new("props/kiste.png", 4.3f, 0.0f, 0.80f),
        new("props/krug.png", -3.5f, 0.7f, 0.70f),
        new("props/brennholz.png", -6.0f, -1.0f, 0.90f),
        new("props/karren.png", 8.0f, -3.5f, 1.90f),
        new("props/zaun.png", -1.0f, -4.5f, 1.60f),
        new("props/zaun.png", 5.5f, -6.0f, 1.60f),
    };

    private static readonly Ruin[] Ruins = System.Array.Empty<Ruin>();
    private static readonly Color PlantGrade = new(0.66f, 0.62f, 0.44f);

    public static void Create(Node parent, Terrain3D terrain,
        KingdomId kingdom, int seed)
    {
        // The seed is mapped through seed * 31 + 5 before use as the generator seed.
        var rng = new RandomNumberGenerator { Seed = (ulong)seed * 31ul + 5ul };
        // View distance setting 0 halves the counts, 2 raises them by 1.3, and any other value
        // leaves them unchanged.
        float viewScale = GraphicsSettings.ViewDistance switch
        {
            0 => 0.5f,
            2 => PlantScale,
            _ => 1.0f,
        };
        Color tint = KingdomTint(kingdom);

        var cross = BuildCrossMesh();
        var billboardMesh = new QuadMesh
        {
            Size = Vector2.One,
            CenterOffset = new Vector3(0f, 0.5f, 0f),
        };

        foreach (var spec in Catalog)
        {
            var texture = GD.Load<Texture2D>(SpriteFolder + spec.File);
            if (texture == null)
            {
                GD.PushWarning("Sprite nicht gefunden: " + spec.File);
                continue;
            }
            float otherKingdom = spec.OtherKingdomFactor;
            float plantFactor = spec.Kind == SpriteKind.Cross ? PlantDensity : 1f;
            // Example: gras_trocken_1 at the default view distance gives 90 * 1.0 * 0.3 * 1.2 =
            // 32.4, rounded to 32 instances.
            int target = Mathf.RoundToInt(spec.Count * viewScale
                * otherKingdom * plantFactor);
            float aspect = (float)texture.GetWidth() / texture.GetHeight();
            bool billboard = spec.Kind == SpriteKind.Billboard;
            // Each patchy entry gets its own noise seed from its catalog index, so different herbs
            // and flowers form different patches.
            var mask = spec.Patchy ? new FastNoiseLite
            {
                Seed = seed * 100 + System.Array.IndexOf(Catalog, spec),
                Frequency = 0.035f,
            } : null;

            var transforms = new Godot.Collections.Array<Transform3D>();
            var colors = new Godot.Collections.Array<Color>();
            // Attempts are capped at 40 times the target, so a spec whose ground rarely qualifies
            // ends with fewer instances instead of looping forever. A target of 0 skips the loop,
            // and AddMultiMesh then adds nothing.
            for (int attempt = 0; attempt < target * 40 && transforms.Count < target; attempt++)
            {
                if (!TrySample(spec.Where, terrain, seed, rng, mask, billboard, out var position))
                    continue;

                // Example: gras_gruen_1 as a Cross sprite gives 0.75 * 1.3 = 0.975 m, randomised
                // to between 0.78 and 1.22 m. The width keeps the texture's aspect ratio.
                float height = spec.Height * (billboard ? 1f : PlantScale)
                    * rng.RandfRange(0.8f, 1.25f);
                float width = height * aspect;
                // Sinks the base slightly so the sprite does not appear to hover where the sampled
                // height is inexact.
                position.Y -= 0.04f;
                transforms.Add(MakeTransform(position, width, height, billboard, rng));

                float brightness = rng.RandfRange(0.85f, 1.08f);
                // Billboards get a neutral greyish shade. Cross plants multiply the kingdom tint,
                // the random brightness and PlantGrade. Example: Red at brightness 1 gives (0.66,
                // 0.62, 0.387).
                Color color = billboard
                    ? new Color(brightness * 0.86f, brightness * 0.84f,
                        brightness * 0.80f)
                    : new Color(tint.R * brightness * PlantGrade.R,
                        tint.G * brightness * PlantGrade.G,
                        tint.B * brightness * PlantGrade.B);
                colors.Add(color);
            }

            AddMultiMesh(parent, spec.File, billboard ? (Mesh)billboardMesh : cross,
                CreateMaterial(texture, billboard), transforms, colors, DrawRange(spec.Height));
        }

        if (DebugEnv.Get("OBVERIO_PROPS") == "1")
            AddProps(parent, terrain, seed);
    }

    private static bool TrySample(SpritePlacement where, Terrain3D terrain,
        int seed, RandomNumberGenerator rng, FastNoiseLite mask, bool isRock,
        out Vector3 position)
    {
        position = default;
        // Candidates are drawn uniformly from a 460 m square centred on the origin.
        float x = rng.RandfRange(-230f, 230f);
        float z = rng.RandfRange(-230f, 230f);

        if (where == SpritePlacement.RiverBank)
        {
            float bank = MapShape.WaterDistance(x, z);
            // River-bank plants keep only points 8 to 22 m from water.
            if (bank < 8f || bank > 22f) return false;
        }

        if (IsOnPath(x, z, seed)) return false;
        float river = TerrainBuilder.RiverDistance(x, z, seed);
        position = new Vector3(x, TerrainBuilder.HeightAt(terrain, new Vector3(x, 0f, z)), z);
        // The normal's Y component is the cosine of the slope angle. 0.88 allows about 28 degrees,
        // and 0.75 about 41 degrees.
        float slope = terrain.Data.GetNormal(position).Y;

        // Meadow needs at least 11 m from the river, height at least 2.3 and gentle slopes.
        // RiverBank needs height at least 1.0. Any other placement needs 8 m from the river and
        // height at least 2.0, with no slope limit.
        bool ground = where switch
        {
            SpritePlacement.Meadow => river >= 11f && position.Y >= 2.3f && slope >= 0.88f,
            SpritePlacement.RiverBank => position.Y >= 1.0f && slope >= 0.75f,
            _ => river >= 8f && position.Y >= 2.0f,
        };
        // The noise threshold of 0.05 cuts a patchy sprite wherever the mask is below it, leaving
        // clumps separated by bare ground.
        if (!ground || (mask is not null && mask.GetNoise2D(x, z) < 0.05f)) return false;

        if (isRock)
            return (position - TerrainBuilder.SpawnPoint(seed)).Length() >= SpawnClearForRocks;
        return true;
    }

    /// <summary>
    /// A point counts as on the path if it lies within the path corridor, within the town test
    /// using the 4 argument, or within 9 m of a portal.
    /// </summary>
    private static bool IsOnPath(float x, float z, int seed)
    {
        return MapShape.DistanceToPath(x, z) < PathClearHalfWidth
            || MapShape.InTown(x, z, 4f)
            || MapShape.DistanceToPortal(x, z) < 9f;
    }

    private static Transform3D MakeTransform(Vector3 position, float width,
        float height, bool billboard, RandomNumberGenerator rng)
    {
        // Billboards need no rotation because their material turns them to face the camera about
        // Y; the scale sizes the unit quad.
        if (billboard)
            return new Transform3D(Basis.FromScale(new Vector3(width, height, 1f)), position);

        // Cross meshes get a random yaw so repeated plants do not line up. X and Z share the width
        // so both crossed quads match.
        var basis = new Basis(Vector3.Up, rng.RandfRange(0f, Mathf.Tau))
            .Scaled(new Vector3(width, height, width));
        return new Transform3D(basis, position);
    }

    private static void AddProps(Node parent, Terrain3D terrain, int seed)
    {
        var shadowMaterial = CreateShadowMaterial();
        var materials = new System.Collections.Generic.Dictionary<string, Material>();
        var plan = PlanProps(terrain, seed);
        foreach (var placed in plan)
        {
            var texture = GD.Load<Texture2D>(SpriteFolder + placed.File);
            if (texture == null) continue;
            // Materials are cached per file, so repeated props such as the two fences share one
            // material.
            if (!materials.TryGetValue(placed.File, out var material))
            {
                material = CreateMaterial(texture, true);
                materials[placed.File] = material;
            }

            float width = placed.Height * texture.GetWidth() / texture.GetHeight();
            // Taking the lowest of five nearby heights stops the prop's base from floating on a
            // slope. Example: a 2 m wide prop probes 0.7 m around its centre.
            var ground = LowestGround(terrain, placed.Position.X, placed.Position.Z,
                width * FootprintFactor);
            string name = placed.File.Replace("props/", string.Empty).Replace(".png", string.Empty);

            var quad = new QuadMesh
            {
                Size = new Vector2(width, placed.Height),
                CenterOffset = new Vector3(0f, placed.Height / 2f, 0f),
            };
            var prop = new MeshInstance3D
            {
                Name = name,
                Mesh = quad,
                MaterialOverride = material,
                Position = ground - Vector3.Up * (placed.Height * PropSink),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            parent.AddChild(prop);

            var shadow = new MeshInstance3D
            {
                Name = name + "_Schatten",
                Mesh = new QuadMesh
                {
                    Size = new Vector2(width * 1.25f, Mathf.Min(width * 0.7f, 1.8f)),
                    Orientation = PlaneMesh.OrientationEnum.Y,
                },
                MaterialOverride = shadowMaterial,
                Position = ground + Vector3.Up * ShadowLift,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            parent.AddChild(shadow);
        }
    }

    private static System.Collections.Generic.List<Placement> PlanProps(
        Terrain3D terrain, int seed)
    {
        var placements = new System.Collections.Generic.List<Placement>();
        // Puts one signpost on each of paths 0 and 1, 34 m along the path and 4 m to the side. Y
        // is left at 0 because AddProps takes the height from LowestGround.
        foreach (int wegweiser in new[] { 0, 1 })
        {
            if (!MapShape.TryPointOnPath(wegweiser, 34f, out var spot, out var dir))
                continue;
            // Rotating the direction by 90 degrees gives the perpendicular used for the side
            // offset.
            var side = new Vector2(-dir.Y, dir.X) * 4f;
            Vector3 at = new(spot.X + side.X, 0f, spot.Y + side.Y);
            placements.Add(new Placement("props/wegweiser.png", at, 2.6f));
        }

        // The camp searches path 2 from 70 to 200 m, 10 m to either side, at least 22 m from the
        // river. If no spot qualifies, the camp is skipped.
        var campAnchor = FindDryAnchor(terrain, seed, 2, 70f, 200f, new[] { -10f, 10f }, 22f);
        if (campAnchor is { } anchor)
        {
            foreach (var prop in CampProps)
                placements.Add(new Placement(prop.File,
                    anchor + new Vector3(prop.Dx, 0f, prop.Dz), prop.Height));
        }

        foreach (var ruin in Ruins)
        {
            // Each ruin searches its own path span, trying its configured side first and then the
            // mirrored side.
            var spot = FindDryAnchor(terrain, seed, ruin.PathIndex,
                ruin.StartMeters, ruin.EndMeters, new[] { ruin.Side, -ruin.Side },
                minRiverDistance: 18f);
            if (spot is { } at)
                placements.Add(new Placement(ruin.File, at, ruin.Height));
        }
        return placements;
    }

    private static Vector3? FindDryAnchor(Terrain3D terrain, int seed, int pathIndex,
        float startMeters, float endMeters, float[] sides, float minRiverDistance)
    {
        // Walks the path in 3 m steps and returns the first candidate that passes. Stations are
        // tried in order along the path, and sides in array order at each station. Example: 70 to
        // 200 m gives 44 stations (70 to 199), so at most 88 candidates.
        for (float along = startMeters; along <= endMeters; along += 3f)
        {
            if (!MapShape.TryPointOnPath(pathIndex, along, out var center, out var dir))
                continue;
            var side = new Vector2(-dir.Y, dir.X);
            foreach (float sideOffset in sides)
            {
                var candidate = center + side * sideOffset;
                Vector3 pos = new(candidate.X, 0f, candidate.Y);
                pos.Y = TerrainBuilder.HeightAt(terrain, pos);
                if (TerrainBuilder.RiverDistance(candidate.X, candidate.Y, seed) < minRiverDistance)
                    continue;
                // Anchors need height at least 2.5 and a normal Y of at least 0.95, which is about
                // 18 degrees of slope or less.
                if (pos.Y < 2.5f || terrain.Data.GetNormal(pos).Y < 0.95f)
                    continue;
                if (!IsEvenAround(terrain, pos, 5f)) continue;
                return pos;
            }
        }
        return null;
    }

    /// <summary>
    /// Checks four points at the given radius along the X and Z axes. The ground passes only if
    /// each one is within 0.6 of the centre height.
    /// </summary>
    private static bool IsEvenAround(Terrain3D terrain, Vector3 center, float radius)
    {
        Vector2[] samples =
        {
            new(radius, 0f), new(-radius, 0f), new(0f, radius), new(0f, -radius),
        };
        foreach (var offset in samples)
        {
            var probe = new Vector3(center.X + offset.X, 0f, center.Z + offset.Y);
            float terrainHeight = TerrainBuilder.HeightAt(terrain, probe);
            if (Mathf.Abs(terrainHeight - center.Y) > 0.6f) return false;
        }
        return true;
    }

    private static Vector3 LowestGround(Terrain3D terrain, float x, float z, float radius)
    {
        Vector2[] offsets =
        {
            Vector2.Zero, new(radius, 0f), new(-radius, 0f),
            new(0f, radius), new(0f, -radius),
        };
        float lowest = float.MaxValue;
        foreach (var offset in offsets)
            lowest = Mathf.Min(lowest,
                TerrainBuilder.HeightAt(terrain, new Vector3(x + offset.X, 0f, z + offset.Y)));
        return new Vector3(x, lowest, z);
    }

    internal static StandardMaterial3D CreateShadowMaterial()
    {
        // Alpha runs from 0.55 at the centre to 0 at the edge, giving a soft dark blob.
        var gradient = new Gradient
        {
            Offsets = new[] { 0f, 1f },
            Colors = new[] { new Color(0f, 0f, 0f, 0.55f), new Color(0f, 0f, 0f, 0f) },
        };
        var texture = new GradientTexture2D
        {
            Gradient = gradient,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5f, 0.5f),
            FillTo = new Vector2(1.0f, 0.5f),
            Width = 64,
            Height = 64,
        };
        return new StandardMaterial3D
        {
            AlbedoTexture = texture,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
    }

    /// <summary>
    /// Vertex colour as albedo lets the per-instance colours tint the texture. Alpha scissor at 0.5
    /// gives hard cut-out edges, with no blend sorting between overlapping plants. FixedY keeps
    /// billboards upright while they turn to the camera, and BillboardKeepScale keeps each
    /// instance's scale.
    /// </summary>
    internal static StandardMaterial3D CreateMaterial(Texture2D texture, bool billboard) =>
        new()
        {
            AlbedoTexture = texture,
            VertexColorUseAsAlbedo = true,
            VertexColorIsSrgb = true,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor,
            AlphaScissorThreshold = 0.5f,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps,
            BillboardMode = billboard
                ? BaseMaterial3D.BillboardModeEnum.FixedY
                : BaseMaterial3D.BillboardModeEnum.Disabled,
            BillboardKeepScale = true,
        };

    /// <summary>
    /// Builds two unit quads, one along X and one along Z, crossing at the origin. The base is at y
    /// = 0 and the top at y = 1, so instance scale sets the size in metres.
    /// </summary>
    internal static ArrayMesh BuildCrossMesh()
    {
        var surface = new SurfaceTool();
        surface.Begin(Mesh.PrimitiveType.Triangles);
        AddQuad(surface, Vector3.Right);
        AddQuad(surface, Vector3.Back);
        return surface.Commit();
    }

    private static void AddQuad(SurfaceTool surface, Vector3 axis)
    {
        var corners = new[]
        {
            -axis * 0.5f, axis * 0.5f,
            axis * 0.5f + Vector3.Up, -axis * 0.5f + Vector3.Up,
        };
        var uvs = new[]
        {
            new Vector2(0f, 1f), new Vector2(1f, 1f),
            new Vector2(1f, 0f), new Vector2(0f, 0f),
        };
        // Index order 0,1,2 then 0,2,3 splits the quad into two triangles. Back faces show because
        // the material disables culling.
        foreach (int index in new[] { 0, 1, 2, 0, 2, 3 })
        {
            surface.SetNormal(Vector3.Up);
            surface.SetUV(uvs[index]);
            surface.AddVertex(corners[index]);
        }
    }

    private static void AddMultiMesh(Node parent, string name, Mesh mesh,
        Material material, Godot.Collections.Array<Transform3D> transforms,
        Godot.Collections.Array<Color> colors, float drawRange)
    {
        // Specs with no accepted positions create no node at all.
        if (transforms.Count == 0) return;
        var multi = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseColors = true,
            Mesh = mesh,
            InstanceCount = transforms.Count,
        };
        // Transforms and colours are filled in step in Create, so the index lines up in both
        // arrays.
        for (int i = 0; i < transforms.Count; i++)
        {
            multi.SetInstanceTransform(i, transforms[i]);
            multi.SetInstanceColor(i, colors[i]);
        }
        parent.AddChild(new MultiMeshInstance3D
        {
            Name = name.Replace("/", "_").Replace(".png", string.Empty),
            Multimesh = multi,
            MaterialOverride = material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            VisibilityRangeEnd = drawRange,
        });
    }

    /// <summary>
    /// Uses the catalog base height, not the scaled one. Example: ferns at 0.90 fade out at 100 m,
    /// and gras_gruen_1 at 0.75 fades out at 60 m.
    /// </summary>
    private static float DrawRange(float height) =>
        height >= 1.6f ? 170f : height >= 0.8f ? 100f : 60f;

    /// <summary>
    /// Red tints plants warm by lowering blue, Blue tints them cool by lowering red, and any other
    /// kingdom leaves them untinted.
    /// </summary>
    private static Color KingdomTint(KingdomId kingdom) => kingdom switch
    {
        KingdomId.Red => new Color(1.0f, 1.0f, 0.88f),
        KingdomId.Blue => new Color(0.88f, 0.95f, 1.0f),
        _ => Colors.White,
    };
}
