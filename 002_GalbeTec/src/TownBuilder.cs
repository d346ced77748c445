/*
 * Builds a walled town under a parent node. Create makes a root node and a temporary Visuals node.
 * BuildGround and BuildWall then add mesh instances to Visuals and put the collision bodies
 * directly on the root. Create hands the meshes in Visuals to StaticBatcher.Merge and frees the
 * container. TownMaterials is built once per Create and passed to every builder. It tints
 * grey-scale textures that Procedural draws pixel by pixel from an integer hash and smoothed value
 * noise.
 */
using Godot;

/// <summary>
/// A flat-shaded kingdom capital: a brick plaza on a gravel street, ringed
/// by a high wall with towers at its corners and gates where the path runs
/// through it. Generated once from the realm seed and merged into a single
/// mesh.
/// </summary>
public static class TownBuilder {
    /// <summary>
    /// GateClearance is the smallest world distance from a wall segment's centre to the path for
    /// that segment to be built. PlateLift stacks the flat plates: the street sits at 0.03, the
    /// plaza at 0.06 and the kerb at 0.09, so no two overlapping planes share a height.
    /// </summary>
    const float WallHeight = 6.5f, WallThickness = 2.2f, TowerRadius = 3.1f,
        TowerHeight = 9.5f, GateClearance = 6.5f,
        HouseRingCenter = 35.5f, PlateLift = 0.03f;
    /// <summary>
    /// Each 92 m wall side is split into 16 segments of 5.75 m. The same count sets the radial
    /// segments of the tower cylinders.
    /// </summary>
    const int SegmentsPerSide = 16;

    /// <summary>
    /// Builds the town under <paramref name="parent"/>, centered on MapShape.Town
    /// (x = world X, z = world Z, at a height of 15).
    /// </summary>
    public static void Create(Node parent, KingdomId kingdom, int seed) {
        // The town's 2D map position supplies world X and Z; its Y component becomes world Z.
        var root = new Node3D { Name = "Town", Position = new Vector3(MapShape.Town.X, 15, MapShape.Town.Y) };
        parent.AddChild(root);

        // Only direct Node3D children of this container are merged. Anything that must outlive the
        // merge, such as collision, goes on root instead.
        var visuals = new Node3D { Name = "Visuals" };
        root.AddChild(visuals);

        var rng = new RandomNumberGenerator { Seed = (ulong)seed * 53UL + 9 };

        var mats = new TownMaterials(kingdom);

        BuildGround(visuals, mats);
        BuildWall(root, visuals, mats);

        var pieces = new System.Collections.Generic.List<Node3D>();
        // Wall and tower bodies are children of root, not visuals, so they are not collected here.
        foreach (var child in visuals.GetChildren()) {
            if (child is Node3D node) pieces.Add(node);
        }

        StaticBatcher.Merge(root, pieces, "TownMesh");
        // Freeing visuals also frees the source mesh instances collected above, while the bodies
        // stay on root.
        visuals.QueueFree();
    }

    static void BuildGround(Node3D visuals, TownMaterials materials) {
        // The street is 91 m square, so its edge at 45.5 m lies under the wall, whose thickness
        // spans 44.9 to 47.1 m from the centre.
        float w = 45.5f;
        visuals.AddChild(new MeshInstance3D {
            Name = "Street",
            Mesh = new PlaneMesh { Size = new Vector2(w * 2, w * 2) },
            MaterialOverride = materials.Gravel,
            Position = new Vector3(0, PlateLift, 0),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        });

        const float PlazaHalf = 25f;
        visuals.AddChild(new MeshInstance3D {
            Name = "Plaza",
            Mesh = new PlaneMesh { Size = new Vector2(PlazaHalf * 2, PlazaHalf * 2) },
            MaterialOverride = materials.Brick,
            Position = new Vector3(0, 0.06f, 0),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        });

        // A border kerb along the plaza's own edge, so the brick doesn't
        // sit flush against bare gravel.
        foreach (var (position, size) in new[] {
            (new Vector3(0, 0, -PlazaHalf - 0.4f), new Vector3(PlazaHalf * 2 + 1.6f, 0, 0.8f)),
            (new Vector3(0, 0, PlazaHalf + 0.4f), new Vector3(PlazaHalf * 2 + 1.6f, 0, 0.8f)),
            (new Vector3(-PlazaHalf - 0.4f, 0, 0), new Vector3(0.8f, 0, PlazaHalf * 2)),
            (new Vector3(PlazaHalf + 0.4f, 0, 0), new Vector3(0.8f, 0, PlazaHalf * 2)),
        }) {
            // The north and south strips are 51.6 m long and span 25 to 25.8 m out, so they also
            // cover the corners. The east and west strips stop at the plaza's own 50 m length.
            visuals.AddChild(new MeshInstance3D {
                Name = "Border",
                Mesh = new PlaneMesh { Size = new Vector2(size.X, size.Z) },
                MaterialOverride = materials.Stone,
                Position = position + new Vector3(0, PlateLift * 3, 0),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            });
        }
    }

