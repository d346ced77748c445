namespace Obverio;

using System.Linq;
using Godot;
using GalbeTec;

/// <summary>Die beiden fertigen Gebäude in der Stadt: Markt und Schmiede, vorn jeder ein Händler.</summary>
public static class TownLandmarks
{
    /// <summary>Gebäude, die noch ersetzt werden. Die Stadt ist vorerst leer.</summary>
    public const bool CityEmpty = true;

    /// <summary>Ring um den Platz, auf dem die Gebäude stehen.</summary>
    const float RingCenter = 33f;

    /// <summary>Mindestabstand der Gebäude zum <see cref="MapShape"/>-Weg, sonst stehen sie mitten auf der Straße.</summary>
    const float PathClearance = 10f;

    /// <summary>
    /// One building per ring side: Side is the unit direction from the plaza center, Scale is
    /// applied uniformly, and FlipFront turns the facade by 180 degrees when the model faces away.
    /// </summary>
    sealed record Spec(string Scene, float Scale, Vector3 Side, NpcKind Npc, Color NpcColor, bool FlipFront = false);

    static readonly Spec[] Specs =
    {
        new("res://assets/buildings/markt.glb", 9.5f, Vector3.Forward, NpcKind.Elder, new Color("d6a935")),
        new("res://assets/buildings/schmiede.glb", 11f, Vector3.Right, NpcKind.Blacksmith, new Color("c8372d")),
        new("res://assets/buildings/lager.glb", 12f, Vector3.Back, NpcKind.GuildGuard, new Color("4fa3d9")),
        new("res://assets/buildings/zelt.glb", 10f, Vector3.Left, NpcKind.Merchant, new Color("5fbf6a")),
    };

    /// <summary>
    /// Gap in world units between the building's larger half-extent and the vendor in front of it.
    /// </summary>
    const float NpcDistance = 3.2f;

    /// <summary>Gebäude-Root im Szenenbaum <c>Landmarks</c>; ein kleiner Editor-Test-Schmied kommt hinzu.</summary>
    public static void Create(Node parent, Terrain3D terrain)
    {
        var root = new Node3D { Name = "Landmarks" };
        parent.AddChild(root);
        TestBlacksmith(root, terrain);
        NpcDebugSpawn.Place(root, terrain);
        MonsterDebugLineup.Place(root, terrain);
    }

    /// <summary>Test-Schmied im Editor: ein NPC in der Stadt, Blick zum Markt.</summary>
    static void TestBlacksmith(Node3D root, Terrain3D terrain)
    {
        // The test smith appears only when running from the editor and never in an online session.
        if (!OS.HasFeature("editor") || Online.Active)
        {
            return;
        }

        var position = new Vector3(MapShape.Town.X + 24.6f, 0f, MapShape.Town.Y + 14.9f);
        // The market target uses a fixed Z of 22 rather than Town.Y, so the facing depends on
        // where that point lies relative to the town.
        var toMarket = new Vector3(MapShape.Town.X, 0f, 22f) - position;
        // Atan2 of the negated direction gives the yaw at which the NPC's front, along -Z, points
        // at the market.
        Npc.Create(root, terrain, position, Mathf.Atan2(-toMarket.X, -toMarket.Z), NpcKind.Blacksmith,
            DialogWindow.NpcNameKey(NpcKind.Blacksmith), new Color("c8372d"));
    }

