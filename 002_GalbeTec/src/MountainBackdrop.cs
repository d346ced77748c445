/*
 * Draws two open, shader-coloured cylinder rings as mountains on the horizon, tinted by the
 * kingdom's haze and peak colours. Create builds both rings and then attaches the node to the
 * parent. Each frame the node moves to the active camera's position, 14 m lower, so the rings
 * never come closer or fall behind. If there is no camera, the node stays where it last was.
 */
using Godot;

/// <summary>
/// Bergringe am Horizont: sie folgen der Kamera und sind je nach Königreich gefärbt.
/// </summary>
public partial class MountainBackdrop : Node3D
{
    /// <summary>Shader, der die Berge färbt.</summary>
    private const string ShaderPath = "res://assets/shaders/mountains.gdshader";

    /// <summary>So tief sitzen die Ringe unter der Kamera.</summary>
    private const float BaseDrop = 14f;

    /// <summary>Legt die Ringe mit der Farbpalette des Königreichs an.</summary>
    public static MountainBackdrop Create(Node parent, KingdomId kingdom, int seed)
    {
        MountainBackdrop backdrop = new() { Name = "MountainBackdrop" };
        (Color haze, Color peak) = Palette(kingdom);
        // äußerer Ring und innerer, etwas dunklerer Ring
        backdrop.AddRing(86f, 36f, haze, peak, seed * 1.9f);
        // The inner ring is smaller (74 m, 24 m high) and 12 % darker. Its shader seed is offset
        // by 2.1 so its outline differs from the outer ring.
        backdrop.AddRing(74f, 24f, haze.Darkened(0.12f), peak.Darkened(0.12f), seed * 1.9f + 2.1f);
        parent.AddChild(backdrop);
        return backdrop;
    }

    public override void _Process(double delta)
    {
        Camera3D camera = GetViewport().GetCamera3D();
        if (camera != null)
        {
            Vector3 eye = camera.GlobalPosition;
            // Following Y as well keeps the ring bottoms 14 m below the eye, so the 36 m outer
            // ring always reaches 22 m above it.
            GlobalPosition = new Vector3(eye.X, eye.Y - BaseDrop, eye.Z);
        }
    }

    private void AddRing(float radius, float height, Color haze, Color peak, float seed)
    {
        // Each ring gets its own material because the colours and the seed are set per ring.
        ShaderMaterial material = new()
        {
            Shader = GD.Load<Shader>(ShaderPath)
        };
        material.SetShaderParameter("haze_color", haze);
        material.SetShaderParameter("peak_color", peak);
        material.SetShaderParameter("seed", seed);
        // Without caps and shadows the tube is only seen from inside as a wall. Lifting it by half
        // its height puts its bottom edge at the node origin.
        MeshInstance3D mesh = new()
        {
            Mesh = new CylinderMesh
            {
                TopRadius = radius,
                BottomRadius = radius,
                Height = height,
                RadialSegments = 96,
                Rings = 1,
                CapTop = false,
                CapBottom = false,
            },
            MaterialOverride = material,
            Position = new Vector3(0f, height / 2f, 0f),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(mesh);
    }

    /// <summary>
    /// Kingdoms other than Red and Blue share the neutral grey-blue palette.
    /// </summary>
    private static (Color haze, Color peak) Palette(KingdomId kingdom) => kingdom switch
    {
        KingdomId.Red => (new Color(0.82f, 0.68f, 0.62f), new Color(0.60f, 0.45f, 0.42f)),
        KingdomId.Blue => (new Color(0.62f, 0.74f, 0.86f), new Color(0.42f, 0.56f, 0.72f)),
        _ => (new Color(0.64f, 0.72f, 0.78f), new Color(0.44f, 0.54f, 0.60f)),
    };
}
