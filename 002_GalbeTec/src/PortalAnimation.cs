/*
 * Builds the visual effects of a portal and attaches them as new child nodes of a given parent,
 * sizing and placing everything as shares of a bounding box the caller has already measured in
 * world coordinates. Swirl gives each call its own material for the additive spiral shader and
 * places a quad in the box's opening. Flames places three particle emitters through AddFlame. The
 * compiled shader and the radial soft sprite are created on first use and then shared by every
 * portal. Gradients, materials and meshes are created new for each call.
 */
using Godot;

/// <summary>
/// Spielereigene Portal-Animation aus dem Referenzclient-Prinzip: ein Spiralwirbel
/// in den übergebenen Farben, der die Pfeilerlücke ausfüllt, und siedfarbene
/// Kreuzflammen an den beiden Pfeilern.
/// </summary>
public static class PortalAnimation
{
    // Unshaded + rotationsfreier Shader: die Spirale rotiert, nicht das Rechteck.
    private const string SwirlShader = @"
shader_type spatial;
render_mode unshaded, blend_add, cull_disabled, depth_draw_never;

uniform vec3 color_a : source_color = vec3(0.2, 0.35, 1.0);
uniform vec3 color_b : source_color = vec3(0.8, 0.9, 1.0);
uniform float strength = 0.7;
uniform float speed = 1.0;

void fragment() {
	vec2 p = (UV - vec2(0.5)) * 2.0;
	float shape = pow(abs(p.x), 3.0) + pow(abs(p.y), 4.0);
	float mask = 1.0 - smoothstep(0.55, 1.0, shape);
	float r = length(p);
	float a = atan(p.y, p.x);
	float arms = sin(a * 3.0 - log(r + 0.05) * 5.0 + TIME * speed * 2.0) * 0.5 + 0.5;
	float rings = sin(r * 14.0 - TIME * speed * 3.0) * 0.5 + 0.5;
	float core = exp(-r * 3.0);
	ALBEDO = mix(color_a, color_b, arms * 0.6 + rings * 0.4) + core * color_b * 0.6;
	ALPHA = mask * strength * (0.3 + 0.7 * arms) + core * 0.25 * mask;
}
";

    /// <summary>
    /// Compiled on the first Swirl call and reused by every later swirl material.
    /// </summary>
    private static Shader _shader;
    /// <summary>
    /// Radial soft sprite created on the first AddFlame call and used as the albedo of every flame
    /// material.
    /// </summary>
    private static GradientTexture2D _soft;

