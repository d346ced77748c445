/*
 * Builds the orc valley scenery under one node: plank bridges with railings over the river, and
 * camps with a fire, tents and a ring of stakes. Each builder only gathers transforms into lists.
 * Each list then becomes one shared AdventureKit.AddMulti mesh with a unit box or cylinder, scaled
 * by each transform and hidden beyond FarRange. Site data comes from OrcValleySite, and ground
 * heights from the terrain. The tents also get collision through the shared OrcSolids body.
 */
using System;
using System.Collections.Generic;
using Godot;
using GalbeTec;

/// <summary>
/// Das Orklager im Tal: Brücken über den Fluss, Lager mit Feuer, Zelten und Pflöcken
/// und das Tempeltor (<see cref="TempleGate"/>).
/// </summary>
public static class OrcValley
{
    /// <summary>Sichtbarkeitsreichweite der Sammel-Meshes.</summary>
    private const float FarRange = 170f;

    /// <summary>
    /// Baut Brücken, Lager und das Tempeltor unter einem eigenen Knoten.
    /// </summary>
    public static void Create(Node3D parent, Terrain3D terrain)
    {
        Node3D root = new Node3D { Name = "OrcValley" };
        parent.AddChild(root);
        // The one static body for the camps' collision shapes, passed to every AddTent call.
        StaticBody3D solids = AdventureKit.Solids(root, "OrcSolids");
        BuildBridges(root, terrain);
        BuildCamps(root, solids, terrain);
        TempleGate.Create(root, terrain, 4);
    }

    /// <summary>
    /// Brücken: Bretter quer über den Fluss, zu beiden Seiten Pfosten mit Geländerlatten.
    /// </summary>
    private static void BuildBridges(Node3D root, Terrain3D terrain)
    {
        List<Transform3D> planks = new List<Transform3D>();
        List<Transform3D> posts = new List<Transform3D>();
        List<Transform3D> rails = new List<Transform3D>();
        // Runs across all bridges, so every plank gets its own hash and sag value.
        int driven = 0;
        foreach (var ((bx, bz), (ex, ez)) in OrcValleySite.Bridges)
        {
            // Beide Enden um zwei Schritt verlängert.
            var ((ox, oz), (tx, tz)) = OrcValleySite.Extend((bx, bz), (ex, ez), 2f);
            Vector2 from = new Vector2(ox, oz);
            Vector2 to = new Vector2(tx, tz);
            Vector2 axis = (to - from).Normalized();
            // The perpendicular of the bridge axis in the ground plane, used to offset the
            // railings to either side.
            Vector2 side = new Vector2(-axis.Y, axis.X);
            float length = from.DistanceTo(to);
            float span = 5.8f;
            // Bretter alle 0,62 Schritt quer zum Weg, leicht unterschiedlich lang.
            for (float along = 0.3f; along < length; along += 0.62f)
            {
                driven++;
                Vector2 at = from + axis * along;
                float top = AdventureKit.Ground(terrain, at.X, at.Y) + 0.07f;
                // Hash01 gives values from about -0.025 to 0.025 here. Times 4, this changes plank
                // length by up to about 0.1.
                float sag = (AdventureKit.Hash01(driven) - 0.5f) * 0.05f;
                planks.Add(AdventureKit.Along(new Vector3(at.X, top, at.Y), axis, new Vector3(span + sag * 4f, 0.12f, 0.52f)));
            }
            // Beide Geländer: Pfosten etwa alle 3,5 Schritt, dazwischen eine Latte.
            foreach (float handSign in new[] { -1f, 1f })
            {
                Vector2 rail = side * handSign * (span * 0.5f - 0.1f);
                // Rounds to whole spans of about 3.5 steps, with at least one. Example: length 10
                // gives round(2.86) = 3 spans of 3.33 steps, so four posts per side.
                int postSpans = Mathf.Max(1, Mathf.RoundToInt(length / 3.5f));
                float step = length / postSpans;
                Vector3 prev = Vector3.Zero;
                for (int i = 0; i <= postSpans; i++)
                {
                    Vector2 post = from + axis * (i * step) + rail;
                    Vector2 deck = from + axis * (i * step);
                    // Height is taken on the bridge centerline, not at the post, so both railings
                    // follow the deck.
                    float deckTop = AdventureKit.Ground(terrain, deck.X, deck.Y);
                    // A 1.3-high box centered 0.55 above the deck runs from 0.1 below it up to 1.2
                    // above it.
                    posts.Add(new Transform3D(Basis.Identity.Scaled(new Vector3(0.14f, 1.3f, 0.14f)), new Vector3(post.X, deckTop + 0.55f, post.Y)));
                    Vector3 top = new Vector3(post.X, deckTop + 1.05f, post.Y);
                    if (i > 0)
                    {
                        Vector3 middle = (prev + top) * 0.5f;
                        Vector3 along = top - prev;
                        // LookingAt turns the box's local Z along the line between the two post
                        // tops. Scaling Z by that distance makes the unit box reach from one top
                        // to the other.
                        Basis bar = Basis.LookingAt(along.Normalized(), Vector3.Up) * Basis.FromScale(new Vector3(0.1f, 0.1f, along.Length()));
                        rails.Add(new Transform3D(bar, middle));
                    }
                    prev = top;
                }
            }
        }
        StandardMaterial3D woodFresh = AdventureKit.Plain(new Color(0.42f, 0.30f, 0.19f));
        AdventureKit.AddMulti(root, "BridgePlanks", new BoxMesh { Size = Vector3.One }, woodFresh, planks, FarRange);
        AdventureKit.AddMulti(root, "BridgePosts", new BoxMesh { Size = Vector3.One }, AdventureKit.Plain(new Color(0.32f, 0.23f, 0.15f)), posts, FarRange);
        AdventureKit.AddMulti(root, "BridgeRails", new BoxMesh { Size = Vector3.One }, woodFresh, rails, FarRange);
    }