    static void BuildWall(Node3D root, Node3D visuals, TownMaterials materials) {
        const float Radius = 46f;
        // 46 * 2 / 16 = 5.75 m per segment.
        float segmentLength = Radius * 2f / SegmentsPerSide;

        // Segments too close to the path are left out, so the path passes
        // through gates in the wall.
        foreach (var (direction, side) in new[] {
            (Vector3.Right, Vector3.Forward), (Vector3.Right, Vector3.Back),
            (Vector3.Forward, Vector3.Left), (Vector3.Forward, Vector3.Right),
        }) {
            // keep records which segments were built on this side, so the gate pass below can find
            // the gaps.
            var keep = new bool[SegmentsPerSide];
            // The yaw turns a box's local X axis onto the side's direction. For Right it is
            // atan2(1, 0) + π/2 = π, which keeps X along world X. For Forward it is π + π/2 =
            // 3π/2, which turns X onto world Z.
            float yaw = Mathf.Atan2(direction.X, direction.Z) + Mathf.Pi / 2;

            for (int i = 0; i < SegmentsPerSide; i++) {
                // The segment centres run from -46 + 2.875 = -43.125 up to 43.125 along the side.
                float along = -Radius + segmentLength * (i + 0.5f);
                // side * Radius places the line of the wall; for example, Forward (0, 0, -1) gives
                // the side at z = -46.
                var center = side * Radius + direction * along;
                // The local centre is shifted by the town position into world coordinates before
                // the path distance is measured. Height plays no part.
                keep[i] = MapShape.DistanceToPath(center.X + MapShape.Town.X, center.Z + MapShape.Town.Y) >= GateClearance;
                if (!keep[i]) continue;

                AddWallSegment(root, visuals, materials, center, yaw, segmentLength);
            }

            // A tower on each side of every gap (a gate) and a lintel across
            // it, so the opening reads as deliberate rather than broken.
            int runStart = -1;
            // The loop runs one step past the last segment and treats that step as solid. A gap
            // that reaches the end of a side is therefore still closed with a tower and lintel.
            for (int index = 0; index <= SegmentsPerSide; index++) {
                bool gap = index < SegmentsPerSide && !keep[index];
                if (gap && runStart < 0) {
                    runStart = index;
                    // The opening tower stands on the boundary before the first missing segment.
                    // For example, with segments 7 and 8 dropped, it goes at along = -46 + 5.75 *
                    // 7 = -5.75.
                    AddTower(root, visuals, materials, side * Radius + direction * (-Radius + segmentLength * index), TowerRadius - 0.5f, TowerHeight - 1);
                } else if (!gap && runStart >= 0) {
                    float start = -Radius + segmentLength * runStart;
                    float end = -Radius + segmentLength * index;
                    AddTower(root, visuals, materials, side * Radius + direction * end, TowerRadius - 0.5f, TowerHeight - 1);
                    // Continuing that example, the closing tower is at along = 5.75 and the lintel
                    // is centred at 0 with length 11.5. Gate towers use radius 2.6 and height 8.5.
                    AddLintel(visuals, materials, side * Radius + direction * ((start + end) / 2), yaw, end - start);
                    runStart = -1;
                }
            }
        }

        foreach (float x in new[] { -1.0f, 1.0f })
            foreach (float z in new[] { -1.0f, 1.0f }) {
                // Corner towers stand at (±46, ±46) with radius 3.7 and height 11, larger than
                // gate towers.
                AddTower(root, visuals, materials, new Vector3(x * Radius, 0, z * Radius), TowerRadius + 0.6f, TowerHeight + 1.5f);
            }
    }