    /// <summary>Wirbel in den übergebenen Farben hinter der Pfeilerlücke.</summary>
    public static void Swirl(Node3D parent, Aabb box, float yaw, Color colorA, Color colorB,
        float widthShare = 0.66f,
        float heightShare = 0.8f,
        float centerShare = 0.47f,
        float strength = 0.7f)
    {
        // The shader is compiled only once; later calls just wrap it in a new material.
        _shader ??= new Shader { Code = SwirlShader };
        // A separate material per call lets each portal keep its own colors while sharing the
        // shader; "speed" is never set, so the shader default of 1.0 applies.
        ShaderMaterial material = new ShaderMaterial { Shader = _shader };
        material.SetShaderParameter("color_a", colorA);
        material.SetShaderParameter("color_b", colorB);
        material.SetShaderParameter("strength", strength);

        // Quad size example: a box 10 wide and 12 high with the default shares 0.66 and 0.8 gives
        // a 6.6 by 9.6 quad; the shader's cull_disabled keeps it visible from both sides.
        MeshInstance3D swirl = new MeshInstance3D
        {
            Name = "Swirl",
            Mesh = new QuadMesh { Size = new Vector2(box.Size.X * widthShare, box.Size.Y * heightShare) },
            MaterialOverride = material,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        parent.AddChild(swirl);
        Vector3 c = box.GetCenter();
        // X and Z come from the box center and Y is measured up from the box bottom: bottom 2,
        // height 12 and share 0.47 give 2 + 5.64 = 7.64.
        swirl.GlobalPosition = new Vector3(c.X, box.Position.Y + box.Size.Y * centerShare, c.Z);
        // Only the yaw is set, and it is a local rotation, so any rotation of the parent adds to
        // it.
        swirl.Rotation = new Vector3(0.0f, yaw, 0.0f);
    }

    /// <summary>Kreuzflammen an den Pfeilerkapitellen.</summary>
    public static void Flames(Node3D parent, Aabb box)
    {
        // Two side flames sit 0.36 of the width left and right of center at 0.86 of the height; a
        // third, wider and weaker flame sits near the ground toward +Z.
        Vector3 size = box.Size;
        float top = box.Position.Y + size.Y * 0.86f;
        float[] signs = { -1.0f, 1.0f };
        foreach (float side in signs)
        {
            // Example with a width of 10: the flames sit at center.X - 3.6 and center.X + 3.6 with
            // an emission half-extent of 0.6.
            AddFlame(parent, new Vector3(
                    box.GetCenter().X + side * size.X * 0.36f, top, box.GetCenter().Z),
                size.X * 0.06f, 1.0f);
        }
        // The ground flame uses 0.3 of the width as its half-extent (3.0 for a width of 10) and
        // intensity 0.7, which reduces its particle count, speed and quad size.
        AddFlame(parent,
            new Vector3(box.GetCenter().X, box.Position.Y + size.Y * 0.05f,
                box.GetCenter().Z + size.Z * 0.45f),
            size.X * 0.3f, 0.7f);
    }

    /// <summary>
    /// Intensity scales the particle count, the initial speed range and the quad size, so one value
    /// sets how large the whole flame is.
    /// </summary>
    private static void AddFlame(Node3D parent, Vector3 position, float width, float intensity)
    {
        _soft ??= SoftTexture();

        // A new Gradient starts with two points; these lines overwrite them, going from bright
        // yellow at birth to a fully transparent dark red at the end of life.
        Gradient fire = new Gradient();
        fire.SetOffset(0, 0.0f); fire.SetColor(0, new Color(1.0f, 0.92f, 0.45f, 0.9f));
        fire.SetOffset(1, 1.0f); fire.SetColor(1, new Color(0.45f, 0.04f, 0.0f, 0.0f));
        // The inserted orange point at 0.35 ends the bright phase early in each particle's
        // lifetime.
        fire.AddPoint(0.35f, new Color(1.0f, 0.5f, 0.1f, 0.75f));

        // Vertex colors act as albedo, so the ColorRamp colors tint the white soft sprite;
        // additive blending with depth writes off keeps overlapping particles from hiding each
        // other.
        StandardMaterial3D material = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            VertexColorUseAsAlbedo = true,
            AlbedoTexture = _soft,
            DepthDrawMode = BaseMaterial3D.DepthDrawModeEnum.Disabled
        };

        // Amount example: intensity 1 gives 26 particles; 0.7 gives RoundToInt(18.2) = 18, with
        // speeds of 0.7 to 1.68 instead of 1.0 to 2.4.
        CpuParticles3D flame = new CpuParticles3D
        {
            Name = "Flame",
            Amount = Mathf.RoundToInt(26 * intensity),
            Lifetime = 1.2,
            Emitting = true,
            LocalCoords = false,
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(width, 0.1f, width),
            Direction = Vector3.Up,
            Spread = 14.0f,
            InitialVelocityMin = 1.0f * intensity,
            InitialVelocityMax = 2.4f * intensity,
            Gravity = new Vector3(0.0f, 0.9f, 0.0f),
            ScaleAmountMin = 0.7f,
            ScaleAmountMax = 1.3f,
            ColorRamp = fire,
            Mesh = new QuadMesh
            {
                Size = new Vector2(1.1f, 1.6f) * intensity,
                Material = material
            },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        parent.AddChild(flame);
        // The position is in world space, so callers pass coordinates built from the world-space
        // box.
        flame.GlobalPosition = position;
    }

    /// <summary>
    /// Builds a 64 by 64 radial fill from the center to the right edge: opaque white in the middle,
    /// fading to fully transparent at half the texture width from the center.
    /// </summary>
    private static GradientTexture2D SoftTexture()
    {
        Gradient gradient = new Gradient();
        // Indices 0 and 1 are the two points a new Gradient already has; both are recolored here.
        gradient.SetColor(0, Colors.White);
        gradient.SetColor(1, new Color(1.0f, 1.0f, 1.0f, 0.0f));
        return new GradientTexture2D
        {
            Gradient = gradient,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5f, 0.5f),
            FillTo = new Vector2(1.0f, 0.5f),
            Width = 64,
            Height = 64
        };
    }
}
