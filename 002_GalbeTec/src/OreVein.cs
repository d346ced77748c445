using Godot;

/// <summary>
/// One ore vein in the world: a rock tinted in the vein's colour, with a click body so the
/// player can walk up and mine it. Its id is the MiningField's (or the server's) vein id.
/// </summary>
public partial class OreVein : Node3D
{
    /// <summary>Click layer of the vein body: 64, inside the player's click mask.</summary>
    public const uint Layer = 1 << 6;

    public int VeinId { get; private set; }

    private MeshInstance3D _rock;
    private Tween _shake;

    public static OreVein Create(Node parent, Vector3 position, VeinDto def, int id)
    {
        var vein = new OreVein { Name = $"Vein{id}", VeinId = id, Position = position };
        vein._rock = new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = 0.8f, Height = 1.1f, RadialSegments = 7, Rings = 3 },
            MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(def.Color), Roughness = 0.9f },
            Position = new Vector3(0f, 0.35f, 0f),
        };
        vein.AddChild(vein._rock);
        var body = new StaticBody3D { CollisionLayer = Layer, CollisionMask = 0 };
        body.AddChild(new CollisionShape3D
        {
            Shape = new CylinderShape3D { Radius = 0.9f, Height = 1.2f },
            Position = new Vector3(0f, 0.6f, 0f),
        });
        vein.AddChild(body);
        parent.AddChild(vein);
        return vein;
    }

    /// <summary>A pickaxe blow: the rock gives a short shake.</summary>
    public void Hit()
    {
        _shake?.Kill();
        _rock.Scale = new Vector3(1.08f, 0.92f, 1.08f);
        _shake = CreateTween();
        _shake.TweenProperty(_rock, "scale", Vector3.One, 0.2f);
    }
}
