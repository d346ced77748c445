/*
 * Scatters rocks around the spawn point from a seeded generator, one kind at a time. For each kind
 * it loads a scene only to read its mesh and that mesh's local transform. It then collects
 * placements accepted by TryPick, each with a random yaw, scale and sinking, and passes them to
 * AddMultiMesh as one batch. Solid kinds also get one StaticBody3D box per piece, and the
 * temporary scene instance is released after each kind.
 */
using Godot;
using GalbeTec;

/// <summary>Natürliche Felsformationen als MultiMesh: ein Draw Call für viele
/// Stücke; wo nötig gibt es unsichtbare Kollisionsquader.</summary>
public static class RockBuilder
{
    private const string Folder = "res://assets/rocks/scenes/";

    private const float PathClearHalfWidth    = 5f;
    /// <summary>
    /// Multiplied by each piece's scale, so a stone at scale 1.8 is lowered 0.36 units.
    /// </summary>
    private const float Sink                  = 0.2f; // mit Boden unter der Erde versenken
    /// <summary>Kollision an den sichtbaren Umfang angleichen: die Felsen sind
    /// schmaler als ihre Bounds.</summary>
    private const float SolidShrink           = 0.7f;

    /// <summary>
    /// Distances are measured horizontally from the spawn point. Count is a target rather than a
    /// promise, since placement gives up after Count * 80 attempts.
    /// </summary>
    private sealed record Kind(string Scene, int Count, float MinDistance, float MaxDistance,
        float MinScale, float MaxScale, bool Solid);

    private static readonly Kind[] Kinds =
    {
        new("stone_regular",       45, 12, 95, 0.7f, 1.8f, false),
        new("boulder_flat_regular", 6, 30, 130, 0.7f, 1.3f, true),
        new("boulder_round_regular", 6, 30, 130, 0.6f, 1.2f, true),
        new("pillar_column_regular", 3, 45, 150, 0.8f, 1.1f, true),
        new("pillar_spike_light",    3, 45, 150, 0.8f, 1.1f, true)
    };

    public static void Create(Node parent, Terrain3D terrain, int seed)
    {
        // The same seed yields the same layout because every draw happens in a fixed order; seed 5
        // gives generator seed 88.
        RandomNumberGenerator rng = new() { Seed = (ulong)seed * 17 + 3 };
        Vector3 spawn = TerrainBuilder.SpawnPoint(seed);
        Node3D root = new() { Name = "Rocks" };
        parent.AddChild(root);

        foreach (Kind kind in Kinds)
        {
            Node3D scene = GD.Load<PackedScene>(Folder + kind.Scene + ".tscn")?.Instantiate<Node3D>();
            MeshInstance3D? source = scene is null ? null : FindMesh(scene);
            if (source is null) { GD.PushWarning("Fels nicht gefunden: " + kind.Scene); scene?.QueueFree(); continue; }

            Godot.Collections.Array<Transform3D> placed = new();
            Transform3D sourceTransform = source.Transform;   // bei einigen Felsen kommt das Mesh nicht im Wurzelpunkt nach unten
            Aabb box = source.GetAabb();
            // For stone_regular the loop stops after 45 placements or 3600 attempts, whichever
            // comes first.
            for (int attempt = 0; attempt < kind.Count * 80 && placed.Count < kind.Count; attempt++)
            {
                if (!TryPick(terrain, seed, rng, spawn, kind, out Vector3 position)) continue;
                float scale = rng.RandfRange(kind.MinScale, kind.MaxScale);
                Basis basis = new Basis(Vector3.Up, rng.RandfRange(0f, Mathf.Tau)).Scaled(Vector3.One * scale);
                Transform3D transform = new(basis, position - Vector3.Up * (Sink * scale));
                // The mesh's own offset inside its scene is applied first, so the random rotation
                // and scale act on the rock as it sits in the scene.
                placed.Add(transform * sourceTransform);
                // The box is passed in the scene root's space, matching the placed mesh;
                // AddCollision strips the scale from the body and applies it to the shape instead.
                if (kind.Solid) AddCollision(root, transform, sourceTransform * box);
            }
            AddMultiMesh(root, kind.Scene, source, placed);
            scene.QueueFree();
        }
    }

