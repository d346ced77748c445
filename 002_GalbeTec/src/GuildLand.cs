/*
 * Builds the guild land scenery for one kingdom under a single "GuildLand" node. Create walks the
 * plots, bridges and center from GuildLandSite, and the helpers add transforms to five shared
 * lists instead of creating nodes. AddMulti runs only after all of those lists are filled, and it
 * turns each list into one MultiMeshInstance3D, so poles, cloths, stones, planks and rails are
 * each drawn as one batch. Labels, the center pedestal, mast and pennant, and the grove models are
 * added as separate nodes. Hash01 supplies repeatable jitter, so the same plot number gives the
 * same layout every time.
 */
using Godot;

/// <summary>Das Zunftland: Grundstücke mit Fahnenmast, Wimpel in der Farbe des Königreichs und einem Ring aus unbehauenen Steinen. Die Mittelfläche trägt einen hohen Wimpelmast. Bohlen und Geländer der Brücken folgen dem tatsächlichen Bogen des Decks.</summary>
public static class GuildLand
{
    /// <summary>
    /// Distance at which plot labels stop being drawn; the center label uses 70 instead.
    /// </summary>
    private const float LabelRange = 45f;
    /// <summary>
    /// Stones per plot ring; before jitter, the slots are 360/16 = 22.5 degrees apart.
    /// </summary>
    private const int RingStones = 16;

    public static void Create(Node parent, GalbeTec.Terrain3D terrain, KingdomId kingdom)
    {
        var root = new Node3D { Name = "GuildLand" };
        parent.AddChild(root);
        // The kingdom color tints both the plot cloths and the center pennant.
        Color heraldic = GameData.GetKingdom(kingdom).Color;
        var poles = new System.Collections.Generic.List<Transform3D>();
        var cloths = new System.Collections.Generic.List<Transform3D>();
        var stones = new System.Collections.Generic.List<Transform3D>();
        var planks = new System.Collections.Generic.List<Transform3D>();
        var rails = new System.Collections.Generic.List<Transform3D>();

        // AddPlot and AddCenter both add to stones, so plot rings and the center circle share one
        // MultiMesh.
        foreach (GuildPlot plot in GuildLandSite.Plots(kingdom)) AddPlot(root, terrain, plot, poles, cloths, stones);
        foreach (GuildLandBridge bridge in GuildLandSite.Bridges(kingdom)) AddBridge(bridge, planks, rails);
        (float cx, float cz) = GuildLandSite.Center(kingdom);
        AddCenter(root, terrain, cx, cz, heraldic, stones);
        AddGroves(root, terrain, kingdom);

        var dark = new StandardMaterial3D { AlbedoColor = new Color(0.42f, 0.30f, 0.20f), Roughness = 1f };
        // Unshaded with culling disabled, so the flat cloth quads show the full kingdom color from
        // both sides.
        var cloth = new StandardMaterial3D { AlbedoColor = heraldic, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, CullMode = BaseMaterial3D.CullModeEnum.Disabled };
        // AlbedoColor multiplies the texture, and channels above 1 brighten it.
        var timber = new StandardMaterial3D { AlbedoTexture = GD.Load<Texture2D>("res://assets/terrain/stylized_dirt_alb_ht.png"), AlbedoColor = new Color(0.95f, 0.72f, 0.50f), Uv1Triplanar = true, Uv1Scale = new Vector3(0.6f, 0.6f, 0.6f), Roughness = 1f };
        var stone = new StandardMaterial3D { AlbedoTexture = GD.Load<Texture2D>("res://assets/terrain/stylized_rock_alb_ht.png"), AlbedoColor = new Color(1.1f, 1.05f, 0.95f), Uv1Triplanar = true, Uv1Scale = new Vector3(0.4f, 0.4f, 0.4f), Roughness = 1f };
        // Every batch mesh has unit size, so each instance basis carries the real dimensions;
        // AddFlag stretches the 1-tall pole to the flag height.
        AddMulti(root, "PlotPoles", new CylinderMesh { TopRadius = 0.06f, BottomRadius = 0.08f, Height = 1f, RadialSegments = 6, Rings = 1 }, dark, poles);
        AddMulti(root, "PlotFlags", new QuadMesh { Size = Vector2.One }, cloth, cloths);
        AddMulti(root, "PlotStones", new BoxMesh { Size = Vector3.One }, stone, stones);
        AddMulti(root, "BridgePlanks", new BoxMesh { Size = Vector3.One }, timber, planks);
        AddMulti(root, "BridgeRails", new BoxMesh { Size = Vector3.One }, dark, rails);
    }

