/*
 * Builds a full-screen loading screen in code and fills it with an image, title and text chosen
 * for a level and kingdom. _Ready stacks the layers, and SetTarget either applies a screen
 * directly or waits for the node to become ready. When a screen was already showing, Apply fades
 * the image out and back in. ShowProgress feeds real fractions to the private LoadingBar, which
 * draws at once and also eases forward on its own each frame.
 */
using Godot;

// Full-screen loading screen built from ColorRect/TextureRect/Label nodes. Shown until the world
// scene is ready. Shows an image, a title and a text or tip for the target level and kingdom.
public partial class LoadingScreenView : Control
{
    static readonly Color Gold = new Color(0.86f, 0.68f, 0.3f);
    static readonly Color TitleColor = new Color(1.0f, 0.9f, 0.62f);
    static readonly Color Outline = new Color(0.05f, 0.03f, 0.0f);

    private TextureRect _image;
    private Label _title;
    private Label _text;
    private LoadingBar _bar;
    /// <summary>
    /// Set by SetTarget; _Ready reads it so the generic screen never overwrites a target that was
    /// given before the node became ready.
    /// </summary>
    private bool _hasTarget;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Children draw in the order they are added: background, then image, then a 25% black dim,
        // then both shades, then the title and the bottom box.
        AddChild(Rect(new ColorRect { Color = new Color(0.02f, 0.02f, 0.04f) }));

        _image = new TextureRect { ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered };
        AddChild(Rect(_image));
        AddChild(Rect(new ColorRect { Color = new Color(0, 0, 0, 0.25f) }));
        AddChild(Shade(true));
        AddChild(Shade(false));

        _title = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _title.AddThemeFontSizeOverride("font_size", 54);
        _title.AddThemeColorOverride("font_color", TitleColor);
        _title.AddThemeColorOverride("font_outline_color", Outline);
        _title.AddThemeConstantOverride("outline_size", 12);
        _title.SetAnchorsPreset(LayoutPreset.TopWide);
        _title.OffsetLeft = 24;
        _title.OffsetRight = -24;
        _title.OffsetTop = 56;
        AddChild(_title);