    /// <summary>Lager: Feuer in der Mitte, Zelte im Ring darum, Pflöcke außen herum.</summary>
    private static void BuildCamps(Node3D root, StaticBody3D solids, Terrain3D terrain)
    {
        List<Transform3D> tent = new List<Transform3D>();
        List<Transform3D> pole = new List<Transform3D>();
        List<Transform3D> stake = new List<Transform3D>();
        int fires = 0;
        int posts = 0;
        foreach (AdventureSpot post in OrcValleySite.SpawnSpots)
        {
            if (post.Kind != "camp")
            {
                continue;
            }
            posts++;
            Vector3 center = new Vector3(post.X, AdventureKit.Ground(terrain, post.X, post.Z), post.Z);
            // The third argument is true only for the first three camps. fires counts 0, 1 and 2
            // before the test fails.
            AdventureKit.AddCampfire(root, center, fires++ < 3);
            // Drei bis vier Zelte im Ring um das Feuer.
            int tents = 3 + (int)(AdventureKit.Hash01(posts) * 2f);
            for (int i = 0; i < tents; i++)
            {
                // Tents are evenly spaced around the fire, and the whole ring is turned by up to 2
                // radians per camp.
                float angle = i * (float)(Math.PI * 2.0 / tents) + AdventureKit.Hash01(posts * 3) * 2f;
                float tx = post.X + Mathf.Cos(angle) * (post.Radius - 0.5f);
                float tz = post.Z + Mathf.Sin(angle) * (post.Radius - 0.5f);
                AdventureKit.AddTent(root, solids, new Vector3(tx, AdventureKit.Ground(terrain, tx, tz), tz),
                    1.5f + AdventureKit.Hash01(posts * 7 + i) * 0.5f, default, tent, pole);
            }
            // Ein Ring aus schräg stehenden Pflöcken um das Lager, mit einer Lücke.
            float gapAngle = AdventureKit.Hash01(posts * 11) * (float)(Math.PI * 2.0);
            // At 34 stakes the step is about 0.185 radians. Skipping angles within 0.9 radians of
            // gapAngle leaves an opening about 1.8 radians wide.
            for (int i = 0; i < 34; i++)
            {
                float angle = i * (float)(Math.PI * 2.0 / 34);
                if (Mathf.Abs(Mathf.AngleDifference(angle, gapAngle)) < 0.9f)
                {
                    continue;
                }
                float dist = post.Radius + 3f;
                float ox = post.X + Mathf.Cos(angle) * dist;
                float oz = post.Z + Mathf.Sin(angle) * dist;
                // Leaves out stakes where OrcValleySite.LandDistance is below 3.
                if (OrcValleySite.LandDistance(ox, oz) < 3f)
                {
                    continue;
                }
                float length = 1.6f + AdventureKit.Hash01(posts * 13 + i) * 0.7f;
                // Turns the stake 0.18 radians about the ring's tangent, so it leans along the
                // line through the camp center.
                Basis basis = new Basis(new Vector3(-Mathf.Sin(angle), 0, Mathf.Cos(angle)), 0.18f);
                // Lifting the center by 0.45 of the length sinks about a twentieth of the stake
                // into the ground. Example: a 2.0-long stake is centered 0.9 above the ground.
                stake.Add(new Transform3D(basis * Basis.FromScale(new Vector3(0.18f, length, 0.18f)), new Vector3(ox, AdventureKit.Ground(terrain, ox, oz) + length * 0.45f, oz)));
            }
        }
        // A cylinder with top radius 0 is a cone. Tents are seven-sided unit cones scaled by
        // AddTent's transforms.
        AdventureKit.AddMulti(root, "Tents", new CylinderMesh { TopRadius = 0, BottomRadius = 1f, Height = 1f, RadialSegments = 7, Rings = 1 },
            AdventureKit.Plain(new Color(0.48f, 0.36f, 0.24f)), tent, FarRange); // gegerbte Planen
        AdventureKit.AddMulti(root, "TentPoles", new CylinderMesh { TopRadius = 1f, BottomRadius = 1f, Height = 1f, RadialSegments = 5, Rings = 1 },
            AdventureKit.Plain(new Color(0.30f, 0.22f, 0.14f)), pole, FarRange);
        AdventureKit.AddMulti(root, "Stakes", new CylinderMesh { TopRadius = 0, BottomRadius = 1f, Height = 1f, RadialSegments = 5, Rings = 1 },
            AdventureKit.Plain(new Color(0.36f, 0.27f, 0.17f)), stake, FarRange);
    }
}
