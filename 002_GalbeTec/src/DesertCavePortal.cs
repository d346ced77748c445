/*
 * Loads the cave portal model under root, scales it to a fixed width and moves it so it is centred
 * on X, stands on Y = 0 and has its front face at FrontZ. It then fills the body with walls beside
 * the opening and adds a swirl, a trigger, a glow and a label under root. Bounds is measured again
 * after each transform change, because every later placement reads the box. When the scene is
 * missing or portalIndex is negative, only the rubble without the top boulder is placed.
 */
using Godot;
using GalbeTec;
using Mathf = Godot.Mathf;

/// <summary>
/// Builds the spider cave entrance: the portal model scaled into place, collision
/// on both sides of the opening, a swirl, a trigger that starts the portal travel,
/// a glow, a label and boulders around it.
/// </summary>
public static class DesertCavePortal
{
    const string ModelPath = "res://assets/buildings/spinnenportal.glb";
    /// <summary>
    /// Target X extent of the model after scaling, in root units.
    /// </summary>
    const float Width = 8.4f;
    /// <summary>
    /// Z value that the model's front face (its largest Z) is moved to.
    /// </summary>
    const float FrontZ = 0.15f;

    /// <summary>Create the cave portal trigger after terrain and body exist.</summary>
    public static void Add(Node3D root, StaticBody3D body, StandardMaterial3D rock, int portalIndex)
    {
        var scene = GD.Load<PackedScene>(ModelPath);
        // A negative portalIndex takes the same fallback as a missing model, so no model, walls,
        // trigger, glow or label are created.
        if (scene == null || portalIndex < 0)
        {
            GD.PushWarning("Spinnenportal nicht gefunden: " + ModelPath);
            AddRocks(root, rock, false);
            return;
        }
        var model = scene.Instantiate<Node3D>();
        // Added under root so that Bounds, which composes transforms up to root, measures the
        // model in root space.
        root.AddChild(model);
        var bounds = Bounds(model, root);
        // Uniform scale to reach Width: a model 4.2 wide gives factor 2 and ends up 8.4 wide. The
        // 0.001 floor stops a zero division when no meshes give an empty box.
        float factor = Width / Mathf.Max(bounds.Size.X, 0.001f);
        model.Scale = Vector3.One * factor;
        // Scaling about the model origin changes both the size and the position of the box, so it
        // is measured again before the move.
        bounds = Bounds(model, root);
        model.Position += new Vector3(
            -bounds.GetCenter().X,
            -bounds.Position.Y,
            FrontZ - bounds.End.Z);
        // Final box in root space; every later position is derived from it.
        bounds = Bounds(model, root);
        Darken(model);
        // The opening is the middle 44% of the width. At 8.4 wide it is 3.696, leaving 2.352 for
        // each side wall.
        float openingWidth = bounds.Size.X * 0.44f;
        float side = (bounds.Size.X - openingWidth) / 2;
        foreach (float sign in new[] { -1, 1 })
        {
            // Each wall is centred at ±(opening/2 + side/2), which is ±3.024 for the 8.4 example,
            // spans the full height and depth, and leaves only the middle open.
            body.AddChild(new CollisionShape3D
            {
                Shape = new BoxShape3D { Size = new Vector3(side, bounds.Size.Y, bounds.Size.Z) },
                Position = new Vector3(
                    sign * (openingWidth / 2 + side / 2),
                    bounds.Position.Y + bounds.Size.Y / 2,
                    bounds.GetCenter().Z)
            });
        }
        Color teal = new Color(0.35f, 0.75f, 0.45f), soft = new Color(0.85f, 1.0f, 0.85f);
        // The swirl is built once root is ready. The lambda then looks up a child named "Swirl",
        // so the animation has to create one with that name, and moves it to 37% of the height.
        root.Ready += () =>
        {
            PortalAnimation.Swirl(root, bounds, 0f, teal, soft,
                0.44f, 0.5f, 0.37f, 1f);
            root.GetNode<Node3D>("Swirl").Position =
                new Vector3(bounds.GetCenter().X, bounds.Position.Y + bounds.Size.Y * 0.37f, bounds.GetCenter().Z);
        };
        // Same height as the swirl centre: a model 6 high gives 2.22.
        float y = bounds.Position.Y + bounds.Size.Y * 0.37f;
        // Layer 0 means nothing detects the trigger. Mask all layers means every physics body that
        // enters raises BodyEntered.
        var trigger = new Area3D
        {
            Name = "Trigger",
            CollisionLayer = 0,
            CollisionMask = uint.MaxValue,
            Position = new Vector3(bounds.GetCenter().X, y, -0.2f)
        };
        // Cylinder with a radius of 36% of the opening and half the model's height, so it lies
        // within the walled-off middle.
        trigger.AddChild(
            new CollisionShape3D
            {
                Shape = new CylinderShape3D { Radius = openingWidth * 0.36f, Height = bounds.Size.Y * 0.5f }
            }
        );
        trigger.BodyEntered += (Node3D hit) =>
        {
            // Only a Player starts travel, using the portalIndex captured when Add ran.
            if (hit is Player) PortalTravel.Use(portalIndex);
        };
        root.AddChild(trigger);
        // Light 1.5 in front of the opening at trigger height, with a whiter shade of the swirl
        // colour and shadows off.
        root.AddChild(new OmniLight3D
        {
            Name = "Glow",
            LightColor = teal.Lerp(Colors.White, 0.4f),
            LightEnergy = 1.2f,
            OmniRange = 9f,
            ShadowEnabled = false,
            Position = new Vector3(bounds.GetCenter().X, y, 1.5f)
        });
        // The label sits 0.6 above the top of the model.
        root.AddChild(PortalLabel.Create(TKeys.Tr("PORTAL_SPIDER"), soft, bounds.Size.Y + 0.6f));
        // true adds the top boulder and the dust disc.
        AddRocks(root, rock, true);
    }

