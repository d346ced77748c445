/*
 * Builds a roofless rock cave from stretched spheres, boxes and braziers. Visible pieces hang
 * under the rotated root and collision shapes go into one shared static body, so the whole cave
 * turns with yaw. All rock uses one material that is made on first use.
 */
using Godot;

public static class DesertCave
{
    // Alle Maße der Höhle werden mit diesem Faktor verkleinert.
    private const float Scale = 0.72f;
    /// <summary>
    /// RockMaterial fills this on first use and then hands back the same instance for every rock,
    /// the brazier bowls and the portal.
    /// </summary>
    private static StandardMaterial3D _rock;
    // Der Stein dieser Höhle, für Teile, die aus demselben Fels stehen sollen.
    internal static StandardMaterial3D Rock() => RockMaterial();

    public static Node3D Create(Vector3 position, float yaw, int portalIndex)
    {
        var root = new Node3D { Name = "DesertCave", Position = position, Rotation = new Vector3(0f, yaw, 0f) };
        // Layer 1 makes the cave solid for others; with mask 0 the body itself detects nothing.
        var body = new StaticBody3D { Name = "CaveBody", CollisionLayer = 1, CollisionMask = 0 };
        root.AddChild(body);

        // Felsen: Bögen und Mauern, kein Dach.
        AddRock(root, body, new Vector3(0f, 5f, -10.8f), new Vector3(9f, 7f, 6f));
        AddRock(root, body, new Vector3(-8.8f, 3.2f, -4f), new Vector3(5f, 4.6f, 5f));
        AddRock(root, body, new Vector3(8.8f, 3.8f, -4.5f), new Vector3(5.5f, 5.6f, 5f));
        AddWalls(root, body);
        DesertCavePortal.Add(root, body, Rock(), portalIndex);
        // Feuerbecken am Eingang.
        AddBrazier(root, new Vector3(-4.9f, 0f, 3.2f));
        AddBrazier(root, new Vector3(4.9f, 0f, 3.2f));
        return root;
    }

    // Felswände aus Einzelfelsen, dazu unsichtbare Kollisionswände entlang des Umrisses.
    private static void AddWalls(Node3D root, StaticBody3D body)
    {
        // The fixed seed keeps the walls the same every time. The order of the draws decides which
        // rock gets which size, so an extra draw changes all later rocks.
        var rng = new RandomNumberGenerator { Seed = 4242 };
        // Zwei Felsreihen im Bogen um die Höhle.
        for (int i = -5; i <= 5; i++)
        {
            // Steps of 0.27 rad along an ellipse with half-axes 11.5 and 8, moved 1.5 toward +z;
            // these wall rocks are not multiplied by Scale. Example i = 2: x = sin(0.54)·11.5 ≈
            // 5.9, z ≈ −5.4. Steps −1, 0 and 1 give |x| ≤ 3.1 and are skipped, which leaves 16
            // rocks.
            float along = i * 0.27f;
            float x = Mathf.Sin(along) * 11.5f;
            float z = -Mathf.Cos(along) * 8f + 1.5f;
            if (Mathf.Abs(x) < 5f)
                continue;   // der Durchgang im Bogen
            AddWallRock(root, body, new Vector3(x, 0f, z), rng.RandfRange(2.6f, 3.6f), rng.RandfRange(2.8f, 4.6f));
            AddWallRock(root, body, new Vector3(x * 1.12f + rng.RandfRange(-0.8f, 0.8f), 0f, z - 2.2f),
                rng.RandfRange(2.2f, 3.2f), rng.RandfRange(3.5f, 5.6f));
        }

        // Umriss der Höhle für die Kollisionswände.
        var outline = new Vector2[]
        {
            new(-12.5f, 1.0f), new(-11.5f, -4.5f), new(-7.5f, -8.5f), new(0, -10f), new(7.5f, -8.5f),
            new(11.5f, -4.5f), new(12.5f, 1.0f),
        };
        // Seven points give six segments. Each box is 1.2 longer than its segment so that
        // neighbours overlap at the corners: (0,−10)→(7.5,−8.5) is about 7.65 long and gets an
        // 8.85 box, 12 high with its centre at 4.
        for (int i = 0; i < outline.Length - 1; i++)
        {
            var a = outline[i];
            var b = outline[i + 1];
            var mid = (a + b) / 2f;
            // The angle is negated because a positive turn about Y swings local X toward −Z; this
            // way the box's long side follows d.
            var d = b - a;
            // nur Kollision, ohne sichtbares Gegenstück
            body.AddChild(new CollisionShape3D
            {
                Shape = new BoxShape3D { Size = new Vector3(d.Length() + 1.2f, 12f, 1.6f) },
                Position = new Vector3(mid.X, 4f, mid.Y),
                Rotation = new Vector3(0f, -Mathf.Atan2(d.Y, d.X), 0f),
            });
        }
        // Felsreihe an der Rückseite
        for (int i = -3; i <= 3; i++)
            AddWallRock(root, body, new Vector3(i * 3.4f + rng.RandfRange(-0.6f, 0.6f), 0f, -9f + rng.RandfRange(-0.8f, 0.8f)),
                rng.RandfRange(2.4f, 3.2f), rng.RandfRange(4f, 6.2f));
    }

