using Godot;

/// <summary>
/// Window drawn from one painted artwork: the frame art is cut out of its image and every
/// layout coordinate is given in that image's pixels (see P and Z). Holder carries the art as
/// its first child, then the labels and buttons placed over it.
/// </summary>
public abstract partial class PaintedWindow : GameWindow
{
    public static readonly Color Cream = new("f2e2c0");
    public static readonly Color Gold = new("e7c98a");
    public static readonly Color Muted = new("b9a57c");

    private Vector2 _origin = Vector2.Zero;
    private float _scale = 1f;

    protected Control Holder { get; private set; }

    /// <summary>Artwork point to window point: subtract the cut-out origin, then scale.</summary>
    protected Vector2 P(float x, float y) => new((x - _origin.X) * _scale, (y - _origin.Y) * _scale);
    protected Vector2 Z(float w, float h) => new(w * _scale, h * _scale);

    /// <summary>Places the window and lays the art region origin..origin+size of the image at the given scale.</summary>
    protected void Build(string path, Vector2 origin, Vector2 size, float scale = 0.32f,
        LayoutPreset preset = LayoutPreset.CenterTop, bool fromRight = false, float margin = EdgeMargin)
    {
        _origin = origin;
        _scale = scale;
        Place(preset, fromRight, margin);
        // The artwork is the frame, so the panel style stays empty.
        AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
        CustomMinimumSize = Z(size.X, size.Y);
        Holder = new Control { MouseFilter = MouseFilterEnum.Ignore };
        AddChild(Holder);
        Holder.AddChild(new TextureRect
        {
            Texture = new AtlasTexture { Atlas = GD.Load<Texture2D>(path), Region = new Rect2(origin, size) },
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            Size = Z(size.X, size.Y),
            MouseFilter = MouseFilterEnum.Stop,
        });
    }

    /// <summary>The window's title on its painted band; it is also the drag handle.</summary>
    protected Label Title(string text, float x = 390f, float y = 62f, float w = 380f, float h = 75f,
        int size = 15, bool shadow = false, bool centered = true)
    {
        Label label = Text(Holder, text, x, y, w, h, size, Gold,
            centered ? HorizontalAlignment.Center : HorizontalAlignment.Left);
        if (shadow)
            label.AddThemeColorOverride("font_shadow_color", new Color(0f, 0f, 0f, 0.8f));
        MakeDraggable(label);
        return label;
    }

    /// <summary>A transparent button over the painted close mark.</summary>
    protected void CloseButton(float x = 1018f, float y = 80f, float w = 56f, float h = 56f)
        => Hot(Holder, x, y, w, h, string.Empty).Pressed += Hide;

    /// <summary>A flat button over painted art: only a warm wash on hover and press.</summary>
    protected Button Hot(Control parent, float x, float y, float w, float h, string text, int size = 14, bool toggle = false)
    {
        var button = new Button
        {
            Text = text, Flat = true, ToggleMode = toggle, FocusMode = FocusModeEnum.None, ClipText = true,
            Position = P(x, y), Size = Z(w, h),
        };
        button.AddThemeFontSizeOverride("font_size", size);
        button.AddThemeColorOverride("font_color", Cream);
        button.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.9f));
        button.AddThemeConstantOverride("outline_size", 4);
        button.AddThemeStyleboxOverride("normal", new StyleBoxEmpty());
        button.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        button.AddThemeStyleboxOverride("hover", new StyleBoxFlat { BgColor = new Color(1f, 0.9f, 0.6f, 0.13f) });
        button.AddThemeStyleboxOverride("pressed", new StyleBoxFlat { BgColor = new Color(1f, 0.85f, 0.45f, 0.3f) });
        ClickFlash.Attach(button);
        parent.AddChild(button);
        return button;
    }

    /// <summary>An outlined label in artwork coordinates.</summary>
    protected Label Text(Control parent, string text, float x, float y, float w, float h, int size, Color color,
        HorizontalAlignment alignment = HorizontalAlignment.Left)
    {
        var label = new Label
        {
            Text = text,
            Position = P(x, y),
            Size = Z(w, h),
            HorizontalAlignment = alignment,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
            ClipText = true,
        };
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", color);
        label.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.85f));
        label.AddThemeConstantOverride("outline_size", 3);
        parent.AddChild(label);
        return label;
    }
}
