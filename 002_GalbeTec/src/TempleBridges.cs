/*
 * Places the stone and hanging bridges between the temple islands, plus the fisher house, the
 * hermit and the island fences, all with collision. Create is the entry point. AddBridge fits each
 * model between two deck points and collects its triangles relative to the model's position. The
 * stone bridge turns them straight into a concave shape. The hanging bridge passes them to
 * AddWalkway, which reduces them to a smoothed height profile built from convex slabs and side
 * walls. Two environment switches add timed debug output along the hanging bridge.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using GalbeTec;

/// <summary>
/// Brücken zwischen den Tempelinseln: die Modelle werden skaliert und
/// geneigt eingesetzt, die Kollisionsform entsteht aus ihren eigenen
/// Dreiecken.
/// </summary>
public static class TempleBridges
{
    private const string StoneModel = "res://assets/buildings/steinbruecke.glb";
    private const string HangingModel = "res://assets/buildings/haengebruecke.glb";
    private const string FisherHouseModel = "res://assets/buildings/fischerhaus.glb";
    /// <summary>
    /// Length of a bridge model along its local X axis in model units; AddBridge divides each
    /// span's 3D length by it to get the X scale.
    /// </summary>
    private const float ModelLength = 0.9526f;

    /// <summary>Legt Stein- und Hängebrücke, das Fischerhaus, den Eremiten
    /// und die Inselzäune an. Das Brückenmodell ist 0,9526 Einheiten lang.
    /// </summary>
    public static void Create(Node3D root, Terrain3D terrain)
    {
        // Both ends share one height, so the stone bridge gets no pitch; -0.0699 is its deck
        // height in model units and 29.39324 its cross scale.
        const float stoneDeckY = 11.6f;
        Vector2 s1 = TempleLayout.Bridge1Start, e1 = TempleLayout.Bridge1End;
        AddBridge(root, StoneModel,
            new Vector3(s1.X, stoneDeckY, s1.Y), new Vector3(e1.X, stoneDeckY, e1.Y),
            -0.0699f, 29.39324f);
        // The hanging bridge falls from 11.3 to 2.0, so AddBridge tilts it; the half-width 1.7
        // sends it down the walkway path instead of triangle collision.
        const float chainDeckY = 11.3f, endDeckY = 2.0f;
        Vector2 s2 = TempleLayout.Bridge2Start, e2 = TempleLayout.Bridge2End;

        AddBridge(root, HangingModel,
            new Vector3(s2.X, chainDeckY, s2.Y), new Vector3(e2.X, endDeckY, e2.Y),
            -0.007f, 22f, 1.7f);
        AddFisherHouse(root, terrain);
        // Both debug switches work only on the hanging bridge's endpoints s2 and e2.
        if (DebugEnv.Get("OBVERIO_BRIDGEWALK") == "1")
        {
            WalkTest(root, s2, e2);
        }
        if (DebugEnv.Get("OBVERIO_BRIDGEPROBE") == "1")
        {
            ProbeDeck(root, s2, e2);
        }

        // Der Eremit sitzt auf der Klosterinsel in Blickweite der Brücke.
        Vector2 hermitPos = TempleLayout.Island2Center + TempleLayout.Direction * 1.5f;
        // The hermit stands 1.5 units from the monastery island's center along
        // TempleLayout.Direction; Atan2(X, Y) turns that direction into a yaw angle.
        Npc.Create(root, terrain, new Vector3(hermitPos.X, 0f, hermitPos.Y),
            Mathf.Atan2(TempleLayout.Direction.X, TempleLayout.Direction.Y),
            NpcKind.Elder, DialogWindow.NpcNameKey(NpcKind.Elder), new Color("5fc0d6"));
        // AddFence puts cosine on X and sine on Z, so Atan2(Y, X) gives the fence angle pointing
        // along TempleLayout.Direction; the second island opens at the opposite angle.
        float facing = Mathf.Atan2(TempleLayout.Direction.Y, TempleLayout.Direction.X);
        // Opening degrees count to either side of the angle, so (Pi, 32°) clears 64° of the ring.
        AddFence(root, MapShape.TempleIsland, 7.65f, 12f,
            (Mathf.Pi, 32f), (facing, 30f));
        AddFence(root, TempleLayout.Island2Center, 6.65f, 2.4f,
            (facing + Mathf.Pi, 36f));
    }

    /// <summary>Testlauf über die Brücke: nach einer Sekunde läuft der
    /// Spieler geradeaus, jede halbe Sekunde werden Position und erste
    /// Kollision ausgegeben.
    /// </summary>
    private static void WalkTest(Node3D root, Vector2 a, Vector2 b)
    {
        // Along and side project the player's offset onto the unit direction a→b and onto its
        // perpendicular (-dy, dx), giving distance travelled and distance from the center line.
        float length = (b - a).Length();
        float elapsed = 0f;
        // Elapsed lives in the closure and counts 0.5 s poll ticks from the moment the key is
        // pressed, not from scene start.
        root.GetTree().CreateTimer(1.0f).Timeout += () =>
        {
            Input.ActionPress("move_forward");
            Timer poll = new Timer { WaitTime = 0.5f, Autostart = true };
            root.AddChild(poll);
            poll.Timeout += () =>
            {
                elapsed += 0.5f;
                if (Player.Current == null)
                {
                    return;
                }
                Vector3 p = Player.Current.GlobalPosition;
                Vector2 fromStart = new Vector2(p.X - a.X, p.Z - a.Y);
                float along = fromStart.Dot((b - a) / length);
                float side = fromStart.Dot(new Vector2(-(b - a).Y, (b - a).X) / length);
                // Only the first slide collision of the last move is printed; "-" means none.
                KinematicCollision3D col = Player.Current.GetSlideCollisionCount() > 0
                    ? Player.Current.GetSlideCollision(0) : null;
                string hit = col == null ? "-" :
                    (col.GetCollider(0) as Node).Name +
                    $" n=({col.GetNormal(0).X:0.00},{col.GetNormal(0).Y:0.00},{col.GetNormal(0).Z:0.00})" +
                    $" at y={col.GetPosition(0).Y:0.00}";
                GD.Print($"[WALK] t={elapsed,4:0.0} d={along,6:0.0} side={side,5:0.0} y={p.Y,6:0.00} {hit}");
            };
        };
    }

    /// <summary>Test des Brückenbodens: vertikale Strahlen auf der
    /// Brückenmitte liefern den Boden, Sprünge zwischen aufeinanderfolgenden
    /// Werten zeigen Stufen. Läuft eine Sekunde nach dem Start.
    /// </summary>
    private static void ProbeDeck(Node3D root, Vector2 a, Vector2 b)
    {
        root.GetTree().CreateTimer(1.0f).Timeout += () =>
        {
            PhysicsDirectSpaceState3D space = root.GetWorld3D().DirectSpaceState;
            float length = (b - a).Length();
            float prev = float.NaN;
            // Samples run from 4 units before the start to 5 past the end in 0.5 steps, so the
            // ground at both ends is included.
            for (float d = -4f; d <= length + 5f; d += 0.5f)
            {
                Vector2 p = a + (b - a) / length * d;
                Godot.Collections.Dictionary hit = space.IntersectRay(
                    PhysicsRayQueryParameters3D.Create(new Vector3(p.X, 40f, p.Y), new Vector3(p.X, -5f, p.Y)));
                float y = hit.Count > 0 ? ((Vector3)hit["position"]).Y : float.NaN;
                // A miss gives y = NaN; the first sample, or one after a miss, prints step 0
                // because prev is NaN.
                GD.Print($"[BRIDGE] d={d,5:0.0} y={y,6:0.00} step={(float.IsNaN(prev) ? 0f : y - prev),5:0.00}");
                prev = y;
            }
        };
    }

    /// <summary>Das Fischerhaus am Rand der Tempelinsel; die Front zeigt zur
    /// Inselmitte.
    /// </summary>
    private static void AddFisherHouse(Node3D root, Terrain3D terrain)
    {
        // -78° in the XZ plane with cosine on X and sine on Z; the house sits 3.9 units out from
        // the island center, and the negated direction turns it back inward.
        Vector2 north = new Vector2(
            Mathf.Cos(Mathf.DegToRad(-78f)), Mathf.Sin(Mathf.DegToRad(-78f)));
        Vector2 pos = MapShape.TempleIsland + north * 3.9f;
        float facing = Mathf.Atan2(-north.X, -north.Y);
        TownLandmarks.PlaceModel(root, terrain, FisherHouseModel,
            new Vector3(pos.X, 0f, pos.Y), facing, 0.068f, true);
    }

    /// <summary>
    /// Stretches a model between start and end: X scale is the 3D span over ModelLength, Y and Z
    /// use crossScale, and endDeckY is the deck height in model units. A positive walkwayHalfWidth
    /// hands the triangles to AddWalkway instead of building a concave shape.
    /// </summary>
    private static void AddBridge(Node3D root, string path, Vector3 start, Vector3 end,
        float endDeckY, float crossScale, float walkwayHalfWidth = 0f)
    {
        PackedScene scene = GD.Load<PackedScene>(path);
        // A missing model only warns, so the scene still builds without that bridge.
        if (scene == null)
        {
            GD.PushWarning("Brücke nicht gefunden: " + path);
            return;
        }
        Vector3 delta = end - start;
        float flat = new Vector2(delta.X, delta.Z).Length();
        Vector3 cell = new Vector3(
            delta.Length() / ModelLength, crossScale, crossScale);
        // Pitch around Back (+Z) by Atan2(dy, flat) acts first and lifts local X toward +Y; yaw
        // around Up by Atan2(-dz, dx) then turns it onto the horizontal direction, so the model's
        // length axis follows start→end.
        Basis basis =
            new Basis(Vector3.Up, Mathf.Atan2(-delta.Z, delta.X)) *
            new Basis(Vector3.Back, Mathf.Atan2(delta.Y, flat));
        // Subtracting the rotated, scaled deck height puts the deck rather than the model origin
        // on the line; the stone bridge's -0.0699 × 29.39324 lifts the model about 2.05 units.
        Vector3 position = (start + end) / 2 -
            basis * new Vector3(0f, endDeckY * crossScale, 0f);
        Node3D instance = scene.Instantiate<Node3D>();
        instance.Name = "Bridge_" + Path.GetFileNameWithoutExtension(path);
        root.AddChild(instance);
        // Scale comes before rotation, so cell stretches the model along its own axes.
        instance.Transform = new Transform3D(basis * Basis.FromScale(cell), position);

        // Alle Meshes im Modellraum skalieren und danach drehen, damit die
        // Kollisionsform ohne Skalierung auskommt.
        List<Vector3> faces = new List<Vector3>();
        foreach (MeshInstance3D mesh in instance.FindChildren("*", "MeshInstance3D", true, false))
        {
            Transform3D relative = Transform3D.Identity;
            // Multiplies parent transforms upward to get the mesh's transform relative to the
            // instance; the walk stops at the instance or at the first parent that is not a
            // Node3D.
            for (Node3D node = mesh; node != null && node != instance; node = node.GetParent() as Node3D)
            {
                relative = node.Transform * relative;
            }
            foreach (Vector3 vertex in mesh.Mesh.GetFaces())
            {
                // Each point is scaled per axis by cell, then rotated, so vertices end up relative
                // to position; GetFaces yields three vertices per triangle, which AddWalkway
                // relies on.
                faces.Add(basis * (relative * vertex * cell));
            }
        }
        if (walkwayHalfWidth > 0f)
        {
            AddWalkway(root, faces, position, start, end, walkwayHalfWidth);
            return;
        }
        StaticBody3D body = new StaticBody3D { Name = "BridgeBody" };
        // Layer 1 with mask 0 lets other bodies collide with this one while it scans nothing;
        // every body built here uses this pair.
        body.CollisionLayer = 1;
        body.CollisionMask = 0;
        body.Position = position;
        // Back faces collide too, so the winding of the model's triangles does not matter for this
        // shape.
        body.AddChild(new CollisionShape3D
        {
            Shape = new ConcavePolygonShape3D { Data = faces.ToArray(), BackfaceCollision = true },
        });
        root.AddChild(body);
    }

    /// <summary>Die Hängebrücke bekommt statt ihrer Dreiecke einen geglätteten
    /// Laufsteg aus konvexen Platten, dazu seitliche Wände an beiden Rändern
    /// und eine Anlaufplatte vor dem Start.
    /// </summary>
    private static void AddWalkway(Node3D root, List<Vector3> faces, Vector3 bodyPosition,
        Vector3 start, Vector3 end, float halfWidth)
    {
        // Along and across are horizontal unit vectors, with across being along turned by 90°; all
        // stations lie on this line every 0.5 units.
        Vector2 along = new Vector2(end.X - start.X, end.Z - start.Z);
        float length = along.Length();
        along /= length;
        Vector2 across = new Vector2(-along.Y, along.X);

        // Bodenhöhe je fünfzig Zentimeter: Median der Ecken nach oben
        // zeigender Dreiecke im Streifen um die Brückenmitte.
        int count = Mathf.CeilToInt(length / 0.5f) + 1;
        // Bins cover 0 to at least length: a length of 10.2 gives ceil(20.4) + 1 = 22 bins, the
        // last at 10.5.
        float[] height = new float[count];
        List<float>[] bins = new List<float>[count];
        for (int face = 0; face + 2 < faces.Count; face += 3)
        {
            // Faces are relative to bodyPosition; adding it puts them in the same space as start
            // and end.
            Vector3 p0 = faces[face] + bodyPosition;
            Vector3 p1 = faces[face + 1] + bodyPosition;
            Vector3 p2 = faces[face + 2] + bodyPosition;
            Vector3 edge = p1 - p0;
            Vector3 normalRaw = edge.Cross(p2 - p0);
            if (normalRaw.LengthSquared() < 1e-8f)
            {
                continue;
            }
            Vector3 normal = normalRaw.Normalized();
            // Only triangles whose normal, in this winding, lies within about 26° of straight up
            // count as floor; steeper or downward faces drop out.
            if (normal.Y < 0.9f)
            {
                continue;
            }
            foreach (Vector3 p in new[] { p0, p1, p2 })
            {
                Vector2 rel = new Vector2(p.X - start.X, p.Z - start.Z);
                float d = rel.Dot(along);
                // Only vertices within 0.2 of the ends and 1.2 of the center line are sampled, a
                // strip narrower than the walkway.
                if (d < -0.2f || d > length + 0.2f || Mathf.Abs(rel.Dot(across)) > 1.2f)
                {
                    continue;
                }
                // Rounding picks the nearest station: d = 1.3 goes to bin 3, at 1.5.
                int bin = Mathf.Clamp(Mathf.RoundToInt(d / 0.5f), 0, count - 1);
                (bins[bin] ??= new List<float>()).Add(p.Y);
            }
        }
        if (DebugEnv.Get("OBVERIO_BRIDGEPROBE") == "1")
        {
            for (int i = 0; i < count; i++)
            {
                if (bins[i] != null && bins[i].Count > 0)
                {
                    GD.Print($"[MAXH] bin {i} n={bins[i].Count} min={bins[i].Min():0.00} max={bins[i].Max():0.00}");
                }
            }
        }
        for (int bin = 0; bin < count; bin++)
        {
            List<float> heights = bins[bin];
            if (heights != null && heights.Count > 0)
            {
                heights.Sort();
                // Count / 2 takes the middle value, or the upper one for an even count: {1, 2, 3,
                // 4} gives 3.
                height[bin] = heights[heights.Count / 2];
            }
            else
            {
                // NegativeInfinity marks an empty bin for the fill pass below.
                height[bin] = float.NegativeInfinity;
            }
        }
        for (int bin = 0; bin < count; bin++)
        {
            if (!float.IsNegativeInfinity(height[bin]))
            {
                continue;
            }
            // Bins filled earlier in this loop count as neighbors, which keeps gaps linear: 10 at
            // bin 2 and 13 at bin 5 give 11 and 12 in bins 3 and 4.
            int left = bin - 1;
            while (left >= 0 && float.IsNegativeInfinity(height[left])) left--;
            int right = bin + 1;
            while (right < count && float.IsNegativeInfinity(height[right])) right++;
            if (left >= 0 && right < count)
            {
                height[bin] = Mathf.Lerp(height[left], height[right],
                    (bin - left) / (float)(right - left));
            }
            else
            {
                // At an end the nearest value is copied; with no filled bin at all the walkway
                // lies at start.Y.
                height[bin] = left >= 0 ? height[left] : right < count ? height[right] : start.Y;
            }
        }

        // Lauffläche: höchster Nachbarwert, höchstens zehn Zentimeter über
        // der Geraden zwischen Start und Ende.
        float[] surface = new float[count];
        for (int bin = 0; bin < count; bin++)
        {
            // Taking the highest of a bin and its two neighbors fills one-bin dips.
            surface[bin] = Mathf.Max(height[bin],
                Mathf.Max(height[Mathf.Max(bin - 1, 0)],
                    height[Mathf.Min(bin + 1, count - 1)]));
            // Target is the straight line from start.Y to end.Y; t is clamped because the last bin
            // can lie past length.
            float target = Mathf.Lerp(start.Y, end.Y,
                Mathf.Clamp(bin * 0.5f / length, 0f, 1f));
            // With start 11.3 and end 2.0, the midpoint target is 6.65, so the surface there stays
            // between 5.9 (6.65 - 0.05 - 0.7) and 6.75.
            surface[bin] = Mathf.Min(surface[bin], target + 0.1f);
            // Nicht tiefer als der Durchhang der Brücke.
            surface[bin] = Mathf.Max(surface[bin],
                target - 0.05f -
                0.7f * Mathf.Sin(Mathf.Pi * Mathf.Clamp(bin * 0.5f / length, 0f, 1f)));
        }
        // The first bin is pinned 5 cm below start.Y whatever the mesh says, and the run-up plate
        // reads the same value.
        surface[0] = start.Y - 0.05f;

        // Höchstens dreißig Zentimeter Stufe zwischen Nachbarn.
        for (int pass = 0; pass < 3; pass++)
        {
            // Passes only raise values: forward from the start, then backward from the end, so
            // afterwards no neighbor lies more than 0.3 below the other.
            for (int bin = 1; bin < count; bin++)
            {
                surface[bin] = Mathf.Max(surface[bin], surface[bin - 1] - 0.3f);
            }
            for (int bin = count - 2; bin >= 0; bin--)
            {
                surface[bin] = Mathf.Max(surface[bin], surface[bin + 1] - 0.3f);
            }
        }
        if (DebugEnv.Get("OBVERIO_BRIDGEPROBE") == "1")
        {
            GD.Print("[WALKWAY] start=" + start.Y + " end=" + end.Y + " h=" +
                string.Join(" ", System.Linq.Enumerable.Select(surface, v => v.ToString("0.00"))));
        }

        // The body stays at root's origin, so every point below is given directly in the space of
        // start and end.
        StaticBody3D body = new StaticBody3D { Name = "BridgeWalkway" };
        body.CollisionLayer = 1;
        body.CollisionMask = 0;

        // Anlaufplatte, drei Meter vor dem Start auf Starthöhe.
        {
            // The plate spans from 3 units before start to start at full width, top at surface[0]
            // + 0.02 (start.Y - 0.03) and bottom 0.4 below surface[0]; eight points give a convex
            // box.
            List<Vector3> walkwayPoints = new List<Vector3>();
            foreach (float hang in new[] { -3f, 0f })
            {
                float[] widths = new[] { -halfWidth, halfWidth };
                foreach (float width in widths)
                {
                    Vector2 xz = new Vector2(start.X, start.Z) +
                        along * hang + across * width;
                    walkwayPoints.Add(new Vector3(xz.X, surface[0] + 0.02f, xz.Y));
                    walkwayPoints.Add(new Vector3(xz.X, surface[0] - 0.4f, xz.Y));
                }
            }
            body.AddChild(new CollisionShape3D
            {
                Shape = new ConvexPolygonShape3D { Points = walkwayPoints.ToArray() },
            });
        }
        // Each slab joins stations pi and pi + 1 with eight corners, and neighbors share an edge
        // at the same height, so the floor has no steps. Since count - 1 = ceil(length / 0.5),
        // dStep stays below length and the clamped last slab never has zero length.
        for (int pi = 0; pi + 1 < count; pi++)
        {
            float dStep = Mathf.Min(pi * 0.5f, length);
            float dStep1 = Mathf.Min((pi + 1) * 0.5f, length);
            List<Vector3> slab = new List<Vector3>();
            foreach (var station in new[] {
                (Along: dStep, H: surface[pi]),
                (Along: dStep1, H: surface[pi + 1]) })
            {
                float[] widths = new[] { -halfWidth, halfWidth };
                foreach (float width in widths)
                {
                    Vector2 xz = new Vector2(start.X, start.Z) +
                        along * station.Along + across * width;
                    slab.Add(new Vector3(xz.X, station.H + 0.02f, xz.Y));
                    slab.Add(new Vector3(xz.X, station.H - 0.4f, xz.Y));
                }
            }
            body.AddChild(new CollisionShape3D
            {
                Shape = new ConvexPolygonShape3D { Points = slab.ToArray() },
            });
            // Seitliche Wände an beiden Rändern des Stegs, 35 cm breit.
            foreach (float side in new[] { -1f, 1f })
            {
                List<Vector3> rail = new List<Vector3>();
                foreach (var station in new[] {
                    (Along: dStep, H: surface[pi]),
                    (Along: dStep1, H: surface[pi + 1]) })
                {
                    // Each wall reaches outward from the walkway edge and rises from 0.6 below to
                    // 2.0 above the local surface, following the slope of its segment.
                    float[] reach = new[] { halfWidth, halfWidth + 0.35f };
                    foreach (float r in reach)
                    {
                        Vector2 xz = new Vector2(start.X, start.Z) +
                            along * station.Along + across * (side * r);
                        rail.Add(new Vector3(xz.X, station.H - 0.6f, xz.Y));
                        rail.Add(new Vector3(xz.X, station.H + 2.0f, xz.Y));
                    }
                }
                body.AddChild(new CollisionShape3D
                {
                    Shape = new ConvexPolygonShape3D { Points = rail.ToArray() },
                });
            }
        }
        root.AddChild(body);
    }

    /// <summary>Zaun um eine Insel, an den angegebenen Winkeln offen.
    /// Box-Kollisionsformen sind konvex; der Kreis nähert sich mit 40 Stücken.
    /// </summary>
    private static void AddFence(Node3D root, Vector2 center, float radius, float topHeight,
        params (float Angle, float OpeningDegrees)[] openings)
    {
        const int segments = 40;
        // Chord is the straight edge of one section: radius 7.65 gives 2 × 7.65 × sin(π/40) ≈
        // 1.20, and each box is 0.2 wider to close the corners.
        float chord = 2f * radius * Mathf.Sin(Mathf.Pi / segments);
        for (int i = 0; i < segments; i++)
        {
            float angle = (i + 0.5f) / segments * Mathf.Tau;
            bool blocked = false;
            foreach ((float a, float d) in openings)
            {
                // A segment drops out when its center is nearer the opening angle than the given
                // degrees; centers lie 9° apart at 4.5°, 13.5° and so on, so (Pi, 32°) removes
                // four on each side.
                blocked = blocked || Mathf.Abs(Mathf.AngleDifference(angle, a)) < Mathf.DegToRad(d);
            }
            if (blocked)
            {
                continue;
            }
            // This yaw turns the box's 0.5 thickness toward the center and its length along the
            // tangent.
            Basis basis = new Basis(Vector3.Up,
                Mathf.Atan2(-Mathf.Cos(angle), -Mathf.Sin(angle)));
            // The box is 10 high and centered at topHeight - 1, so it spans topHeight - 6 to
            // topHeight + 4; for the temple island that is 6 to 16.
            Vector3 position = new Vector3(
                center.X + Mathf.Cos(angle) * radius, topHeight - 1f,
                center.Y + Mathf.Sin(angle) * radius);
            StaticBody3D body = new StaticBody3D { Name = "IslandFence" };
            body.CollisionLayer = 1;
            body.CollisionMask = 0;
            body.Transform = new Transform3D(basis, position);
            body.AddChild(new CollisionShape3D
            {
                Shape = new BoxShape3D { Size = new Vector3(chord + 0.2f, 10f, 0.5f) }
            });
            root.AddChild(body);
        }
    }
}
