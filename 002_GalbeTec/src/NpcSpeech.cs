/*
 * Shows an occasional speech bubble above a villager, drawn as 2D controls on its own canvas layer
 * and moved each frame to the screen point of this 3D node. Attach adds the node only for kinds
 * that have sayings. _Process counts a random wait down while the bubble is hidden, and Say fills,
 * sizes and shows the bubble once the camera is in range. While the bubble is shown it fades in
 * and out, Follow re-anchors it, and HideBubble ends it. The wait is not counted down while a
 * saying is on screen.
 */
using Godot;

/// <summary>
/// Eine schwebende Dorfbewohner-Stimme: Wer einen Dorfbewohner eine Weile stehen lässt, hört ihn ab und zu.
/// </summary>
public partial class NpcSpeech : Node3D
{
    private const float BubbleHeight = 2.2f;
    private const int FontSize = 13;
    private const float MaxTextWidth = 200f;
    private const int MaxChars = 120;
    private const float PointerHeight = 6f;
    private const float FadeSeconds = 0.35f;
    private const float GapAboveHead = 14f;

    private readonly RandomNumberGenerator _rng = new();
    private NpcKind _kind;
    private CanvasLayer _layer = null!;
    private PanelContainer _panel = null!;
    private Label _label = null!;
    private Polygon2D _pointer = null!;
    private double _timer;
    private double _shown;
    private double _age;
    private int _last = -1;

    public static void Attach(Npc npc)
    {
        if (NpcSpeechDatabase.For(npc.Kind).Count == 0)
        {
            return;
        }
        npc.AddChild(new NpcSpeech
        {
            Name = nameof(NpcSpeech),
            _kind = npc.Kind,
            Position = new Vector3(0f, BubbleHeight, 0f),
        });
    }

    public override void _Ready()
    {
        _rng.Randomize();
        // The first wait is shorter than later ones can be, so villagers may speak soon after the
        // level loads.
        _timer = _rng.RandfRange(2f, NpcSpeechDatabase.File.MaxSeconds);
        // A CanvasLayer draws in screen space on top of the 3D view, so the bubble is not hidden
        // by scenery.
        _layer = new CanvasLayer { Layer = 5 };
        AddChild(_layer);
        // Ignoring the mouse keeps the bubble from taking clicks meant for the game.
        _panel = new PanelContainer { Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
        var frame = new StyleBoxFlat
        {
            BgColor = new Color(DarkStyle.Background.R, DarkStyle.Background.G, DarkStyle.Background.B, 0.78f),
            BorderColor = DarkStyle.Border,
            ContentMarginLeft = 7f, ContentMarginRight = 7f,
            ContentMarginTop = 4f, ContentMarginBottom = 4f,
        };
        frame.SetBorderWidthAll(1);
        frame.SetCornerRadiusAll(5);
        _panel.AddThemeStyleboxOverride("panel", frame);
        _label = new Label
        {
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _label.AddThemeFontSizeOverride("font_size", FontSize);
        _label.AddThemeColorOverride("font_color", DarkStyle.Text);
        _panel.AddChild(_label);
        _layer.AddChild(_panel);
        // Triangle with its tip PointerHeight below its base. As a child of the panel it moves
        // with the panel and fades with its Modulate.
        _pointer = new Polygon2D
        {
            Polygon = [new(-5f, 0f), new(5f, 0f), new(0f, PointerHeight)],
            Color = new Color(DarkStyle.Border.R, DarkStyle.Border.G, DarkStyle.Border.B, 0.9f),
        };
        _panel.AddChild(_pointer);
        // Der Zeiger folgt dem Panel mit.
        _pointer.TopLevel = false;
    }

    public override void _Process(double delta)
    {
        if (_panel.Visible)
        {
            _shown -= delta;
            _age += delta;
            if (_shown <= 0)
            {
                HideBubble();
                return;
            }
            // Alpha ramps up over the first FadeSeconds and down over the last ones. Example: 0.1
            // s after showing, 0.1 / 0.35 gives about 0.29.
            float fade = Mathf.Min(Mathf.Min((float)_age / FadeSeconds, (float)_shown / FadeSeconds), 1f);
            _panel.Modulate = new Color(1f, 1f, 1f, Mathf.Clamp(fade, 0f, 1f));
            Follow();
            return;
        }
        _timer -= delta;
        if (_timer > 0)
        {
            return;
        }
        var file = NpcSpeechDatabase.File;
        // The wait is reset before the range check, so an out-of-range villager stays silent for a
        // whole new interval. Max stops MinSeconds above MaxSeconds from inverting the range.
        _timer = _rng.RandfRange(file.MinSeconds, Mathf.Max(file.MinSeconds, file.MaxSeconds));
        // Weit weg hört keiner zu.
        if (GetViewport().GetCamera3D() is not { } camera || camera.GlobalPosition.DistanceTo(GlobalPosition) > file.Range)
        {
            return;
        }
        Say(file);
    }

    private void Say(NpcSpeechFile file)
    {
        var sayings = NpcSpeechDatabase.For(_kind);
        if (sayings.Count == 0)
        {
            return;
        }
        int pick = _rng.RandiRange(0, sayings.Count - 1);
        // Stops the same saying from coming twice in a row. Example: 3 sayings, last 2, pick 2
        // gives (2 + 1) % 3 = 0.
        if (sayings.Count > 1 && pick == _last)
        {
            pick = (pick + 1) % sayings.Count;
        }
        _last = pick;
        var text = sayings[pick].Resolve();
        text = text.Length > MaxChars ? text[..MaxChars] + "…" : text;
        _label.Text = text;
        // Die Breite des umbrechenden Labels: die Breite des Textes, höchstens aber die Höchstbreite.
        float width = Mathf.Min(_label.GetThemeFont("font").GetStringSize(text, fontSize: FontSize).X + 2f, MaxTextWidth);
        // Fixes the label width, so short texts get a narrow bubble and long ones wrap at 200
        // pixels.
        _label.CustomMinimumSize = new Vector2(width, 0f);
        // Shrinks the panel to its new minimum size, so it does not keep the size of a longer
        // earlier text.
        _panel.ResetSize();
        _shown = file.ShowSeconds;
        _age = 0;
        // Starts fully transparent so the fade in _Process starts from zero.
        _panel.Modulate = new Color(1f, 1f, 1f, 0f);
        _panel.Visible = true;
        Follow();
    }

    private void Follow()
    {
        if (GetViewport().GetCamera3D() is not { } camera || camera.IsPositionBehind(GlobalPosition))
        {
            // Hides the bubble only through alpha, so it stays visible as a node and its display
            // time keeps running.
            _panel.Modulate = new Color(1f, 1f, 1f, 0f);
            return;
        }
        var anchor = camera.UnprojectPosition(GlobalPosition);
        var size = _panel.GetCombinedMinimumSize();
        _panel.Size = size;
        // Centers the panel horizontally over the anchor and raises its bottom edge by the pointer
        // height plus the gap above the head.
        _panel.Position = new Vector2(anchor.X - size.X * 0.5f, anchor.Y - size.Y - PointerHeight - GapAboveHead);
        // The pointer sits at the bottom center, one pixel up, so it overlaps the panel's 1-pixel
        // border.
        _pointer.Position = new Vector2(size.X * 0.5f, size.Y - 1f);
    }

    private void HideBubble()
    {
        // The next wait was already set before Say ran, so the countdown goes on from that value.
        _panel.Visible = false;
    }
}
