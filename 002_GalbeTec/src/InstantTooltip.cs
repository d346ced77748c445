using Godot;

/// <summary>
/// Einheitlicher, verzögerungsfreier Tooltip.
/// Godots eingebauter TooltipText erscheint erst nach einer Verzögerung;
/// dieser Tooltip sitzt an der aktuellen Mausposition des Viewports,
/// bleibt im sichtbaren Viewport und weicht am rechten Rand nach links aus.
/// Es gibt genau eine Instanz, die bei Bedarf angelegt wird, damit zwei
/// Tooltips nie gleichzeitig sichtbar sind.
/// </summary>
public partial class InstantTooltip : CanvasLayer
{
    static InstantTooltip _instance;

    PanelContainer _panel;
    Label _title;
    Label _body;
    Control _owner;

    /// <summary>Zeigt text (einzeilig; mehrzeilig: ab Zeile 2 Unterzeile)
    /// sofort an. owner muss Control sein, damit Gültigkeit und Sichtbarkeit
    /// geprüft werden können.</summary>
    public static void Show(Control owner, string text)
    {
        // Null or empty text shows nothing, and an owner that is freed or outside the tree is
        // rejected before the shared instance is touched.
        if (string.IsNullOrEmpty(text) || !GodotObject.IsInstanceValid(owner) || owner.GetTree() == null)
            return;
        // The single instance is created again if the one before it was freed, for example when
        // the scene tree was swapped.
        if (_instance == null || !GodotObject.IsInstanceValid(_instance))
        {
            _instance = new InstantTooltip();
            owner.GetTree().Root.AddChild(_instance);
        }
        _instance.Open(owner, text);
    }

    /// <summary>Blendet den Tooltip aus, falls er noch zu owner gehört.</summary>
    public static void Hide(Control owner)
    {
        // Only the current owner may hide the panel, so a late Hide from a control the pointer
        // already left cannot close a tooltip that a newer owner opened.
        if (_instance != null && GodotObject.IsInstanceValid(_instance) && _instance._owner == owner)
        {
            _instance._panel.Visible = false;
            _instance._owner = null;
        }
    }

    public override void _Ready()
    {
        Layer = 120;
        _panel = new PanelContainer { Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
        StyleBoxFlat box = new StyleBoxFlat { BgColor = new Color(0.05f, 0.045f, 0.04f, 0.96f), BorderColor = new Color("8a6a35") };
        box.SetBorderWidthAll(1);
        box.SetCornerRadiusAll(3);
        box.SetContentMarginAll(7f);
        _panel.AddThemeStyleboxOverride("panel", box);
        VBoxContainer col = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        col.AddThemeConstantOverride("separation", 2);
        _title = DarkStyle.Label(string.Empty, 14, DarkStyle.TitleText);
        _body = DarkStyle.Label(string.Empty);
        col.AddChild(_title);
        col.AddChild(_body);
        _panel.AddChild(col);
        AddChild(_panel);
    }

    public override void _Process(double delta)
    {
        // Owner verschwunden → ausblenden (verwaiste Sichtbarkeit verhindern).
        if (!_panel.Visible)
            return;
        // A hidden or freed owner never sends Hide, so each frame checks it here to avoid a
        // tooltip left showing with no owner.
        if (_owner == null || !GodotObject.IsInstanceValid(_owner) || !_owner.IsVisibleInTree())
        {
            _panel.Visible = false;
            _owner = null;
            return;
        }
        Place();
    }

    void Open(Control owner, string text)
    {
        _owner = owner;
        int split = text.IndexOf('\n');
        _title.Text = split < 0 ? text : text.Substring(0, split);
        _body.Text = split < 0 ? string.Empty : text.Substring(split + 1);
        _body.Visible = _body.Text.Length > 0;
        // Resetting the size lets the panel shrink to fit shorter text; otherwise it would keep
        // the width of the previous, longer hint.
        _panel.Size = Vector2.Zero;
        _panel.Visible = true;
        Place();
    }

    void Place()
    {
        Vector2 view = _panel.GetViewportRect().Size;
        Vector2 size = _panel.GetCombinedMinimumSize();
        Vector2 pos = _panel.GetViewport().GetMousePosition() + new Vector2(16f, 18f);
        // When the panel would cross the right edge it flips to the left of the pointer. With the
        // pointer at 900 and a width of 200 it lands at 690.
        if (pos.X + size.X > view.X - 4f)
            pos.X = _panel.GetViewport().GetMousePosition().X - size.X - 10f;
        if (pos.Y + size.Y > view.Y - 4f)
            pos.Y = view.Y - size.Y - 4f;
        // The clamp comes last so the panel stays at least 4 pixels inside the top and left edges,
        // even after the flip or the bottom adjustment.
        _panel.Position = pos.Max(new Vector2(4f, 4f));
    }
}
