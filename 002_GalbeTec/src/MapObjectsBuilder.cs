using System.Linq;
using Godot;
using GalbeTec;

/// <summary>
/// Baut die Objektebene eines Kartenlayouts als Knoten: Props, Felsen, Dorfbewohner und Marker,
/// im Editor zusaetzlich die Monster-Spawner als Vorschau-Knoten.
/// Ausserhalb des Editors werden Props und Felsen je Rasterzelle (MergedCell) zu einem Mesh zusammengefasst.
/// </summary>
public sealed class MapObjectsBuilder
{
    /// <summary>Kollisionsebene aller klickbaren Objekte (Editor).</summary>
    public const uint PickLayer = 16;

    private readonly Terrain3D _terrain;
    private readonly bool _editor;
    private readonly System.Collections.Generic.Dictionary<ulong, MapObject> _byPickBody = new();
    private readonly System.Collections.Generic.Dictionary<MapObject, Node3D> _nodes = new();

    public Node3D Root { get; }

    /// <summary>Die Knoten je Objekt (Vorschau im Editor).</summary>
    public System.Collections.Generic.IReadOnlyDictionary<MapObject, Node3D> Nodes => _nodes;

    // Die Kollisionsbox wird seitlich auf 85 % verkleinert.
    private const float SolidShrink = 0.85f;

    // Sichtweite der zusammengefassten Meshes und Rastergroesse der Bereiche.
    private const float MergedRange = 110f;
    private const float MergedCell = 60f;

    /// <summary>Ordner der Props und Felsen; die ID ist der Dateiname.</summary>
    public const string PropFolder = "res://assets/fantasy_props/";
    public const string RockFolder = "res://assets/rocks/scenes/";

    private MapObjectsBuilder(Node parent, Terrain3D terrain, bool editor)
    {
        _terrain = terrain;
        _editor = editor;
        Root = new Node3D { Name = "MapObjects" };
        parent.AddChild(Root);
    }

    /// <summary>Baut alle Objekte des Layouts; ausserhalb des Editors werden Props und Felsen je Rasterzelle zusammengefasst.</summary>
    public static MapObjectsBuilder Build(Node parent, Terrain3D terrain, MapLayoutData layout, bool editor)
    {
        var builder = new MapObjectsBuilder(parent, terrain, editor);
        foreach (var obj in layout.Objects)
            builder.BuildOne(obj);
        // Props und Felsen einer Rasterzelle werden zu einem Mesh zusammengefasst.
        if (!editor)
            foreach (var area in layout.Objects
                         .Where(obj => obj.Type is "prop" or "rock" && builder._nodes.ContainsKey(obj))
                         .GroupBy(obj => (
                             Mathf.FloorToInt(obj.X / MergedCell),
                             Mathf.FloorToInt(obj.Z / MergedCell))))
                VisibilityRanges.Apply(StaticBatcher.Merge(builder.Root,
                    area.Select(obj => builder._nodes[obj]).ToList(), $"MapMesh_{area.Key.Item1}_{area.Key.Item2}"), MergedRange);
        return builder;
    }

    /// <summary>Das Kartenobjekt zu einem Pick-Koerper (Editor).</summary>
    public MapObject? FromPickBody(GodotObject? body) =>
        body != null && _byPickBody.TryGetValue(body.GetInstanceId(), out var obj) ? obj : null;

    /// <summary>Die RIDs aller Kollisionskoerper eines Objekts.</summary>
    public Godot.Collections.Array<Rid> BodiesOf(MapObject obj)
    {
        var bodies = new Godot.Collections.Array<Rid>();
        if (_nodes.TryGetValue(obj, out var node))
            foreach (var child in node.FindChildren("*", "CollisionObject3D", true, false).OfType<CollisionObject3D>())
                bodies.Add(child.GetRid());
        return bodies;
    }

    /// <summary>Entfernt ein Objekt aus Szene, Knoten- und Kollisionsindex.</summary>
    public void Remove(MapObject obj)
    {
        if (!_nodes.TryGetValue(obj, out var node))
            return;
        // Pick bodies are unregistered before the node is freed, so FromPickBody cannot return an
        // object whose node is gone.
        foreach (var child in node.FindChildren("*", "CollisionObject3D", true, false).OfType<CollisionObject3D>())
            _byPickBody.Remove(child.GetInstanceId());
        _nodes.Remove(obj);
        node.QueueFree();
    }

    /// <summary>Baut ein Objekt neu (geaenderter Typ oder Spawner-Anzahl).</summary>
    public Node3D? Rebuild(MapObject obj)
    {
        // Rebuild always removes first, so the object never has two nodes or stale pick entries at
        // once.
        Remove(obj);
        return BuildOne(obj);
    }

