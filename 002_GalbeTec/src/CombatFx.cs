/*
 * Spawns short-lived combat visuals with tweens: floating labels, ground markers for skill casts,
 * and brief position or scale jolts of a model. The label and the marker are freed by their own
 * tweens when they finish, so callers need no cleanup. No state is shared between calls.
 */
using Godot;

/// <summary>Combat feedback: floating damage numbers, skill markers and model motion.</summary>
public static class CombatFx
{
    const float TextRise = 1.4f;
    const float TextTime = 1.0f;

    /// <summary>A short-lived quad above <paramref name="anchor"/>; rises and fades.</summary>
    public static void FloatingText(Node3D anchor, string text, Color color, float height = 2f,
        float size = 0.006f)
    {
        // TopLevel keeps the label at its own global position, so it rises in place even if the
        // anchor moves; as a child it is still freed with the anchor.
        var label = new Label3D
        {
            Text = text,
            Modulate = color,
            OutlineModulate = Colors.Black,
            OutlineSize = 10,
            PixelSize = size,
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            NoDepthTest = true,
            FontSize = 48,
            TopLevel = true
        };
        anchor.AddChild(label);
        // The random sideways offset of up to 0.3 keeps numbers from hits that land together from
        // stacking.
        Vector3 start = anchor.GlobalPosition + Vector3.Up * height
            + new Vector3((float)GD.RandRange(-0.3, 0.3), 0, 0);
        label.GlobalPosition = start;
        Tween tween = label.CreateTween().SetParallel(true);
        tween.TweenProperty(label, "global_position", start + Vector3.Up * TextRise, TextTime);
        // The fade starts halfway and ends at 1.5 s; Chain waits for both parallel tweens, so the
        // label is freed after 1.5 s.
        tween.TweenProperty(label, "modulate:a", 0f, TextTime).SetDelay(TextTime * 0.5f);
        tween.Chain().TweenCallback(Callable.From(label.QueueFree));
    }

    /// <summary>Ground marker for a cast, derived from the skill's own shape values.</summary>
    public static void SkillEffect(Node3D caster, SkillInfo skill, Color color, float size)
    {
        var material = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            AlbedoColor = new Color(color.R, color.G, color.B, 0.75f),
            CullMode = BaseMaterial3D.CullModeEnum.Disabled
        };
        var marker = new MeshInstance3D { CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            MaterialOverride = material };
        float fade = 0.35f;
        caster.AddChild(marker);
        switch (skill.Shape)
        {
            case SkillShape.Circle:
                // The outer radius is 1, so scaling x and z to skill.Range makes the ring's radius
                // equal the range: Range 4 grows from 0.2 to 4 in 0.35 s.
                marker.Mesh = new TorusMesh { InnerRadius = 0.9f, OuterRadius = 1f,
                    Rings = 48, RingSegments = 6 };
                marker.Position = new Vector3(0, 0.15f, 0);
                marker.Scale = new Vector3(0.2f, 0.05f, 0.2f);
                marker.CreateTween().TweenProperty(marker, "scale",
                    new Vector3(skill.Range, 0.05f, skill.Range), fade);
                break;
            case SkillShape.Buff:
                marker.Mesh = new TorusMesh { InnerRadius = 0.7f, OuterRadius = 0.85f,
                    Rings = 32, RingSegments = 6 };
                marker.Position = new Vector3(0, 0.1f, 0);
                marker.Scale = new Vector3(1f, 0.1f, 1f);
                marker.CreateTween().TweenProperty(marker, "position:y",
                    2f, 0.6f);
                fade = 0.6f;
                break;
            default:
                // Line skills extend Width to each side; other shapes get a box 1.2 times as wide
                // as it is long.
                float width = skill.Shape == SkillShape.Line ? skill.Width * 2f : skill.Range * 1.2f;
                marker.Mesh = new BoxMesh { Size = new Vector3(width, 0.08f, skill.Range) };
                // Shifting by half the range puts the box's back edge at the caster, so it reaches
                // Range forward along -Z.
                marker.Position = new Vector3(0, 0.4f, -skill.Range * 0.5f);
                break;
        }
        // This separate tween runs alongside the shape tween and frees the marker once it is
        // transparent.
        Tween tween = marker.CreateTween();
        tween.TweenProperty(material, "albedo_color:a", 0f, fade);
        tween.TweenCallback(Callable.From(marker.QueueFree));
    }

    /// <summary>Quick forward dash of the model, returns on its own.</summary>
    public static void Lunge(Node3D model)
    {
        Tween tween = model.CreateTween();
        // Both steps run in sequence, 0.22 s in all, and end at the parent's origin.
        tween.TweenProperty(model, "position", new Vector3(0, 0, -0.4f), 0.08f);
        tween.TweenProperty(model, "position", Vector3.Zero, 0.14f);
    }

    /// <summary>A tiny squash so the blow is visible even without an attack animation.</summary>
    public static void Hurt(Node3D model, Vector3 scale)
    {
        // Returning to the passed rest scale keeps overlapping hits from compounding the 1.12
        // growth.
        Tween tween = model.CreateTween();
        tween.TweenProperty(model, "scale", scale * 1.12f, 0.06f);
        tween.TweenProperty(model, "scale", scale, 0.12f);
    }
}
