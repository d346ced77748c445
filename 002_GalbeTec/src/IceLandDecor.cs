/*
 * Scatters ice-world props from deterministic hash values instead of random state, so the same
 * layout comes back each run. Build fills three prop lists in one candidate loop and sends them to
 * AdventureKit.AddMulti. It then calls BuildSpires, BuildTrees and BuildPonds, each of which runs
 * its own bounded loop on its own hash offsets. Every loop ends at its attempt cap or its target
 * count, whichever comes first, so a restrictive site yields fewer props rather than a longer
 * loop.
 */
using Godot;
using GalbeTec;

public static class IceLandDecor {
    private const float FarRange = 170f;
    private const float SpireRange = 300f;

    public static void Build(Node3D root, Terrain3D terrain) {
        var snowMounds = new System.Collections.Generic.List<Transform3D>();
        var frostBoulders = new System.Collections.Generic.List<Transform3D>();
        var crystals = new System.Collections.Generic.List<Transform3D>();

        // Each crystal cluster counts once, even though it adds three transforms. The loop
        // therefore ends at 330 placed props or after 4000 candidates.
        for (int i = 0; i < 4000 && snowMounds.Count + frostBoulders.Count + crystals.Count / 3 < 330; i++) {
            // Centring the hash on 0.5 and scaling by 460 spreads candidates over ±230 on each
            // axis when the hash lies in 0 to 1.
            float x = (AdventureKit.Hash01(i * 3 + 1) - 0.5f) * 460f;
            float z = (AdventureKit.Hash01(i * 3 + 2) - 0.5f) * 460f;
            if (!IceLandSite.AllowsDecor(x, z)) continue;
            float ground = AdventureKit.Ground(terrain, x, z);
            float roll = AdventureKit.Hash01(i * 3 + 3);
            float yaw = AdventureKit.Hash01(i * 7) * Mathf.Tau;

            // roll splits accepted candidates into about 40% snow mounds, 35% boulders and 25%
            // crystal clusters.
            if (roll < 0.40f) {
                float d = 1.4f + AdventureKit.Hash01(i * 11) * 2.4f;
                // Mounds are squashed unit spheres, 0.45 d high against 1.5 d by 1.2 d across.
                // They are sunk 0.05 into the ground.
                snowMounds.Add(new Transform3D(new Basis(Vector3.Up, yaw) * Basis.FromScale(new Vector3(d * 1.5f, d * 0.45f, d * 1.2f)), new Vector3(x, ground - 0.05f, z)));
            } else if (roll < 0.75f) {
                float d = 0.7f + AdventureKit.Hash01(i * 13) * 1.5f;
                // Raising the centre by 0.2 d leaves 0.6 d of the boulder's 0.8 d half-height
                // below ground.
                frostBoulders.Add(new Transform3D(new Basis(Vector3.Up, yaw) * Basis.FromScale(new Vector3(d * 1.2f, d * 0.8f, d)), new Vector3(x, ground + d * 0.2f, z)));
            } else {
                for (int c = 0; c < 3; c++) {
                    float height = 1.6f + AdventureKit.Hash01(i * 17 + c) * 5.4f;
                    // The three crystals use horizontal axes about 2.1 radians apart and tilt
                    // about them by 0.12, 0.19 or 0.26 radians. Each is also shifted 0.6 along its
                    // own axis from the cluster point.
                    var basis = new Basis(new Vector3(Mathf.Cos(yaw + c * 2.1f), 0f, Mathf.Sin(yaw + c * 2.1f)), 0.12f + c * 0.07f);
                    var horizontal = new Vector3(Mathf.Cos(yaw + c * 2.1f) * 0.6f, 0f, Mathf.Sin(yaw + c * 2.1f) * 0.6f);
                    // The cone spans ±0.5 of its height, so centring it at 0.45 of the height
                    // buries 5% of it.
                    crystals.Add(new Transform3D(basis * Basis.FromScale(new Vector3(0.55f + c * 0.1f, height, 0.55f + c * 0.1f)), new Vector3(x + horizontal.X, ground + height * 0.45f, z + horizontal.Z)));
                }
            }
        }

        AdventureKit.AddMulti(root, "SnowMounds",
            new SphereMesh { Radius = 1, Height = 2, RadialSegments = 8, Rings = 4 },
            AdventureKit.Plain(new Color(0.93f, 0.96f, 1.00f)), snowMounds, FarRange);
        AdventureKit.AddMulti(root, "FrostBoulders",
            new SphereMesh { Radius = 1, Height = 2, RadialSegments = 6, Rings = 4 },
            AdventureKit.Stone(new Color(0.55f, 0.62f, 0.72f), 0.20f), frostBoulders, FarRange);
        AdventureKit.AddMulti(root, "IceCrystals",
            new CylinderMesh { TopRadius = 0, BottomRadius = 0.5f, Height = 1, RadialSegments = 5, Rings = 1 },
            new StandardMaterial3D { AlbedoColor = new Color(0.6f, 0.85f, 1f), Roughness = 0.15f, EmissionEnabled = true,
                                     Emission = new Color(0.2f, 0.45f, 0.7f), EmissionEnergyMultiplier = 0.6f },
            crystals, FarRange);

        BuildSpires(root);
        BuildTrees(root, terrain);
        BuildPonds(root, terrain);
    }

