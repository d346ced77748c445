/*
 * Shows a bottom-centred mining progress panel on its own canvas layer. Create adds the layer to a
 * parent, and _Ready builds a hidden panel with a translated caption above a bar that runs from 0
 * to 1. Callers show it at zero with Begin, move it with SetProgress, then hide and reset it with
 * End.
 */
using Godot;

/// <summary>
/// Overhead mining-progress bar drawn above the player while mining.
/// </summary>
public partial class MiningBar : CanvasLayer
{
    private PanelContainer _panel;
    private ProgressBar    _bar;
    private Label          _label;

    public static MiningBar Create(Node parent)
    {
        // Layer 6 draws this above canvas layers with a lower number, such as the default layer 0.
        var bar = new MiningBar { Name = "MiningBar", Layer = 6 };
        parent.AddChild(bar);
        return bar;
    }

    public override void _Ready()
    {
        _panel = new PanelContainer
        {
            Visible = false,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(300, 0)
        };
        _panel.SetAnchorsPreset(Control.LayoutPreset.CenterBottom);
        // With the centre-bottom anchors, these offsets give a panel 300 pixels wide and 54 tall
        // (230 minus 176), with its lower edge 176 pixels above the bottom of the screen.
        _panel.OffsetLeft = -150; _panel.OffsetRight = 150;
        _panel.OffsetTop = -230;  _panel.OffsetBottom = -176;
        _panel.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color(0.06f, 0.07f, 0.09f, 0.82f),
            BorderColor = new Color("a58a4a"),
            BorderWidthLeft = 2, BorderWidthRight = 2, BorderWidthTop = 2, BorderWidthBottom = 2,
            CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6,
            ContentMarginLeft = 12, ContentMarginRight = 12, ContentMarginTop = 6, ContentMarginBottom = 8
        });
        AddChild(_panel);

        var box = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        box.AddThemeConstantOverride("separation", 4);
        _panel.AddChild(box);

        _label = new Label
        {
            Text = TKeys.Tr("MINE_PROGRESS"),
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        box.AddChild(_label);

        _bar = new ProgressBar
        {
            MinValue = 0, MaxValue = 1, Value = 0,
            ShowPercentage = false,
            CustomMinimumSize = new Vector2(0, 14),
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        _bar.AddThemeStyleboxOverride("fill", new StyleBoxFlat { BgColor = new Color("e0b04a") });
        _bar.AddThemeStyleboxOverride("background", new StyleBoxFlat { BgColor = new Color(0.16f, 0.16f, 0.18f, 1f) });
        box.AddChild(_bar);
    }

    public void Begin() => SetShown(true, 0);

    public void SetProgress(double fraction)
    {
        // Does nothing until _Ready has built the bar. Out-of-range input is clamped, so 1.4 shows
        // as full and -0.2 as empty.
        if (_bar != null) _bar.Value = Mathf.Clamp(fraction, 0, 1);
    }

    public void End() => SetShown(false, 0);

    private void SetShown(bool shown, double value)
    {
        if (_panel != null)
        {
            _panel.Visible = shown;
            _bar.Value = value;
        }
    }
}