    static void AddWallSegment(Node3D root, Node3D visuals, TownMaterials materials, Vector3 center, float yaw, float length) {
        // xform places the collision body at ground level. The meshes reuse its basis but move
        // their centres upward.
        var xform = new Transform3D(new Basis(Vector3.Up, yaw), center);

        // The box is 7.5 m tall and centred at 2.75 m, so it runs from -1 to 6.5 m and reaches 1 m
        // below the root. The extra 0.05 m of length makes neighbouring segments overlap.
        visuals.AddChild(new MeshInstance3D {
            Name = "Wall",
            Mesh = new BoxMesh { Size = new Vector3(length + 0.05f, WallHeight + 1, WallThickness) },
            MaterialOverride = materials.Stone,
            Transform = new Transform3D(xform.Basis, center + Vector3.Up * (WallHeight / 2 - 0.5f)),
        });

        // The 0.6 m cap is centred at 6.8 m, so it sits on the wall top from 6.5 to 7.1 m and
        // overhangs each face by 0.35 m.
        visuals.AddChild(new MeshInstance3D {
            Name = "WallTop",
            Mesh = new BoxMesh { Size = new Vector3(length + 0.05f, 0.6f, WallThickness + 0.7f) },
            MaterialOverride = materials.StoneDark,
            Transform = new Transform3D(xform.Basis, center + Vector3.Up * (WallHeight + 0.3f)),
        });

        // Collision layer 1 with mask 0 makes the wall something others hit, while the body itself
        // scans for nothing.
        var body = new StaticBody3D { Name = "WallBody", CollisionLayer = 1, CollisionMask = 0, Transform = xform };
        // The collision box is centred at 3.25 m, so it covers -0.5 to 7.0 m rather than the
        // visible span.
        body.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new Vector3(length, WallHeight + 1, WallThickness) }, Position = new Vector3(0, WallHeight / 2, 0) });
        root.AddChild(body);
    }

    static void AddLintel(Node3D visuals, TownMaterials materials, Vector3 center, float yaw, float length) {
        // The lintel is 2.2 m tall, centred at 6.7 m, so it covers 5.6 to 7.8 m. No collision body
        // is added, so nothing blocks the gate opening.
        visuals.AddChild(new MeshInstance3D {
            Name = "GateTop",
            Mesh = new BoxMesh { Size = new Vector3(length, WallThickness, WallThickness + 0.6f) },
            MaterialOverride = materials.StoneDark,
            Transform = new Transform3D(new Basis(Vector3.Up, yaw), center + Vector3.Up * (WallHeight + 0.2f)),
        });
    }

    static void AddTower(Node3D root, Node3D visuals, TownMaterials materials, Vector3 center, float radius, float height) {
        // The shaft is one metre taller than height and centred at height / 2 - 0.5, so it runs
        // from -1 to height. The base is 0.2 m wider than the top.
        visuals.AddChild(new MeshInstance3D {
            Name = "Tower",
            Mesh = new CylinderMesh { TopRadius = radius, BottomRadius = radius + 0.2f, Height = height + 1, RadialSegments = SegmentsPerSide, Rings = 1 },
            MaterialOverride = materials.Stone,
            Position = center + Vector3.Up * (height / 2 - 0.5f),
        });
        // A cone of height radius * 1.6, centred radius * 0.8 above the shaft top, so its base
        // rests exactly on the shaft. For a corner tower (radius 3.7) that gives a 5.92 m cone
        // with a 4.6 m base radius.
        visuals.AddChild(new MeshInstance3D {
            Name = "TowerRoof",
            Mesh = new CylinderMesh { TopRadius = 0, BottomRadius = radius + 0.9f, Height = radius * 1.6f, RadialSegments = SegmentsPerSide, Rings = 1 },
            MaterialOverride = materials.Roof,
            Position = center + Vector3.Up * (height + radius * 0.8f),
        });

        var body = new StaticBody3D { Name = "TowerBody", CollisionLayer = 1, CollisionMask = 0, Position = center };
        // The collision cylinder covers 0 to height with the shaft radius; the roof and the wider
        // base are not collidable.
        body.AddChild(new CollisionShape3D { Shape = new CylinderShape3D { Radius = radius, Height = height }, Position = new Vector3(0, height / 2, 0) });
        root.AddChild(body);
    }

    /// <summary>
    /// Stone and StoneDark share one block texture and differ only in tint. The plaster materials
    /// likewise share one texture with three tints.
    /// </summary>
    internal sealed class TownMaterials {
        public StandardMaterial3D Brick { get; }
        public StandardMaterial3D Gravel { get; }
        public StandardMaterial3D Stone { get; }
        public StandardMaterial3D StoneDark { get; }
        public StandardMaterial3D Roof { get; }
        public StandardMaterial3D Door { get; }
        public StandardMaterial3D Window { get; }
        public StandardMaterial3D[] Plasters { get; }

        public TownMaterials(KingdomId kingdom) {
            // A 256 px square with 64 by 32 px bricks gives four bricks across and eight rows.
            var brick = Procedural.Bricks("town_brick", 256, 64, 32,
                new Color(0.74f, 0.50f, 0.38f), new Color(0.62f, 0.42f, 0.34f), new Color(0.36f, 0.32f, 0.30f), 3);
            // The larger 128 by 64 px blocks give two per row.
            var block = Procedural.Bricks("town_block", 256, 128, 64,
                new Color(0.84f, 0.74f, 0.58f), new Color(0.60f, 0.62f, 0.50f), new Color(0.32f, 0.28f, 0.24f), 7);
            var plaster = Procedural.Plaster("town_plaster", 128, 11);
            var roofTiles = Procedural.RoofTiles("town_roof", 128);
            var gravel = Procedural.Gravel("town_gravel", 128, 5);

            Brick = Make(brick, new Color(0.82f, 0.80f, 0.78f), 3.2f);
            Gravel = Make(gravel, new Color(0.68f, 0.60f, 0.50f), 4.0f);
            Stone = Make(block, new Color(0.72f, 0.68f, 0.62f), 4.0f);
            StoneDark = Make(block, new Color(0.52f, 0.47f, 0.42f), 4.0f);
            Roof = Make(roofTiles, RoofColor(kingdom) * 1.12f, 3.0f);
            Plasters = new[] {
                Make(plaster, new Color(0.74f, 0.66f, 0.50f), 4.0f),
                Make(plaster, new Color(0.68f, 0.60f, 0.48f), 4.0f),
                Make(plaster, new Color(0.62f, 0.62f, 0.58f), 4.0f),
            };
            Door = new StandardMaterial3D { AlbedoColor = new Color(0.32f, 0.20f, 0.12f), Roughness = 1 };
            Window = new StandardMaterial3D {
                AlbedoColor = new Color(0.45f, 0.58f, 0.70f),
                Roughness = 0.4f,
                EmissionEnabled = true,
                Emission = new Color(0.9f, 0.75f, 0.45f),
                EmissionEnergyMultiplier = 0.25f,
            };
        }

        /// <summary>
        /// Any kingdom other than Red or Blue falls back to the orange roof.
        /// </summary>
        static Color RoofColor(KingdomId kingdom) => kingdom switch {
            KingdomId.Red => new Color(0.74f, 0.20f, 0.14f),
            KingdomId.Blue => new Color(0.26f, 0.42f, 0.72f),
            _ => new Color(0.82f, 0.38f, 0.20f),
        };

        // Triplanar, so the same brick/stone texture lands on walls and
        // ground without stretching; the tint is applied on top.
        static StandardMaterial3D Make(Texture2D texture, Color tint, float tileMeters) => new StandardMaterial3D {
            AlbedoTexture = texture,
            AlbedoColor = tint,
            Roughness = 1,
            TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic,
            TextureRepeat = true,
            Uv1Triplanar = true,
            Uv1WorldTriplanar = true,
            Uv1Scale = Vector3.One / tileMeters,
        };
    }

    static class Procedural {
        /// <summary>
        /// Unchecked arithmetic lets the multiplications wrap. The low 16 bits of the mixed value
        /// are divided by 65535, giving a value from 0 to 1 inclusive.
        /// </summary>
        static float Hash(int x, int y, int seed) {
            unchecked {
                int h = x * 374761393 + y * 668265263 + seed * int.MaxValue;
                h = (h ^ (int)((uint)h >> 13)) * 1274126177;
                return ((uint)(h ^ (int)((uint)h >> 16)) & 65535) / 65535f;
            }
        }

        /// <summary>
        /// Value noise with smoothstep blending between hashed lattice corners; pixel coordinates
        /// wrap at 256. For example, with cell 8, x = 20 gives fx = 2.5, ax = 2 and tx = 0.5, which
        /// the smoothstep leaves at 0.5.
        /// </summary>
        static float SmoothNoise(int x, int y, int cell, int seed) {
            int cells = 256 / cell;
            float fx = (x % 256) / (float)cell, fy = (y % 256) / (float)cell;
            int ax = (int)fx, ay = (int)fy;
            float tx = fx - ax, ty = fy - ay;
            tx = tx * tx * (3 - 2 * tx);
            ty = ty * ty * (3 - 2 * ty);
            float h00 = Hash(ax % cells, ay % cells, seed);
            float h10 = Hash((ax + 1) % cells, ay % cells, seed);
            float h01 = Hash(ax % cells, (ay + 1) % cells, seed);
            float h11 = Hash((ax + 1) % cells, (ay + 1) % cells, seed);
            return Mathf.Lerp(Mathf.Lerp(h00, h10, tx), Mathf.Lerp(h01, h11, tx), ty);
        }

        static ImageTexture Finish(Image image, string id) {
            // Mipmaps are generated before the texture is created, so the anisotropic mipmap
            // filter set in Make has levels to sample.
            image.GenerateMipmaps();
            var texture = ImageTexture.CreateFromImage(image);
            texture.TakeOverPath("res://procedural/" + id);
            return texture;
        }

        // Running-bond brick: mortar joints (thin dark lines), per-brick colour
        // variation, and micro-shading toward each brick's edges so it reads as
        // slightly curved rather than a flat sticker.
        public static ImageTexture Bricks(string id, int size, int brickWidth, int brickHeight,
            Color baseColor, Color tintColor, Color mortar, int seed) {
            var image = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
            int cols = size / brickWidth;
            for (int y = 0; y < size; y++) {
                int row = y / brickHeight;
                // Odd rows shift by half a brick, which produces the running bond.
                int offsetX = (row % 2 == 0) ? 0 : brickWidth / 2;
                for (int x = 0; x < size; x++) {
                    // Wrapping at size carries a shifted brick onto the left edge, so each row
                    // tiles seamlessly when size is a multiple of brickWidth.
                    int shiftedX = (x + offsetX) % size;
                    int col = shiftedX / brickWidth;
                    int localX = shiftedX % brickWidth;
                    int localY = y % brickHeight;

                    Color c;
                    // The first two pixels of each brick, on its left and top, are mortar, so the
                    // joints are 2 px wide.
                    if (localX < 2 || localY < 2) {
                        c = mortar;
                    } else {
                        // colourPick is constant across one brick and picks where its colour sits
                        // between baseColor and tintColor.
                        float colourPick = Hash(col % cols, row, seed);
                        // Offsetting by column and row gives neighbouring bricks different blotch
                        // patterns.
                        float blotch = SmoothNoise(x + col * 37, y + row * 53, 24, seed + 5);
                        float grain = SmoothNoise(x, y, 8, seed + 9);
                        float tiny = Hash(x, y, seed + 1);
                        // shade ranges from 0.78 up to 0.78 + 0.22 + 0.14 + 0.10 = 1.24.
                        float shade = 0.78f + 0.22f * blotch + 0.14f * grain + 0.10f * tiny;
                        // Mimic a mildly curved brick face: brighter toward the middle, darker at its edges.
                        int edgeDist = Mathf.Min(Mathf.Min(localX, brickWidth - 1 - localX), Mathf.Min(localY, brickHeight - 1 - localY));
                        // Because mortar takes the first two pixels, the darkest brick pixel has
                        // edgeDist 2, which gives 0.72 + 0.28 * 2 / 6 ≈ 0.81.
                        float bevel = edgeDist < 6 ? 0.72f + 0.28f * (edgeDist / 6f) : 1f;
                        // Just below a mortar line the factor is at most 1 + 0.1 * (1 - 2 / 6) ≈
                        // 1.067.
                        if (localY < 6) bevel *= 1f + 0.1f * (1f - localY / 6f); // overhang shade just after a mortar line
                        // About 2.5% of 2 by 2 pixel blocks are darkened to 65%.
                        float soot = Hash(x / 2, y / 2, seed + 21) > 0.975f ? 0.65f : 1f;
                        c = baseColor.Lerp(tintColor, colourPick) * shade * bevel * soot;
                    }

                    // The multiplications above scale alpha as well, so alpha is forced back to
                    // fully opaque.
                    c.A = 1;
                    image.SetPixel(x, y, c);
                }
            }
            return Finish(image, id);
        }

        // Warm off-white plaster with soft uneven shading, so lit walls read
        // as hand-rendered rather than a flat texel grid.
        public static ImageTexture Plaster(string id, int size, int seed) {
            var image = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++) {
                // n stays between 0.86 and 1.0. The texture is grey, and the material tint
                // supplies the colour.
                float n = 0.90f + 0.10f * Hash(x / 2, y / 2, seed) - 0.04f * Hash(x, y, seed + 3);
                image.SetPixel(x, y, new Color(n, n, n, 1));
            }
            return Finish(image, id);
        }

        // Half-overlapping clay roof tiles - alternating rows offset by half a
        // tile, each with a darker edge line - plus a gentle vertical gradient
        // and a slight per-tile colour lift so neighbouring tiles don't read
        // as one flat plane.
        public static ImageTexture RoofTiles(string id, int size) {
            var image = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
            // Tiles are 32 px wide and 16 px tall, giving 4 across and 8 rows in a 128 px texture.
            int tileH = 16, tileW = 32;
            for (int y = 0; y < size; y++) {
                int row = y / tileH;
                for (int x = 0; x < size; x++) {
                    // Odd rows shift by half a tile, 16 px.
                    int shifted = (x + (row % 2) * tileW / 2) % tileW;
                    int localY = y % tileH;
                    // The gradient runs from 0.8 at the top of a tile to about 0.99 at its bottom.
                    float n = 0.8f + 0.2f * (localY / (float)tileH);
                    // A 2 px line at each tile's top and a 1 px line at its left edge are darkened
                    // to 0.45.
                    if (localY < 2 || shifted < 1) n = 0.45f;
                    // The per-tile lift lies between 0.92 and 1.0 and uses a fixed seed of 5.
                    n *= 0.92f + 0.08f * Hash(x / tileW + row * 7, row, 5);
                    image.SetPixel(x, y, new Color(n, n, n, 1));
                }
            }
            return Finish(image, id);
        }

        // Warm sandy mix with occasional pale/dark pebble spots, so the
        // street reads rough-textured, not a smear.
        public static ImageTexture Gravel(string id, int size, int seed) {
            var image = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++) {
                // coarse is constant over 3 by 3 pixel blocks, while pebble varies per pixel.
                float coarse = Hash(x / 3, y / 3, seed);
                float pebble = Hash(x, y, seed + 9);
                float n = 0.62f + 0.22f * coarse + 0.12f * pebble;
                // n ranges from 0.62 to 0.96. Green and blue are scaled down slightly, which warms
                // the grey.
                image.SetPixel(x, y, new Color(n, n * 0.96f, n * 0.88f, 1));
            }
            return Finish(image, id);
        }
    }
}
