using Obverio.Shared;
using Godot;

/// <summary>The two ways a skill can draw: the hand-painted chip that
/// ships with it, or the flat glyph filled in with its colour when no
/// painted one has been made yet.</summary>
public static class SkillIcon
{
    const string Fallback = "res://assets/icons/star.svg";

    /// <summary>
    /// Only a .png path counts as a painted chip; any other path is drawn as a tinted glyph.
    /// </summary>
    public static bool IsPainted(SkillInfo skill) =>
        skill.IconPath.EndsWith(".png", StringComparison.OrdinalIgnoreCase);

    public static Texture2D Load(SkillInfo skill) =>
        GD.Load<Texture2D>(ResourceLoader.Exists(skill.IconPath) ? skill.IconPath : Fallback);

    /// <summary>Painted chips ship their own colour, so they draw as-is.
    /// The glyph is uncoloured and takes the skill's colour instead.</summary>
    public static Color Tint(SkillInfo skill, bool learned)
    {
        var tint = IsPainted(skill) ? Colors.White : GameBootstrap.ToGodot(skill.Color);
        // Unlearned skills are darkened, the glyph slightly more than a painted chip.
        return learned ? tint : tint.Darkened(IsPainted(skill) ? 0.55f : 0.6f);
    }
}