    /// <summary>Je ein Hafenmeister und ein Milizmann, Blick zum Markt, links und rechts vor der Mitte.</summary>
    static void PlaceGuard(Node3D root, Terrain3D terrain, Vector3 center)
    {
        // This is the market point itself, not yet a direction; each guard subtracts its own
        // position from it.
        var toMarket = new Vector3(MapShape.Town.X, 0f, 22f);
        var position = center + new Vector3(9f, 0f, 19f);
        var toMarket2 = toMarket - position;
        Npc.Create(root, terrain, position, Mathf.Atan2(-toMarket2.X, -toMarket2.Z),
            NpcKind.Guard, DialogWindow.NpcNameKey(NpcKind.Guard), new Color("8fa8c8"));

        // Same offset mirrored across X, so both guards stand symmetric about the center and face
        // the same point.
        var mirrored = center + new Vector3(-9f, 0f, 19f);
        var toMarket3 = toMarket - mirrored;
        Npc.Create(root, terrain, mirrored, Mathf.Atan2(-toMarket3.X, -toMarket3.Z),
            NpcKind.Guard, DialogWindow.NpcNameKey(NpcKind.Guard), new Color("8fa8c8"));
    }

    /// <summary>Gebäude auf den Ring setzen: Fassade zur Mitte, Mitte aufs Terrain geklebt, Kastenkollision.</summary>
    static void Place(Node3D root, Terrain3D terrain, Vector3 center, Spec spec)
    {
        var scene = GD.Load<PackedScene>(spec.Scene);
        if (scene is null)
        {
            GD.PushWarning("Gebäude nicht gefunden: " + spec.Scene);
            return;
        }

        // The slide direction runs perpendicular to the side: north/south sides slide along X,
        // east/west sides along Z.
        var beside = spec.Side == Vector3.Forward || spec.Side == Vector3.Back ? Vector3.Right : Vector3.Forward;
        var position = center + spec.Side * RingCenter;
        // Offsets are tried in this order and the first one at least PathClearance away from the
        // path wins; if none qualifies, the plain ring point is kept even if it lies on the path.
        foreach (var offset in new[] { -20f, 20f, -12f, 12f, -26f, 26f, 0f })
        {
            var candidate = center + spec.Side * RingCenter + beside * offset;
            if (MapShape.DistanceToPath(candidate.X, candidate.Z) >= PathClearance)
            {
                position = candidate;
                break;
            }
        }
        // Y is zeroed before normalizing so terrain height never tilts the facing; if the position
        // equals the center, Normalized yields zero and the yaw becomes 0.
        var toCenter = center - position;
        toCenter.Y = 0;
        toCenter = toCenter.Normalized();

        // Fassade zeigt nach Z+; mit FlipFront um 180 Grad schwenken.
        var yaw = Mathf.Atan2(toCenter.X, toCenter.Z) + (spec.FlipFront ? Mathf.Pi : 0f);
        var building = scene.Instantiate<Node3D>();
        root.AddChild(building);
        building.Scale = Vector3.One * spec.Scale;
        building.Rotation = new Vector3(0f, yaw, 0f);

        // Setting the base height first and then lifting by the gap between the terrain and the
        // lowest mesh point puts the model's bottom on the ground, whatever its pivot is.
        var ground = TerrainBuilder.HeightAt(terrain, position);
        building.Position = new Vector3(position.X, ground, position.Z);
        var box = GlobalBounds(building);
        building.Position += new Vector3(0f, ground - box.Position.Y, 0f);
        // Bounds are measured again after the lift so the collision box and the NPC distance use
        // the final position.
        box = GlobalBounds(building);
        AddCollision(root, building, box, yaw);

        var reach = Mathf.Max(box.Size.X, box.Size.Z) / 2f;
        // The vendor stands on the plaza side, at half the larger footprint plus NpcDistance; for
        // example, a 14 by 10 box gives 7 + 3.2 = 10.2 from the building center.
        var npcPosition = new Vector3(position.X, 0f, position.Z) + toCenter * (reach + NpcDistance);
        var npcYaw = Mathf.Atan2(-toCenter.X, -toCenter.Z);
        Npc.Create(root, terrain, npcPosition, npcYaw, spec.Npc, DialogWindow.NpcNameKey(spec.Npc), spec.NpcColor);
    }