        var bottom = new VBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore,
            GrowVertical = GrowDirection.Begin,
        };
        bottom.AddThemeConstantOverride("separation", 18);
        bottom.SetAnchorsPreset(LayoutPreset.BottomWide);
        bottom.OffsetLeft = 32;
        bottom.OffsetRight = -32;
        bottom.OffsetBottom = -40;
        AddChild(bottom);
        _text = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _text.AddThemeFontSizeOverride("font_size", 24);
        _text.AddThemeColorOverride("font_color", new Color("f2e2c0"));
        _text.AddThemeColorOverride("font_outline_color", Outline);
        _text.AddThemeConstantOverride("outline_size", 6);
        bottom.AddChild(_text);
        _bar = new LoadingBar { CustomMinimumSize = new Vector2(0, 6), MouseFilter = MouseFilterEnum.Ignore };
        bottom.AddChild(_bar);

        if (!_hasTarget) ShowUnknown();
    }

    // Generic screen while the target is unknown (cold start before login data).
    private void ShowUnknown()
    {
        _image.Texture = LoadingImages.Load("login");
        _title.Text = string.Empty;
        ApplyText(Pick(0, GameSession.Kingdom));
    }

    // Updates for the known target and fades to the matching screen.
    public void SetTarget(int level, KingdomId kingdom)
    {
        // Fading only makes sense once something was visible: either an earlier target or a node
        // already in the tree.
        var wasShown = _hasTarget || IsInsideTree();
        _hasTarget = true;
        // Before _Ready the labels do not exist yet, so the update waits for the Ready signal and
        // applies without a fade.
        if (!IsNodeReady()) Ready += () => Apply(level, kingdom, false);
        else Apply(level, kingdom, wasShown);
    }

    private void Apply(int level, KingdomId kingdom, bool fade)
    {
        var screen = Pick(level, kingdom);
        var texture = LoadingImages.Load(LoadingScreens.ImageFor(screen, level, kingdom));
        // A null screen makes the ?. chain yield null, which fails the > 0 test, so the map name
        // is used; the map name is also used for an empty TitleKey.
        var title = screen?.TitleKey.Length > 0 ? TKeys.Tr(screen.TitleKey) : MapNames.For(level, kingdom);
        if (!fade)
        {
            _image.Texture = texture;
            _title.Text = title;
            ApplyText(screen);
            return;
        }
        var tween = CreateTween();
        // Only the image alpha animates: 0.15 s to transparent, then the texture, title and text
        // swap at that point, then 0.25 s back to opaque.
        tween.TweenProperty(_image, "modulate:a", 0.0f, 0.15);
        tween.TweenCallback(Callable.From(() => { _image.Texture = texture; _title.Text = title; ApplyText(screen); }));
        tween.TweenProperty(_image, "modulate:a", 1.0f, 0.25);
    }

    // Completes the load bar.
    public void Finish()
    {
        _bar?.Finish();
    }

    // Real progress of the network bootstrap: the bar never moves backwards while the screen is up.
    public void ShowProgress(float fraction)
    {
        if (_bar == null) return;
        _bar.SetProgress(fraction);
        // Draws a frame immediately, so the new bar value appears even if no regular frame runs
        // before the next progress call.
        RenderingServer.ForceDraw();
    }

    private void ApplyText(LoadingScreenDto screen)
    {
        var line = screen?.TextKey.Length > 0 ? TKeys.Tr(screen.TextKey) : string.Empty;
        // A tip line is inserted into the translated LOADING_TIP format; empty lines stay empty so
        // no bare tip prefix appears.
        _text.Text = screen != null && screen.Tip && line.Length > 0 ? string.Format(TKeys.Tr("LOADING_TIP"), line) : line;
    }

    private static LoadingScreenDto Pick(int level, KingdomId kingdom)
    {
        LoadingScreens.Reset();
        return LoadingScreens.Pick(level, kingdom, GameBootstrap.Random);
    }

    private static Control Rect(Control control)
    {
        control.MouseFilter = MouseFilterEnum.Ignore;
        control.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        return control;
    }

    // top/bottom gradient shade so the text is readable over any image.
    private static Control Shade(bool top)
    {
        var gradient = new Gradient();
        // The top shade fades from 0.7 alpha down to clear; the bottom shade fades from clear down
        // to 0.85 behind the text.
        gradient.SetColor(0, new Color(0, 0, 0, top ? 0.7f : 0.0f));
        gradient.SetColor(1, new Color(0, 0, 0, top ? 0.0f : 0.85f));
        var shade = new TextureRect
        {
            Texture = new GradientTexture2D { Gradient = gradient, FillFrom = new Vector2(0, 0), FillTo = new Vector2(0, 1), Width = 4, Height = 64 },
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        shade.SetAnchorsAndOffsetsPreset(top ? LayoutPreset.TopWide : LayoutPreset.BottomWide);
        // Anchors with zero offsets make the top shade cover the top 35% and the bottom shade
        // cover 55%–100% of the height.
        shade.AnchorTop = top ? 0.0f : 0.55f;
        shade.AnchorBottom = top ? 0.35f : 1.0f;
        shade.OffsetTop = 0;
        shade.OffsetBottom = 0;
        return shade;
    }

    // The load bar. Never goes back: without real progress it climbs towards 90% with an
    // asymptote, with real progress it follows that value, and Finish() gives it the rest.
    private partial class LoadingBar : Control
    {
        private float _time;
        private float _shown;
        private float _real = -1.0f; // real progress from the network bootstrap; -1 without data
        private bool _done;

        public void Finish()
        {
            _done = true;
        }

        public void SetProgress(float fraction)
        {
            // The 0.99 cap leaves the last step to Finish: a fraction of 1.2 becomes 0.99.
            _real = Mathf.Clamp(fraction, 0.0f, 0.99f);
            _shown = Mathf.Max(_shown, _real);
            var canvas = GetCanvasItem();
            // The bar is at most 640 px wide and centred: with Size.X = 1000, barWidth = 640 and x
            // = 180.
            var barWidth = Mathf.Min(Size.X, 640.0f);
            // Before layout gives the control a size, nothing is drawn, but _real and _shown are
            // already stored for _Process to use.
            if (barWidth <= 0.0f || Size.Y <= 0.0f) return;
            var x = (Size.X - barWidth) / 2.0f;
            // Draws straight onto this control's canvas item, outside _Draw, so the ForceDraw in
            // ShowProgress shows the new width.
            RenderingServer.CanvasItemClear(canvas);
            RenderingServer.CanvasItemAddRect(canvas, new Rect2(x, 0, barWidth, Size.Y), new Color(0, 0, 0, 0.55f));
            RenderingServer.CanvasItemAddRect(canvas, new Rect2(x, 0, barWidth * _shown, Size.Y), Gold);
        }

        public override void _Process(double delta)
        {
            _time += (float)delta;
            // Without real data the target creeps toward 0.9: at t = 4 s it is 0.9·(1−e⁻¹) ≈ 0.57,
            // and at 8 s it is ≈ 0.78.
            var target = _done ? 1.0f : (_real >= 0.0f ? _real : 0.9f * (1.0f - Mathf.Exp(-_time / 4.0f)));
            // The lerp weight is delta·4, or delta·12 after Finish, capped at 1: at 60 fps that
            // closes about 7% of the gap per frame. Max keeps the bar from moving back if a lower
            // real value arrives.
            _shown = Mathf.Max(_shown, Mathf.Lerp(_shown, target, Mathf.Min(1.0f, (float)delta * (_done ? 12.0f : 4.0f))));
            QueueRedraw();
        }

        public override void _Draw()
        {
            var barWidth = Mathf.Min(Size.X, 640.0f);
            var x = (Size.X - barWidth) / 2.0f;
            DrawRect(new Rect2(x, 0, barWidth, Size.Y), new Color(0, 0, 0, 0.55f), true);
            DrawRect(new Rect2(x, 0, barWidth * _shown, Size.Y), Gold);
            // The unfilled 1 px rect draws a border over the full track.
            DrawRect(new Rect2(x, 0, barWidth, Size.Y), new Color(0.45f, 0.34f, 0.15f, 0.9f), false, 1.0f);
        }
    }
}
