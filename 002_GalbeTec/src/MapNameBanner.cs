using Godot;

/// <summary>Names the map when it first opens: big warm text at the top of the screen, held,
/// then faded away.</summary>
public partial class MapNameBanner : Label
{
    private const float ShowSeconds = 3f;
    private const float FadeSeconds = 1f;

    /// <summary>Build the one banner under <paramref name="root"/>; returns it.</summary>
    public static MapNameBanner Attach(Node root)
    {
        MapNameBanner banner = new();
        root.AddChild(banner);
        return banner;
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        // An empty name leaves the label hidden, though the tween below still runs and frees it.
        Text = MapNames.Current;
        HorizontalAlignment = HorizontalAlignment.Center;
        AddThemeFontSizeOverride("font_size", 34);
        AddThemeColorOverride("font_color", new Color(1f, 0.9f, 0.62f));
        AddThemeColorOverride("font_outline_color", new Color(0.05f, 0.03f, 0f));
        AddThemeConstantOverride("outline_size", 10);
        // Preset first, then offsets: the offsets place a 50-pixel band 120 pixels below the top
        // edge, centred horizontally.
        SetAnchorsAndOffsetsPreset(LayoutPreset.CenterTop);
        OffsetTop = 120f;
        OffsetBottom = 170f;
        Visible = Text.Length > 0;

        // Steps run in sequence: hold 3 s, fade alpha to 0 over 1 s, then free, so the banner
        // lives about 4 s in all.
        Tween tween = CreateTween();
        tween.TweenInterval(ShowSeconds);
        tween.TweenProperty(this, "modulate:a", 0f, FadeSeconds);
        tween.TweenCallback(Callable.From(QueueFree));
    }
}