    /// <summary>Ein Gebäude frei stellen. Gibt die Bounding-Box zurück; <paramref name="heightFactor"/> streckt die Höhe.</summary>
    public static Aabb PlaceModel(Node3D root, Terrain3D terrain, string scenePath, Vector3 position, float yaw, float scale, bool collision, float heightFactor = 1f)
    {
        var scene = GD.Load<PackedScene>(scenePath);
        if (scene is null)
        {
            GD.PushWarning("Gebäude nicht gefunden: " + scenePath);
            // A missing scene yields an empty Aabb at the origin, so callers must not treat the
            // result as a real footprint.
            return new Aabb();
        }

        var building = scene.Instantiate<Node3D>();
        root.AddChild(building);
        // heightFactor scales only Y, so the footprint stays at the given scale.
        building.Scale = new Vector3(scale, scale * heightFactor, scale);
        building.Rotation = new Vector3(0f, yaw, 0f);
        var ground = TerrainBuilder.HeightAt(terrain, position);
        building.Position = new Vector3(position.X, ground, position.Z);
        var box = GlobalBounds(building);
        building.Position += new Vector3(0f, ground - box.Position.Y, 0f);
        box = GlobalBounds(building);
        if (collision)
        {
            AddCollision(root, building, box, yaw);
        }
        return box;
    }

    /// <summary>Gebäude frei stellen mit einer Wunschbreite; die Höhe folgt dem Seitenverhältnis.</summary>
    public static Aabb PlaceModelWide(Node3D root, Terrain3D terrain, string scenePath, Vector3 position, float yaw, float width, bool collision)
    {
        var scale = 1f;
        var probe = GD.Load<PackedScene>(scenePath);
        if (probe is not null)
        {
            // The probe is added to the tree only so that GlobalTransform gives the real mesh
            // bounds, and it is removed again right away.
            var node = probe.Instantiate<Node3D>();
            root.AddChild(node);
            var box = GlobalBounds(node);
            root.RemoveChild(node);
            node.QueueFree();
            // The larger horizontal side is scaled to width; for example, a model 4 wide and 2
            // deep with width 12 gets scale 3. A model without meshes keeps scale 1.
            scale = box.Size.X > 0f || box.Size.Z > 0f ? width / Mathf.Max(box.Size.X, box.Size.Z) : 1f;
        }
        return PlaceModel(root, terrain, scenePath, position, yaw, scale, collision);
    }

    /// <summary>Bounding-Box inkl. aller Kindmeshes in Weltkoordinaten.</summary>
    internal static Aabb GlobalBounds(Node3D node)
    {
        var found = false;
        var box = new Aabb();
        // owned: false also finds meshes inside instanced sub-scenes, which the scene root does
        // not own.
        foreach (var visual in node.FindChildren("*", nameof(MeshInstance3D), recursive: true, owned: false).Cast<MeshInstance3D>())
        {
            // Die Box lebt in der Mesh-Datei, der Knoten bringt sie erst auf die Welt; Grund: GlobalTransform × Aabb.
            var part = visual.GlobalTransform * visual.GetAabb();
            // The first mesh replaces the empty start box; merging it instead would always pull
            // the origin into the bounds.
            box = found ? box.Merge(part) : part;
            found = true;
        }
        // Without any mesh the result is an empty box at the origin.
        return box;
    }

    /// <summary>Quadratische Kastenwand, enger als die Hülle.</summary>
    static void AddCollision(Node3D root, Node3D building, Aabb box, float yaw)
    {
        // The box is squared to the larger horizontal side and then shrunk to 80 percent, so the
        // rotated body roughly covers the footprint whatever the yaw.
        var size = new Vector3(Mathf.Max(box.Size.X, box.Size.Z), box.Size.Y, Mathf.Max(box.Size.X, box.Size.Z)) * 0.8f;
        var body = new StaticBody3D { Name = "BuildingBody", CollisionLayer = 1, CollisionMask = 0 };
        body.Rotation = new Vector3(0f, yaw, 0f);
        // The body is a sibling of the building under root, placed at the world-space box center,
        // so root is expected to sit at the world origin.
        body.Position = box.GetCenter();
        body.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = size } });
        root.AddChild(body);
    }
}