    /// <summary>Pfahl, Wimpel, ein Ring aus Steinen und ein Schild mit der Nummer des Grundstücks.</summary>
    private static void AddPlot(Node3D root, GalbeTec.Terrain3D terrain, GuildPlot plot, System.Collections.Generic.List<Transform3D> poles, System.Collections.Generic.List<Transform3D> cloths, System.Collections.Generic.List<Transform3D> stones)
    {
        // The ground height at the plot center anchors both the flag and the label.
        float ground = Ground(terrain, plot.X, plot.Z);
        // Multiplying by 7 gives the flag yaw its own hash input, separate from the stone rolls
        // that use ×31 and ×53.
        float rotation = Hash01(plot.Number * 7) * Mathf.Tau;
        AddFlag(new Vector3(plot.X, ground, plot.Z), rotation, 4.2f, new Vector2(1.5f, 0.95f), poles, cloths);

        for (int slot = 0; slot < RingStones; slot++)
        {
            // Even spacing plus up to 0.12 rad of jitter; slot 4 of 16 lands between 1.571 and
            // 1.691 rad.
            float angle = slot * Mathf.Tau / RingStones + Hash01(plot.Number * 31 + slot) * 0.12f;
            float x = plot.X + Mathf.Cos(angle) * plot.Radius;
            float z = plot.Z + Mathf.Sin(angle) * plot.Radius;
            // The base size is scaled by 0.8 to 1.3; a roll of 0.5 gives 1.05 and a stone of about
            // 0.58 × 0.34 × 0.47.
            var size = new Vector3(0.55f, 0.32f, 0.45f) * (0.8f + Hash01(plot.Number * 53 + slot) * 0.5f);
            // The scale is applied in the stone's own axes, and the stone is then turned to its
            // ring angle plus up to 0.6 rad.
            var basis = new Basis(Vector3.Up, angle + Hash01(slot + plot.Number) * 0.6f) * Basis.FromScale(size);
            // Each stone samples the ground at its own position; lifting its center by 0.3 of its
            // height leaves the lower 0.2 of the unit box below ground.
            stones.Add(new Transform3D(basis, new Vector3(x, Ground(terrain, x, z) + size.Y * 0.3f, z)));
        }

        // The label floats 4.9 above ground, 0.8 above the 4.2 flag; the translated text takes the
        // plot number as its format argument.
        root.AddChild(new Label3D
        {
            Name = $"PlotLabel{plot.Number}",
            Text = string.Format(TKeys.Tr("GUILDLAND_PLOT"), plot.Number),
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            FontSize = 40,
            PixelSize = 0.01f,
            OutlineSize = 10,
            Modulate = new Color(1.0f, 0.95f, 0.80f, 1f),
            Position = new Vector3(plot.X, ground + 4.9f, plot.Z),
            VisibilityRangeEnd = LabelRange
        });
    }

    /// <summary>Ein Pfahl und ein Tuch, das seitlich an dessen Spitze hängt.</summary>
    private static void AddFlag(Vector3 foot, float yaw, float height, Vector2 size, System.Collections.Generic.List<Transform3D> poles, System.Collections.Generic.List<Transform3D> cloths)
    {
        // The unit-height cylinder is stretched to the flag height and centered at height/2 − 0.1,
        // so a 4.2 pole spans from 0.1 below the foot to 4.1 above it.
        poles.Add(new Transform3D(Basis.Identity.Scaled(new Vector3(1f, height, 1f)), foot + Vector3.Up * (height * 0.5f - 0.1f)));
        // Horizontal direction from the pole toward the cloth; a yaw of 0 points along +X.
        var forward = new Vector3(Mathf.Cos(yaw), 0, Mathf.Sin(yaw));
        // Rotating by −yaw about Up maps the quad's width axis (+X) onto forward, so the cloth
        // extends away from the pole.
        var basis = new Basis(Vector3.Up, -yaw) * Basis.FromScale(new Vector3(size.X, size.Y, 1f));
        // The cloth's top edge is at height − 0.1, level with the pole top, and its inner edge
        // sits 0.06 from the pole axis; a 1.5 × 0.95 cloth on a 4.2 pole is centered 3.625 up and
        // 0.81 out.
        cloths.Add(new Transform3D(basis, foot + Vector3.Up * (height - size.Y * 0.5f - 0.1f) + forward * (size.X * 0.5f + 0.06f)));
    }

