using Godot;

/// <summary>
/// Big golden announcement when somebody claims the King "vanguard speed" chest.
/// BOTH victors and the general public see it; announcements queue with a minimum
/// on-screen time so back-to-back / simultaneous claims can never overwrite each
/// other (every claim gets read, world-event style). Server-synced via
/// CombatBridge.KingBanner (or locally for your own claim).
/// </summary>
public partial class KingBanner : CanvasLayer
{
    private const int LayerIndex = 100;             // above the HUD (10), below nothing important
    private const float FadeIn = 0.4f, FadeOut = 0.6f;
    private const float BaseHold = 4f;             // minimum seconds on screen
    private const float HoldPerChar = 0.05f;       // a longer win reads a bit longer
    private const float MaxHold = 10f;
    private const int MaxQueue = 8;

    private PanelContainer _panel;
    private Label _label;
    private readonly System.Collections.Generic.Queue<string> _queue = new();
    private float _age;
    private float _hold;
    private bool _showing;
    private static KingBanner _instance;

    /// <summary>Queue an announcement; shows right away if idle, after the current one otherwise.</summary>
    public static void Show(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || Engine.GetMainLoop() is not SceneTree tree) return;
        // Recreates the layer if it was freed, for example when the scene tree was rebuilt,
        // instead of calling into a dead object.
        if (_instance == null || !GodotObject.IsInstanceValid(_instance))
        {
            // Always processes, so banners keep fading while the tree is paused.
            _instance = new KingBanner { Layer = LayerIndex, ProcessMode = ProcessModeEnum.Always };
            tree.Root.AddChild(_instance);
        }
        _instance.Enqueue(text);
    }

    private void Enqueue(string text)
    {
        // A ninth pending line is dropped silently; the one on screen does not count toward the
        // limit.
        if (_queue.Count < MaxQueue) _queue.Enqueue(text);  // bounded; a flood drops the extras
    }

    public override void _Ready()
    {
        _panel = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        var sb = new StyleBoxFlat
        {
            BgColor = new Color(0.05f, 0.04f, 0.02f, 0.82f),
            BorderColor = new Color("ffd966"),
            CornerRadiusBottomLeft = 14, CornerRadiusBottomRight = 14,
            CornerRadiusTopLeft = 14, CornerRadiusTopRight = 14,
            ContentMarginLeft = 28, ContentMarginRight = 28, ContentMarginTop = 14, ContentMarginBottom = 14
        };
        sb.SetBorderWidthAll(3);
        _panel.AddThemeStyleboxOverride("panel", sb);
        _panel.SetAnchorsPreset(Control.LayoutPreset.CenterTop);
        _panel.GrowHorizontal = Control.GrowDirection.Both;
        _panel.OffsetTop = 56;                      // just under the hearts/gold strip

        _label = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(520, 0),  // fixed width even when empty, so the
            MouseFilter = Control.MouseFilterEnum.Ignore // panel never collapses at fade-out
        };
        _label.AddThemeFontSizeOverride("font_size", 30);
        _label.AddThemeColorOverride("font_color", new Color("ffd966"));
        _label.AddThemeColorOverride("font_outline_color", Colors.Black);
        _label.AddThemeConstantOverride("outline_size", 6);
        _panel.AddChild(_label);
        AddChild(_panel);
    }

    public override void _Process(double delta)
    {
        if (!_showing)
        {
            if (_queue.Count == 0) return;
            _label.Text = _queue.Dequeue();
            // Hold grows 0.05 s per character from a 4 s floor and caps at 10 s, so a 40-character
            // line holds 6 s and anything from 120 characters up holds 10 s.
            _hold = Mathf.Min(BaseHold + _label.Text.Length * HoldPerChar, MaxHold);
            _age = 0f;
            _showing = true;
            _panel.Visible = true;
            // Without a reset the panel keeps the size of a longer previous line and sits off
            // centre.
            _panel.ResetSize();                     // recenter for the new text
        }
        _age += (float)delta;
        float total = FadeIn + _hold + FadeOut;
        // Alpha ramps 0 to 1 over FadeIn, stays at 1 for the hold, then ramps back to 0 over
        // FadeOut; total time on screen is hold plus 1 s.
        float a = _age < FadeIn ? _age / FadeIn
                : _age > FadeIn + _hold ? 1f - (_age - FadeIn - _hold) / FadeOut
                : 1f;
        // Clamp covers the last frame, where _age can overshoot total and push the fade-out value
        // below zero.
        _panel.Modulate = new Color(1, 1, 1, Mathf.Clamp(a, 0f, 1f));
        if (_age >= total)
        {
            _showing = false;
            // The next line is picked up on the next _Process call, since this frame has already
            // passed the dequeue branch.
            _panel.Visible = false;                 // next queued line (this frame or the next)
        }
    }
}