    private static void BuildTrees(Node3D root, Terrain3D terrain) {
        var transforms = new System.Collections.Generic.List<Transform3D>();
        for (int i = 0; i < 3000 && transforms.Count < 90; i++) {
            float x = (AdventureKit.Hash01(i * 5 + 900) - 0.5f) * 460f;
            float z = (AdventureKit.Hash01(i * 5 + 901) - 0.5f) * 460f;
            // A tree needs AllowsDecor, a LandDistance of at least 14 and at least 5 of clearance
            // from the path.
            if (!IceLandSite.AllowsDecor(x, z) || IceLandSite.LandDistance(x, z) < 14f || MapShape.DistanceToPath(x, z) < 5f) continue;
            float scale = 0.9f + AdventureKit.Hash01(i * 5 + 902) * 0.8f;
            transforms.Add(new Transform3D(
                new Basis(Vector3.Up, AdventureKit.Hash01(i * 5 + 903) * Mathf.Tau).Scaled(Vector3.One * scale),
                new Vector3(x, AdventureKit.Ground(terrain, x, z) - 0.1f, z)));
        }
        StylizedScatter.PlaceModels(root, "Tree01", transforms, FarRange, new Color(0.82f, 0.9f, 0.92f));
    }

    private static void BuildPonds(Node3D root, Terrain3D terrain) {
        var transforms = new System.Collections.Generic.List<Transform3D>();
        for (int i = 0; i < 2000 && transforms.Count < 16; i++) {
            float x = (AdventureKit.Hash01(i * 5 + 700) - 0.5f) * 460f;
            float z = (AdventureKit.Hash01(i * 5 + 701) - 0.5f) * 460f;
            // The radius is drawn before the checks because the path clearance below grows with
            // it: a pond of radius 5 must be 9 from the path.
            float radius = 3f + AdventureKit.Hash01(i * 5 + 702) * 3.5f;
            if (!IceLandSite.AllowsDecor(x, z) || IceLandSite.LandDistance(x, z) < 16f) continue;
            // The flatness test samples IceLandSite.Height directly and rejects slopes above 0.12.
            if (AdventureMaps.Slope(IceLandSite.Height, x, z) > 0.12f) continue;
            if (MapShape.DistanceToPath(x, z) < radius + 4f) continue;
            // Ponds are ellipses 0.75 as deep as they are wide. The 0.06-high disc is not scaled
            // in Y, and centred 0.06 up it floats between 0.03 and 0.09 above the ground.
            transforms.Add(new Transform3D(Basis.FromScale(new Vector3(radius, 1f, radius * 0.75f)),
                new Vector3(x, AdventureKit.Ground(terrain, x, z) + 0.06f, z)));
        }
        AdventureKit.AddMulti(root, "FrozenPonds",
            new CylinderMesh { TopRadius = 1, BottomRadius = 1, Height = 0.06f, RadialSegments = 14, Rings = 1 },
            new StandardMaterial3D { AlbedoColor = new Color(0.55f, 0.8f, 0.95f), Roughness = 0.05f, Metallic = 0.2f },
            transforms, FarRange);
    }

    private static void BuildSpires(Node3D root) {
        var transforms = new System.Collections.Generic.List<Transform3D>();
        for (int i = 0; i < 1200 && transforms.Count < 46; i++) {
            float x = (AdventureKit.Hash01(i * 5 + 100) - 0.5f) * 470f;
            float z = (AdventureKit.Hash01(i * 5 + 101) - 0.5f) * 470f;
            // Spires go only where LandDistance is -14 or lower and at least 10 from any bridge.
            // They ignore the terrain and share a fixed base.
            if (IceLandSite.LandDistance(x, z) > -14f || IceLandSite.BridgeDistance(x, z, out _) < 10f) continue;
            float radius = 4f + AdventureKit.Hash01(i * 5 + 102) * 8f;
            float height = 12f + AdventureKit.Hash01(i * 5 + 103) * 26f;
            // With height h centred at -1.6 + h/2 - 1, every spire's base sits at -2.6 and its tip
            // at h - 2.6.
            transforms.Add(new Transform3D(new Basis(Vector3.Up, AdventureKit.Hash01(i) * Mathf.Tau) * Basis.FromScale(new Vector3(radius, height, radius)),
                new Vector3(x, -1.6f + height * 0.5f - 1f, z)));
        }
        // Spires use the larger 300 range where the other props use 170.
        AdventureKit.AddMulti(root, "IceSpires",
            new CylinderMesh { TopRadius = 0, BottomRadius = 1, Height = 1, RadialSegments = 6, Rings = 1 },
            new StandardMaterial3D { AlbedoColor = new Color(0.78f, 0.9f, 1f), Roughness = 0.25f }, transforms, SpireRange);
    }
}