    // Ein gestauchter Fels, leicht in den Boden gesenkt, mit einer Kollisionsbox darum.
    private static void AddWallRock(Node3D root, StaticBody3D body, Vector3 ground, float radius, float height)
    {
        // The unit sphere scaled by size becomes an ellipsoid. With its centre at 0.36·height it
        // reaches 0.86·height and sinks 0.14·height into the ground; for height 4 the top is at
        // 3.44.
        var center = new Vector3(ground.X, height * 0.36f, ground.Z);
        var size = new Vector3(radius, height * 0.5f, radius * 0.85f);
        var visual = new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = 1f, Height = 2f, RadialSegments = 12, Rings = 7 },
            Position = center, Scale = size,
            Rotation = new Vector3(0f, ground.X * 0.7f + ground.Z, 0f),
            MaterialOverride = RockMaterial(),
        };
        root.AddChild(visual);
        // The box spans −0.05 to 0.85 of the height and is 1.5·radius wide, narrower than the
        // rock's 2·radius.
        body.AddChild(new CollisionShape3D
        {
            Shape = new BoxShape3D { Size = new Vector3(radius * 1.5f, height * 0.9f, radius * 1.3f) },
            Position = new Vector3(ground.X, height * 0.4f, ground.Z),
        });
    }

    private static StandardMaterial3D RockMaterial() => _rock ??= new StandardMaterial3D
    {
        AlbedoTexture = GD.Load<Texture2D>("res://assets/terrain/stylized_rock_alb_ht.png"),
        AlbedoColor = new Color(1f, 0.86f, 0.68f),
        Uv1Triplanar = true,
        Uv1Scale = new Vector3(0.3f, 0.3f, 0.3f),
        Roughness = 1f,
    };

    private static void AddRock(Node3D root, StaticBody3D body, Vector3 center, Vector3 radius)
    {
        // Position and half-extents shrink alike, and the collision box is 1.5·radius per axis,
        // three quarters of the visible width. Example: the back rock gets centre (0, 3.6, −7.78)
        // and half-extents (6.48, 5.04, 4.32).
        center *= Scale;
        radius *= Scale;
        root.AddChild(new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = 1f, Height = 2f, RadialSegments = 14, Rings = 8 },
            Position = center, Scale = radius, MaterialOverride = RockMaterial(),
        });
        body.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = radius * 1.5f }, Position = center });
    }

    private static void AddBlock(Node3D root, StaticBody3D body, Vector3 center, Vector3 size, bool solid = true)
    {
        center *= Scale;
        size *= Scale;
        root.AddChild(new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = size }, Position = center, MaterialOverride = RockMaterial(),
        });
        // With solid false only the mesh is added, and the block can be walked through.
        if (solid)
            body.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = size }, Position = center });
    }

    private static void AddBrazier(Node3D root, Vector3 position)
    {
        // Only the position is scaled; the part sizes below are fixed.
        position *= Scale;
        var node = new Node3D { Name = "Brazier", Position = position };
        node.AddChild(new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 0.36f, BottomRadius = 0.252f, Height = 0.864f },
            MaterialOverride = RockMaterial(),
            Position = new Vector3(0f, 0.432f, 0f),
        });
        node.AddChild(new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = 0.3024f, Height = 0.6048f },
            Position = new Vector3(0f, 0.972f, 0f),
            MaterialOverride = new StandardMaterial3D
            {
                AlbedoColor = new Color(1f, 0.55f, 0.15f),
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        });
        var light = new OmniLight3D
        {
            LightColor = new Color(1f, 0.6f, 0.25f), LightEnergy = 1.6f, OmniRange = 9f,
            Position = new Vector3(0f, 1.296f, 0f), ShadowEnabled = false,
        };
        node.AddChild(light);
        root.AddChild(node);
        // The tween is made on Ready because the node is not yet in the scene tree when Create
        // returns, and CreateTween needs it there. Each cycle goes to 1.1, 1.9 and 1.4 in 0.56 s
        // and repeats without end.
        node.Ready += () =>
        {
            var tween = node.CreateTween().SetLoops();
            tween.TweenProperty(light, "light_energy", (Variant)1.1f, 0.18);
            tween.TweenProperty(light, "light_energy", (Variant)1.9f, 0.23);
            tween.TweenProperty(light, "light_energy", (Variant)1.4f, 0.15);
        };
    }
}