    /// <summary>Der Mittelplatz: hoher Wimpelmast über einem Steinsockel, umgeben von einem Steinkreis und beschriftet.</summary>
    private static void AddCenter(Node3D root, GalbeTec.Terrain3D terrain, float x, float z, Color color, System.Collections.Generic.List<Transform3D> stones)
    {
        float ground = Ground(terrain, x, z);
        // The 0.6-tall pedestal is centered 0.15 above ground, so it reaches from 0.15 below
        // ground to 0.45 above.
        var pedestal = new MeshInstance3D
        {
            Name = "CenterPedestal",
            Mesh = new CylinderMesh { TopRadius = 2.6f, BottomRadius = 3.0f, Height = 0.6f, RadialSegments = 20, Rings = 1 },
            Position = new Vector3(x, ground + 0.15f, z),
            MaterialOverride = new StandardMaterial3D { AlbedoTexture = GD.Load<Texture2D>("res://assets/terrain/stylized_rock_alb_ht.png"), AlbedoColor = new Color(1.25f, 1.18f, 1.05f), Uv1Triplanar = true, Uv1Scale = new Vector3(0.35f, 0.35f, 0.35f) }
        };
        root.AddChild(pedestal);
        // The 9-tall mast is centered at 4.9 and spans 0.4 to 9.4 above ground, so its foot starts
        // inside the pedestal.
        var mast = new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = 0.12f, BottomRadius = 0.16f, Height = 9f, RadialSegments = 8, Rings = 1 }, Position = new Vector3(x, ground + 4.9f, z), MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.36f, 0.26f, 0.18f) } };
        root.AddChild(mast);
        // The 3.2-tall pennant spans 5.8 to 9.0, just under the mast top. Its 1.7 width is
        // centered 0.95 off the mast, which leaves its inner edge 0.1 from the mast axis.
        var pennant = new MeshInstance3D { Mesh = new QuadMesh { Size = new Vector2(1.7f, 3.2f) }, Position = new Vector3(x + 0.95f, ground + 7.4f, z), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, MaterialOverride = new StandardMaterial3D { AlbedoColor = color, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, CullMode = BaseMaterial3D.CullModeEnum.Disabled } };
        root.AddChild(pennant);
        // 24 stones at radius 13, 15 degrees apart with no jitter; GuildLandGround.PlotEdge and
        // MapColor use the same 13 to mark the center area.
        for (int i = 0; i < 24; i++)
        {
            float angle = i * Mathf.Tau / 24f;
            float sx = x + Mathf.Cos(angle) * 13f;
            float sz = z + Mathf.Sin(angle) * 13f;
            var size = new Vector3(0.7f, 0.4f, 0.5f);
            stones.Add(new Transform3D(new Basis(Vector3.Up, angle) * Basis.FromScale(size), new Vector3(sx, Ground(terrain, sx, sz) + 0.12f, sz)));
        }
        // Sits 0.8 above the mast top and stays visible out to 70, farther than the plot labels.
        root.AddChild(new Label3D
        {
            Name = "CenterLabel",
            Text = TKeys.Tr("GUILDLAND_CENTER"),
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            FontSize = 52,
            PixelSize = 0.01f,
            OutlineSize = 12,
            Modulate = new Color(1.0f, 0.9f, 0.6f, 1f),
            Position = new Vector3(x, ground + 10.2f, z),
            VisibilityRangeEnd = 70f
        });
    }

    /// <summary>Bohlen liegen quer zum Weg und folgen der Neigung des Decks; an beiden Seiten stehen Pfosten mit Handläufen dazwischen.</summary>
    private static void AddBridge(GuildLandBridge bridge, System.Collections.Generic.List<Transform3D> planks, System.Collections.Generic.List<Transform3D> rails)
    {
        // Horizontal vector perpendicular to the bridge direction: for direction (1, 0, 0) it is
        // (0, 0, −1).
        Vector3 side = new Vector3(bridge.DirZ, 0, -bridge.DirX);
        // Planks overhang the deck half-width by 0.4 on each side.
        float width = bridge.HalfWidth * 2f + 0.8f;
        // Planks are laid every 0.75 from end to end, which gives 17 planks for a HalfLength of 6.
        for (float distance = -bridge.HalfLength; distance <= bridge.HalfLength; distance += 0.75f)
        {
            float top = GuildLandSite.DeckHeight(bridge, distance);
            // Slope is a central difference of the deck height over ±0.4, so each plank tilts with
            // the arch.
            float slope = (GuildLandSite.DeckHeight(bridge, distance + 0.4f) - GuildLandSite.DeckHeight(bridge, distance - 0.4f)) / 0.8f;
            var along = new Vector3(bridge.DirX, slope, bridge.DirZ).Normalized();
            // along × side gives the plank's up axis, tilted with the deck; for along (1, 0, 0)
            // and side (0, 0, −1) it is (0, 1, 0).
            var across = along.Cross(side).Normalized();
            // The basis columns scale the unit box to the full width across the path, 0.14 thick
            // and 0.68 along it, which leaves 0.07 gaps at the 0.75 spacing.
            var basis = new Basis(side * width, across * 0.14f, along * 0.68f);
            var center = new Vector3(bridge.X + bridge.DirX * distance, top + 0.02f, bridge.Z + bridge.DirZ * distance);
            planks.Add(new Transform3D(basis, center));
        }

        // Geländer an beiden Seiten, ebenfalls der Neigung folgend.
        foreach (float side2 in new[] { -1f, 1f })
        {
            // Posts stand 0.3 outside the deck edge on each side.
            Vector3 offset = side * side2 * (bridge.HalfWidth + 0.3f);
            // Posts come every 3 from one end, and the 0.01 tolerance admits a post just past
            // HalfLength; a HalfLength of 6 gives posts at −6, −3, 0, 3 and 6.
            for (float distance = -bridge.HalfLength; distance <= bridge.HalfLength + 0.01f; distance += 3f)
            {
                float ground = GuildLandSite.DeckHeight(bridge, distance);
                Vector3 foot = new Vector3(bridge.X + bridge.DirX * distance, ground, bridge.Z + bridge.DirZ * distance) + offset;
                // The unit box becomes a 1.15-tall post centered 0.57 up, reaching from the deck
                // to about 1.15.
                rails.Add(new Transform3D(Basis.Identity.Scaled(new Vector3(0.16f, 1.15f, 0.16f)), foot + Vector3.Up * 0.57f));
                // A rail is added only when a next post exists, so each side has one rail fewer
                // than posts: four in the example above.
                if (distance + 3f <= bridge.HalfLength + 0.01f)
                {
                    float nextGround = GuildLandSite.DeckHeight(bridge, distance + 3f);
                    // Rail ends sit 1.05 up on each post and follow the deck height at both posts,
                    // so the rails slope with the arch.
                    Vector3 head = foot + Vector3.Up * 1.05f;
                    Vector3 nextHead = new Vector3(bridge.X + bridge.DirX * (distance + 3f), nextGround + 1.05f, bridge.Z + bridge.DirZ * (distance + 3f)) + offset;
                    var along = (nextHead - head).Normalized();
                    var across = along.Cross(side).Normalized();
                    // The box is 0.1 square and stretched to the post distance plus 0.1, so it
                    // overlaps both posts slightly; it is centered midway between the two heads.
                    var basis = new Basis(side * 0.1f, across * 0.1f, along * (head.DistanceTo(nextHead) + 0.1f));
                    rails.Add(new Transform3D(basis, (head + nextHead) * 0.5f));
                }
            }
        }
    }

    /// <summary>Bis zu vier Bäume um jedes Grundstück, abseits der Wege und mit Abstand zueinander; bei den Frauen Felsen statt Bäumen.</summary>
    private static void AddGroves(Node3D root, GalbeTec.Terrain3D terrain, KingdomId kingdom)
    {
        // The Red kingdom gets rocks instead of trees, with smaller scales and a different model.
        bool stone = kingdom == KingdomId.Red;
        // Spots accepted so far across all plots, used to keep each new spot at least 6 away from
        // earlier ones.
        var spots = new System.Collections.Generic.List<Vector2>();
        var transforms = new System.Collections.Generic.List<Transform3D>();
        foreach (GuildPlot plot in GuildLandSite.Plots(kingdom))
        {
            for (int variant = 0; variant < 4; variant++)
            {
                // Each variant owns one quarter of the circle: variant 2 with a roll of 0.5 gives
                // 2.5 × 90° = 225°.
                float angle = (variant + Hash01(plot.Number * 97 + variant * 13)) * Mathf.Tau / 4f;
                // Candidates lie 26 to 33 from the plot center.
                float distance = 26f + Hash01(plot.Number * 97 + variant * 13 + 5) * 7f;
                var spot = new Vector2(plot.X + Mathf.Cos(angle) * distance, plot.Z + Mathf.Sin(angle) * distance);
                // A candidate is skipped if it is within 9 of a path or 6 of an accepted spot, or
                // if GuildLandSite disallows plants there; at most four survive per plot.
                var clear = GuildLandSite.PathDistance(kingdom, spot.X, spot.Y) < 9f || spots.Exists(other => other.DistanceTo(spot) < 6f);
                if (clear || !GuildLandSite.AllowsPlants(kingdom, spot.X, spot.Y)) continue;
                spots.Add(spot);
                // From the same roll, rocks scale 0.25 to 0.55 and trees 0.50 to 0.80.
                float scale = stone ? 0.25f + Hash01(plot.Number * 97 + variant * 13 + 9) * 0.30f : 0.50f + Hash01(plot.Number * 97 + variant * 13 + 9) * 0.30f;
                var basis = new Basis(Vector3.Up, Hash01(plot.Number * 97 + variant * 13 + 11) * Mathf.Tau).Scaled(Vector3.One * scale);
                // Each model is sunk by 0.3 of its scale, so its base sits in the ground.
                transforms.Add(new Transform3D(basis, new Vector3(spot.X, Ground(terrain, spot.X, spot.Y) - 0.3f * scale, spot.Y)));
            }
        }
        var holder = new Node3D { Name = "Groves" };
        root.AddChild(holder);
        // The Groves node is created, and the list passed on, even when no spot was accepted.
        StylizedScatter.PlaceModels(holder, stone ? "Rock01" : "Tree01", transforms, stone ? 150f : 190f);
    }

    private static float Ground(GalbeTec.Terrain3D terrain, float x, float z) => TerrainBuilder.HeightAt(terrain, new Vector3(x, 0, z));

    /// <summary>Deterministischer Streuwert zwischen 0 und 1.</summary>
    private static float Hash01(int value)
    {
        // unchecked lets the multiplications wrap instead of throwing in a checked build.
        unchecked
        {
            // >>> is a logical shift, so high bits fold down without sign extension.
            int h = (value * -1640531535) ^ (value * -1640531535 >>> 15);
            h *= -2048144777;
            h ^= h >>> 13;
            // Keeps the low 16 bits and divides by 65535, so results run from 0 to 1 inclusive in
            // 65536 steps.
            return (h & 0xFFFF) / 65535f;
        }
    }

    private static void AddMulti(Node3D root, string name, Mesh mesh, Material material, System.Collections.Generic.List<Transform3D> transforms)
    {
        // An empty list creates no node, so a kingdom without bridges gets no plank or rail batch.
        if (transforms.Count == 0) return;
        // The initializer sets the format before InstanceCount, since Godot does not allow
        // changing the format once instances exist.
        var multi = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, Mesh = mesh, InstanceCount = transforms.Count };
        for (int i = 0; i < transforms.Count; i++) multi.SetInstanceTransform(i, transforms[i]);
        // The material override applies to every instance in the batch, and the batches cast no
        // shadows.
        root.AddChild(new MultiMeshInstance3D { Name = name, Multimesh = multi, MaterialOverride = material, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
    }
}
