/*
 * Turns each entry of IceLandSite.Bridges into instanced geometry and collision boxes. Build cuts
 * every bridge's horizontal span into equal pieces and collects transforms into six lists, one per
 * part kind. It hands each list to AdventureKit.AddMulti with a unit mesh only after every bridge
 * is done, so all sizes live in the transform scales. Collision boxes go straight under the given
 * solids body.
 */
using Godot;

public static class IceLandBridges {
    private const float FarRange = 190f;
    private const float PieceLength = 2f;

    public static void Build(Node3D root, StaticBody3D solids) {
        var woodDecks = new System.Collections.Generic.List<Transform3D>();
        var woodPosts = new System.Collections.Generic.List<Transform3D>();
        var woodRails = new System.Collections.Generic.List<Transform3D>();
        var iceDecks = new System.Collections.Generic.List<Transform3D>();
        var iceWalls = new System.Collections.Generic.List<Transform3D>();
        var icePillars = new System.Collections.Generic.List<Transform3D>();

        float deckWidth = 7.8f;

        foreach (var bridge in IceLandSite.Bridges) {
            // A bridge counts as ice when either end is island 4 or island 11. That flag picks the
            // target lists, the deck thickness and the railing style for all of its parts.
            var ice = bridge.IslandA == 4 || bridge.IslandB == 4 || bridge.IslandA == 11 || bridge.IslandB == 11;
            var a = new Vector2(bridge.A.X, bridge.A.Z);
            var b = new Vector2(bridge.B.X, bridge.B.Z);
            float dist = a.DistanceTo(b);
            // dir is the unit heading in the XZ plane. side is dir turned a quarter turn and
            // pushes railings out to either deck edge.
            var dir = (b - a) / dist;
            var side = new Vector2(-dir.Y, dir.X);
            float dh = bridge.HeightB - bridge.HeightA;
            // tilt includes the height change from A to B, so the deck basis pitches with the
            // slope.
            var tilt = new Vector3(dir.X * dist, dh, dir.Y * dist).Normalized();
            // Pieces are at most 2 long: a 9-unit span gives CeilToInt(4.5) = 5 pieces of 1.8
            // each. Max keeps at least one piece on a very short span.
            int pieces = Mathf.Max(1, Mathf.CeilToInt(dist / PieceLength));
            float pieceLength = dist / pieces;   // snap to exactly touch both islands
            float thickness = ice ? 0.8f : 0.28f;

            // LookingAt aims the basis's -Z along tilt, so each unit box's Z scale becomes its
            // length along the bridge.
            var basis = Basis.LookingAt(tilt, Vector3.Up); // deck plane follows the slope
            for (int i = 0; i < pieces; i++) {
                // t samples the middle of each piece: with 5 pieces the centres sit at 0.1, 0.3 …
                // 0.9 of the span.
                float t = (i + 0.5f) / pieces;
                var centre = a + dir * (t * dist);
                float surface = bridge.HeightA + dh * t + 0.1f;

                // Every piece is overlapped.
                var deckSize = new Vector3(deckWidth, thickness, pieceLength * 1.03f);
                (ice ? iceDecks : woodDecks).Add(new Transform3D(basis * Basis.FromScale(deckSize),
                    new Vector3(centre.X, surface - thickness * 0.5f, centre.Y)));
                // The collision box is always 0.5 thick and centred 0.25 below the surface, so its
                // top meets the walking height for both deck kinds. Its basis carries no scale
                // because BoxShape3D takes the size itself.
                solids.AddChild(new CollisionShape3D {
                    Shape = new BoxShape3D { Size = new Vector3(deckWidth, 0.5f, pieceLength * 1.03f) },
                    Transform = new Transform3D(basis, new Vector3(centre.X, surface - 0.25f, centre.Y))
                });

                // Wood uses separate posts and handrails, so the deck is clearly open underneath.
                for (int s = -1; s <= 1; s += 2) {
                    // Railings sit 3.8 out from the centre line on each side, which is half the
                    // 7.8 width minus 0.1.
                    var rail = centre + side * s * (deckWidth * 0.5f - 0.1f);
                    if (ice) {
                        // Ice walls run the full piece length and are 1 tall, centred 0.4 up. They
                        // span from 0.1 below the surface to 0.9 above it.
                        iceWalls.Add(new Transform3D(basis * Basis.FromScale(new Vector3(0.45f, 1f, pieceLength * 1.03f)),
                            new Vector3(rail.X, surface + 0.4f, rail.Y)));
                    } else if (i % 2 == 0) {
                        // Wood posts go only on even pieces, and their unrotated basis keeps them
                        // upright on sloped decks. Being 1.3 tall and centred 0.55 up, they reach
                        // from 0.1 below the surface to 1.2 above it.
                        woodPosts.Add(new Transform3D(Basis.FromScale(new Vector3(0.16f, 1.3f, 0.16f)),
                            new Vector3(rail.X, surface + 0.55f, rail.Y)));
                    }
                }

                // Pillars go under pieces 1, 5, 9 and so on, and only where LandDistance at the
                // piece centre is negative.
                if (ice && i % 4 == 1) {
                    float depth = IceLandSite.LandDistance(centre.X, centre.Y);
                    if (depth < 0f) {
                        // Each pillar's base is at -1.8. Its top lands 0.2 below the deck
                        // underside: -1.6 + h/2 - 0.2 + h/2 works out to surface - thickness -
                        // 0.2.
                        float pillarHeight = surface - thickness + 1.6f;
                        icePillars.Add(new Transform3D(Basis.FromScale(new Vector3(1.3f, pillarHeight, 1.3f)),
                            new Vector3(centre.X, -1.6f + pillarHeight * 0.5f - 0.2f, centre.Y)));
                    }
                }
            }

            // Wood bridges get one continuous rail per side. It is stretched over the full
            // horizontal distance and set 1.15 above the mean of the two end heights.
            if (!ice) {
                for (int s = -1; s <= 1; s += 2) {
                    var aPost = a + side * s * (deckWidth * 0.5f - 0.1f);
                    var bPost = b + side * s * (deckWidth * 0.5f - 0.1f);
                    var mid = new Vector3((aPost.X + bPost.X) * 0.5f, (bridge.HeightA + bridge.HeightB) * 0.5f + 1.15f, (aPost.Y + bPost.Y) * 0.5f);
                    woodRails.Add(new Transform3D(basis * Basis.FromScale(new Vector3(0.12f, 0.12f, dist)), mid));
                }
            }
        }

        // The wood deck material also serves the rails, and one ice material covers decks, walls
        // and pillars.
        var woodDeckMaterial = AdventureKit.Plain(new Color(0.50f, 0.40f, 0.31f));
        var iceDeckMaterial = new StandardMaterial3D {
            AlbedoColor = new Color(0.72f, 0.87f, 0.97f), Roughness = 0.2f, Metallic = 0.05f,
        };
        AdventureKit.AddMulti(root, "BridgeWoodDeck", new BoxMesh { Size = Vector3.One }, woodDeckMaterial, woodDecks, FarRange);
        AdventureKit.AddMulti(root, "BridgeWoodPosts", new BoxMesh { Size = Vector3.One }, AdventureKit.Plain(new Color(0.34f, 0.26f, 0.20f)), woodPosts, FarRange);
        AdventureKit.AddMulti(root, "BridgeWoodRails", new BoxMesh { Size = Vector3.One }, woodDeckMaterial, woodRails, FarRange);
        AdventureKit.AddMulti(root, "BridgeIceDeck", new BoxMesh { Size = Vector3.One }, iceDeckMaterial, iceDecks, FarRange);
        AdventureKit.AddMulti(root, "BridgeIceWalls", new BoxMesh { Size = Vector3.One }, iceDeckMaterial, iceWalls, FarRange);
        // The pillar cylinder has radius 0.5 and height 1, so a 1.3 scale gives a 0.65 radius and
        // the Y scale equals pillarHeight.
        AdventureKit.AddMulti(root, "BridgeIcePillars", new CylinderMesh { TopRadius = 0.5f, BottomRadius = 0.5f, Height = 1, RadialSegments = 7, Rings = 1 }, iceDeckMaterial, icePillars, FarRange);
    }
}
