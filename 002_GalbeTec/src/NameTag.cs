using Godot;

// Kleines Namensschild fuer Monster. FixedSize haelt die Schrift in
// Schirmpixeln gleich gross.
public static class NameTag
{
    public static readonly Color LevelColor = new("9be070");
    public static readonly Color HostileColor = new("f0503c");
    public static readonly Color CalmColor = new("ee6a54");

    /// <summary>
    /// With FixedSize the size is in screen terms, so this value does not shrink with distance.
    /// </summary>
    const float PixelSize = 0.0004f;
    const int FontSize = 30;
    const int Outline = 7;

    public static void Style(Label3D label)
    {
        label.FixedSize = true;
        label.PixelSize = PixelSize;
        label.FontSize = FontSize;
        label.OutlineSize = Outline;
        label.Billboard = BaseMaterial3D.BillboardModeEnum.Enabled;
        // Drawn without depth test so the tag stays readable through walls and terrain.
        label.NoDepthTest = true;
    }

    // Einzelnes Monster: Stufe links (9be070) und Name rechts (f0503c feindlich,
    // ee6a54 ruhig). Beide Texte um ein Fuenftel der Namensbreite nach links
    // gerueckt, damit ihr gemeinsamer Block zentriert wirkt.
    public static Node3D ForMonster(string name, string level, bool hostile)
    {
        Node3D root = new();
        // Example: a 10-letter name gives 10 * 30 * 0.2 = 60 pixels to the left; empty names give
        // no shift.
        float shift = -name.Length * FontSize * 0.2f;
        // Both labels share one origin; right and left alignment put level and name on either side
        // of it, with the trailing space as the gap.
        Label3D levelLabel = new() { Text = level + " ", HorizontalAlignment = HorizontalAlignment.Right,
            Modulate = LevelColor, Offset = new Vector2(shift, 0f) };
        Label3D nameLabel = new() { Text = name, HorizontalAlignment = HorizontalAlignment.Left,
            Modulate = hostile ? HostileColor : CalmColor, Offset = new Vector2(shift, 0f) };
        Style(levelLabel);
        Style(nameLabel);
        root.AddChild(levelLabel);
        root.AddChild(nameLabel);
        return root;
    }
}
