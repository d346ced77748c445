/*
 * Marks a selected node with a flat, translucent ring. Create builds the ring hidden and attaches
 * it to the parent, Follow sets the target and size, and _Process shows it each frame only while
 * the target lives, placing it just above.
 */
using Godot;

/// <summary>Der Zielring: eine flache Torus-Scheibe, die der gewählten Figur folgt
/// und verschwindet, wenn das Ziel wegfällt.</summary>
public partial class TargetRing : MeshInstance3D
{
    private const float Thickness = 0.06f;
    private const float Lift = 0.08f;
    private const float Alpha = 0.55f;

    private Node3D _target;

    public static TargetRing Create(Node parent, Color color)
    {
        // TopLevel detaches the ring from the parent's transform, so GlobalPosition alone places
        // it.
        var ring = new TargetRing
        {
            Name = "TargetRing",
            Mesh = new TorusMesh
            {
                InnerRadius = 1f - Thickness,
                OuterRadius = 1f,
                Rings = 40,
                RingSegments = 6,
            },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            TopLevel = true,
            Visible = false,
        };
        ring.MaterialOverride = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            AlbedoColor = new Color(color.R, color.G, color.B, Alpha),
        };
        parent.AddChild(ring);
        return ring;
    }

    public void Follow(Node3D target, float radius = 0.6f)
    {
        _target = target;
        // The outer radius is 1, so the X/Z scale is the ring radius: 0.6 gives about 0.56 to 0.6
        // m, and Y 0.05 flattens it.
        Scale = new Vector3(radius, 0.05f, radius);
    }

    public override void _Process(double delta)
    {
        // IsInstanceValid comes first, so a freed node is never touched further.
        bool alive = _target != null && GodotObject.IsInstanceValid(_target)
            && _target.IsInsideTree() && !_target.IsQueuedForDeletion();
        Visible = alive;
        if (!alive)
            return;
        GlobalPosition = _target.GlobalPosition + Vector3.Up * Lift;
    }
}