    /// <summary>Setzt einen Knoten nach Transformaenderung neu und hoehenbezogen.</summary>
    public void Reposition(MapObject obj)
    {
        if (_nodes.TryGetValue(obj, out var node))
            ApplyTransform(node, obj);
    }

    /// <summary>Baut den Knoten eines Objekts je nach Typ und haengt ihn ein.</summary>
    public Node3D? BuildOne(MapObject obj)
    {
        Node3D? node = obj.Type switch
        {
            "prop" => LoadScene(obj.Id.StartsWith("res://") ? obj.Id : PropFolder + obj.Id + ".gltf"),
            "rock" => LoadScene(obj.Id.StartsWith("res://") ? obj.Id : RockFolder + obj.Id + ".tscn"),
            "npc" => BuildNpc(obj),
            "marker" => BuildMarker(obj),
            "spawner" => _editor ? BuildSpawnerPreview(obj) : null,
            _ => null,
        };
        if (node == null)
            return null;

        node.Name = $"{obj.Type}_{obj.Id}";
        // NPCs, markers and spawner previews are already attached to Root by their factories; only
        // loaded scenes still need a parent here.
        if (node.GetParent() == null)
            Root.AddChild(node);
        ApplyTransform(node, obj);
        // The node is indexed before the pick body is added so Remove and BodiesOf find it; an
        // existing entry for the same object is overwritten.
        _nodes[obj] = node;

        // The pattern binds as obj.Solid && (Type is prop or rock), so only solid props and rocks
        // get a box.
        if (obj.Solid && obj.Type is "prop" or "rock")
            AddCollision(node, node.Scale);
        if (_editor)
            AddPickBody(node, obj);
        return node;
    }

    private void ApplyTransform(Node3D node, MapObject obj)
    {
        var pos = new Vector3(obj.X, 0, obj.Z);
        // Height is sampled from the terrain at (X, Z) and YOffset is added on top, so objects
        // follow the ground after terrain edits once Reposition is called again.
        pos.Y = TerrainBuilder.HeightAt(_terrain, pos) + obj.YOffset;
        node.Position = pos;
        node.Rotation = new Vector3(
            Mathf.DegToRad(obj.Pitch),
            Mathf.DegToRad(obj.Yaw),
            Mathf.DegToRad(obj.Roll));
        // Each axis and the uniform factor are clamped to at least 0.05 before multiplying, so a
        // zero or negative scale never collapses or mirrors the node. Example: ScaleX 2, Scale 0
        // gives 2 * 0.05 = 0.1.
        node.Scale = new Vector3(
            Mathf.Max(0.05f, obj.ScaleX),
            Mathf.Max(0.05f, obj.ScaleY),
            Mathf.Max(0.05f, obj.ScaleZ)) * Mathf.Max(0.05f, obj.Scale);
    }

    private static Node3D? LoadScene(string path)
    {
        var scene = GD.Load<PackedScene>(path);
        if (scene == null)
        {
            GD.PushWarning("Kartenobjekt nicht gefunden: " + path);
            return null;
        }
        return scene.Instantiate<Node3D>();
    }

    private Node3D? BuildNpc(MapObject obj)
    {
        // When the map has an imported town, no villager is built and the object gets no node.
        if (MapShape.HasTown)
            return null;                                        // Import-Dorf: das Nachbau-Dorf mitsamt Figuren weicht.
        // Enum names are matched case-insensitively; unknown IDs produce a warning and no node.
        if (!System.Enum.TryParse<NpcKind>(obj.Id, true, out var kind))
        {
            GD.PushWarning("Unbekannter Dorfbewohner: " + obj.Id);
            return null;
        }
        var color = kind switch
        {
            NpcKind.Elder => new Color("d6a935"),
            NpcKind.Blacksmith => new Color("c8372d"),
            _ => new Color("b48cff"),
        };
        return Npc.Create(Root, _terrain, new Vector3(obj.X, 0, obj.Z), Mathf.DegToRad(obj.Yaw),
            kind, DialogWindow.NpcNameKey(kind), color);
    }

    private Node3D? BuildMarker(MapObject obj)
    {
        var marker = ExploreMarker.Create(Root, new Vector3(obj.X, 0, obj.Z), obj.Id, obj.Radius);
        // Outside the editor the marker keeps its own visibility rule.
        marker.ForceVisible = _editor;          // Im Editor immer sichtbar.
        return marker;
    }