    /// <summary>Der Fels ist in den Szenen als GLB eingebunden - das MeshInstance3D
    /// kann darin tiefer liegen.</summary>
    private static MeshInstance3D? FindMesh(Node3D root)
    {
        // Returns the root itself if it is the mesh, otherwise the first MeshInstance3D among all
        // descendants, including unowned ones, or null if there is none.
        if (root is MeshInstance3D mesh) return mesh;
        Godot.Collections.Array<Node> found = root.FindChildren("*", "MeshInstance3D", true, false);
        return found.Count > 0 ? (MeshInstance3D)found[0] : null;
    }

    /// <summary>Alle Stücke eines Typs in einem MultiMesh.</summary>
    private static void AddMultiMesh(Node3D parent, string name, MeshInstance3D source,
        Godot.Collections.Array<Transform3D> transforms)
    {
        if (transforms.Count == 0) return;
        // The whole batch shares the active material of surface 0 and casts no shadow; kinds with
        // no placement produce no node.
        MultiMesh multi = new()
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            Mesh = source.Mesh,
            InstanceCount = transforms.Count
        };
        for (int index = 0; index < transforms.Count; index++) multi.SetInstanceTransform(index, transforms[index]);
        parent.AddChild(new MultiMeshInstance3D
        {
            Name = name,
            Multimesh = multi,
            MaterialOverride = source.GetActiveMaterial(0),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        });
    }

    /// <summary>
    /// Angle and distance are both drawn before any rejection, so every attempt advances the
    /// generator equally. A point is refused if it lies outside the ±230 square, near the road,
    /// river, portal or town, or on terrain below height 1.6.
    /// </summary>
    private static bool TryPick(Terrain3D terrain, int seed, RandomNumberGenerator rng, Vector3 spawn,
        Kind kind, out Vector3 position)
    {
        position = default;
        float angle = rng.RandfRange(0f, Mathf.Tau);
        float distance = rng.RandfRange(kind.MinDistance, kind.MaxDistance);
        float px = spawn.X + Mathf.Cos(angle) * distance;
        float pz = spawn.Z + Mathf.Sin(angle) * distance;
        if (Mathf.Abs(px) > 230f || Mathf.Abs(pz) > 230f) return false;
        if (MapShape.DistanceToPath(px, pz) < PathClearHalfWidth ||     // die Straße bleibt frei
            TerrainBuilder.RiverDistance(px, pz, seed) < 10f ||
            MapShape.DistanceToPortal(px, pz) < 12f ||
            MapShape.InTown(px, pz, 6f)) return false;
        position = new Vector3(px, TerrainBuilder.HeightAt(terrain, new Vector3(px, 0, pz)), pz);
        return position.Y >= 1.6f;
    }

    /// <summary>Unsichtbarer Kollisionsquader, an der Drehung des Felsens ausgerichtet.</summary>
    private static void AddCollision(Node3D parent, Transform3D instance, Aabb box)
    {
        // Scale is uniform, so scale 1.5 on a 2×3×2 box gives a 2.1×3.15×2.1 shape after the 0.7
        // shrink, centred at the scaled box centre.
        Vector3 scale = instance.Basis.Scale;
        // Layer 1 with an empty mask: other bodies can collide with it, but it watches no layers
        // itself.
        StaticBody3D body = new() { CollisionLayer = 1, CollisionMask = 0,
            Transform = new Transform3D(instance.Basis.Orthonormalized(), instance.Origin) };
        body.AddChild(new CollisionShape3D
        {
            Shape = new BoxShape3D { Size = box.Size * scale * SolidShrink },
            Position = box.GetCenter() * scale
        });
        parent.AddChild(body);
    }
}