    /// <summary>Three big boulders framing the entrance plus debris around it.</summary>
    static void AddRocks(Node3D root, StandardMaterial3D rock, bool withPortal)
    {
        // Each tuple is (position, scale) applied to a unit sphere. The first is the wide boulder
        // over the opening, and the others come in left/right pairs that shrink and move outwards.
        var stones = new[]
        {
            (new Vector3(0f, 7.0f, -2.6f), new Vector3(3.8f, 1.2f, 1.2f)),
            (new Vector3(-4.1f, 0.7f, -0.5f), new Vector3(1.3f, 1.1f, 1.3f)),
            (new Vector3(4.3f, 0.6f, -0.3f), new Vector3(1.4f, 1.0f, 1.2f)),
            (new Vector3(-3.3f, 0.25f, 0.9f), new Vector3(0.7f, 0.45f, 0.6f)),
            (new Vector3(3.6f, 0.2f, 1.0f), new Vector3(0.6f, 0.4f, 0.55f)),
            (new Vector3(-2.2f, 0.12f, 1.7f), new Vector3(0.4f, 0.25f, 0.35f)),
            (new Vector3(2.6f, 0.12f, 1.9f), new Vector3(0.45f, 0.25f, 0.4f))
        };
        for (int i = withPortal ? 0 : 1; i < stones.Length; i++) // top boulder only with the portal
        {
            // Names keep the array index, so without the portal the first stone is Rubble1. The
            // yaw of i * 0.9 rad keeps the stones from looking the same.
            root.AddChild(new MeshInstance3D
            {
                Name = "Rubble" + i,
                Mesh = new SphereMesh { Radius = 1, Height = 2, RadialSegments = 12, Rings = 6 },
                Position = stones[i].Item1,
                Scale = stones[i].Item2,
                Rotation = new Vector3(0, i * 0.9f, 0),
                MaterialOverride = rock
            });
        }
        // The dust disc exists only in front of a real opening.
        if (!withPortal) return;
        // Flat disc raised 0.02 above ground level, without shadows.
        root.AddChild(new MeshInstance3D
        {
            Name = "Dust",
            Mesh = new CylinderMesh
            {
                TopRadius = 3.6f,
                BottomRadius = 3.6f,
                Height = 0.04f,
                RadialSegments = 20
            },
            Position = new Vector3(0f, 0.02f, 1.2f),
            Scale = new Vector3(1, 1, 0.55f), // oval, in front of the opening
            MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.42f, 0.36f, 0.27f), Roughness = 1f },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        });
    }

    /// <summary>Tint the model's materials towards the desert sand.</summary>
    static void Darken(Node3D model)
    {
        var tint = new Color(0.84f, 0.77f, 0.68f);
        // Walks every MeshInstance3D below the model, recursively, and does not require the nodes
        // to have an owner.
        foreach (MeshInstance3D mesh in model.FindChildren("*", "MeshInstance3D", true, false))
        {
            // A MeshInstance3D without a mesh yields zero surfaces and is skipped.
            int surfaces = mesh.Mesh?.GetSurfaceCount() ?? 0;
            for (int surface = 0; surface < surfaces; surface++)
            {
                // Surfaces without a StandardMaterial3D keep their material.
                if (mesh.GetActiveMaterial(surface) is not StandardMaterial3D source) continue;
                // Works on a copy set as a surface override, so the loaded material resource keeps
                // its colour.
                var material = (StandardMaterial3D)source.Duplicate();
                // Component-wise multiply. The tint's alpha is 1, so transparency stays as it was.
                material.AlbedoColor = source.AlbedoColor * tint;
                mesh.SetSurfaceOverrideMaterial(surface, material);
            }
        }
    }

    /// <summary>
    /// Box in root space enclosing every mesh of the model, each local box mapped through its
    /// transform to root. Returns a default zero box when no meshes are found.
    /// </summary>
    internal static Aabb Bounds(Node3D model, Node3D root)
    {
        bool found = false;
        Aabb bounds = new Aabb();
        var meshes = model.FindChildren("*", "MeshInstance3D", true, false);
        foreach (MeshInstance3D mesh in meshes)
        {
            Aabb child = ToRoot(mesh, root) * mesh.GetAabb();
            // The first mesh seeds the box, so the zero default (which contains the origin) is
            // never merged in.
            bounds = found ? bounds.Merge(child) : child;
            found = true;
        }
        return bounds;
    }

    /// <summary>
    /// Combines local transforms from node up to, but not including, root. It stops early at a
    /// non-Node3D parent, and at the top of the tree when root is not an ancestor.
    /// </summary>
    static Transform3D ToRoot(Node3D node, Node3D root)
    {
        Transform3D transform = Transform3D.Identity;
        for (Node current = node; current != null && current != root; current = current.GetParent())
        {
            // The parent transform goes on the left, so the child's own transform is applied
            // first.
            if (current is Node3D node3D) transform = node3D.Transform * transform;
            else return transform;
        }
        return transform;
    }
}