    private Node3D BuildSpawnerPreview(MapObject obj)
    {
        // Gruener/roter Kreis in Spawnradius, Artname und Anzahl im Editor sichtbar.
        var root = new Node3D();
        var monster = MonsterData.Get(obj.Id);
        // Aggressive monsters show red, all others, including an unknown ID, green.
        var color = monster?.Aggressive == true
            ? new Color(1.0f, 0.35f, 0.3f, 0.35f)
            : new Color(0.4f, 0.9f, 0.4f, 0.35f);
        root.AddChild(new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 1, BottomRadius = 1, Height = 0.15f, RadialSegments = 32 },
            Scale = new Vector3(Mathf.Max(1f, obj.Radius), 1f, Mathf.Max(1f, obj.Radius)),
            Position = new Vector3(0, 0.1f, 0),
            MaterialOverride = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                AlbedoColor = color,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, // Flaeche, kein Schatten.
        });
        root.AddChild(new Label3D
        {
            Text = $"{(monster != null ? TKeys.Tr(monster.NameKey) : obj.Id)} x{obj.Count}",
            Position = new Vector3(0, 2.2f, 0),
            PixelSize = 0.012f,
            FontSize = 48,
            OutlineSize = 12,
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            NoDepthTest = true,
        });
        Root.AddChild(root);
        return root;
    }

    /// <summary>Kollisionsbox zum exakten Mesh-AABB; Skalierung wird herausgerechnet.</summary>
    private static void AddCollision(Node3D node, Vector3 scale)
    {
        // The height check uses the scaled mesh height, so a mesh 0.15 tall at scale 2 (0.3) still
        // gets collision while one at scale 1 does not.
        if (!TryBox(node, out var box) || box.Size.Y * scale.Y < 0.2f)
            return; // Flache Meshes ohne eigene Hoehe bekommen keine Kollision.

        var body = new StaticBody3D
        {
            CollisionLayer = 1, // Standardebene; der Pick-Koerper liegt auf PickLayer.
            CollisionMask = 0,
            Scale = new Vector3(1f / scale.X, 1f / scale.Y, 1f / scale.Z),
        };
        body.AddChild(new CollisionShape3D
        {
            Shape = new BoxShape3D
            {
                Size = new Vector3(box.Size.X * scale.X * SolidShrink, box.Size.Y * scale.Y, box.Size.Z * scale.Z * SolidShrink),
            },
            Position = box.GetCenter() * scale,
        });
        node.AddChild(body);
    }

    /// <summary>Klick-Koerper um das Objekt (Editor).</summary>
    private void AddPickBody(Node3D node, MapObject obj)
    {
        var box = new Aabb(new Vector3(-0.5f, 0, -0.5f), new Vector3(1f, 1f, 1f));
        // Spawners and markers have no solid mesh to measure, so they get fixed boxes; other
        // objects fall back to a 1 m cube when they contain no mesh.
        if (obj.Type == "spawner")
            box = new Aabb(new Vector3(-1f, 0, -1f), new Vector3(2f, 2.5f, 2f));
        else if (obj.Type == "marker")
            box = new Aabb(new Vector3(-1.5f, 0, -1.5f), new Vector3(3f, 3.0f, 3f));
        else if (TryBox(node, out var mesh))
            box = mesh.Grow(0.05f);

        var body = new StaticBody3D { CollisionLayer = PickLayer, CollisionMask = 0 };
        body.AddChild(new CollisionShape3D
        {
            Shape = new BoxShape3D { Size = box.Size },
            Position = box.GetCenter(),
        });
        node.AddChild(body);
        // Pick bodies are keyed by instance ID, which FromPickBody looks up from the ray-cast
        // collider.
        _byPickBody[body.GetInstanceId()] = obj;
    }

    /// <summary>AABB aller Meshes unter einem Knoten in dessen Koordinaten.</summary>
    private static bool TryBox(Node3D node, out Aabb box)
    {
        var found = false;
        box = default;
        foreach (var mesh in node.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>())
        {
            var local = mesh.Transform * mesh.GetAabb();
            // Mesh transforms are composed upward only to the given node, not past it, so the box
            // stays in that node's local space whatever its own transform is.
            for (Node3D? ancestor = mesh.GetParent() as Node3D; ancestor != null && ancestor != node; ancestor = ancestor.GetParent() as Node3D)
                local = ancestor.Transform * local;
            // The first mesh seeds the box; merging into the default AABB instead would always
            // pull the origin into the bounds.
            box = found ? box.Merge(local) : local;
            found = true;
        }
        return found;
    }
}
