/*
 * small Yes/No prompt that floats by the cursor (or lower-centre on touch) on its own canvas
 * layer, with only the latest one tracked in a static field. Ask closes the previous prompt, adds
 * a new layer to the scene root, builds the panel and records it. Place is deferred so it runs
 * once the containers have sized the panel. Yes closes and then runs the callback; No, ui_cancel
 * and leaving the tree all clear the prompt.
 */
using Godot;

// small Yes/No that appears next to the cursor, used before dropping an item.
public partial class DropConfirm : CanvasLayer
{
    /// <summary>
    /// the prompt Close will free; cleared by Close and, for the tracked one, by _ExitTree.
    /// </summary>
    private static DropConfirm _current;
    private PanelContainer _panel;

    public static void Ask(string text, System.Action onYes)
    {
        // closing first makes a second Ask replace the open prompt instead of stacking a new one
        // on it.
        Close();
        var prompt = new DropConfirm { Layer = 120 };
        ((SceneTree)Engine.GetMainLoop()).Root.AddChild(prompt);
        prompt.Build(text, onYes);
        _current = prompt;
    }

    public static void Close()
    {
        if (_current != null && GodotObject.IsInstanceValid(_current)) _current.QueueFree();
        _current = null;
    }

    private void Build(string text, System.Action onYes)
    {
        // touch mode gets bigger buttons (44 vs 28 px tall), bigger text (16 vs 12) and a wider
        // label (260 vs 210).
        bool touch = TouchUi.Active;
        float size = touch ? 44f : 28f;
        int font = touch ? 16 : 12;
        _panel = new PanelContainer();
        var panelStyle = new StyleBoxFlat { BgColor = new Color(0.08f, 0.07f, 0.06f, 0.92f), BorderColor = new Color("8a6a3a") };
        panelStyle.SetBorderWidthAll(1);
        panelStyle.SetCornerRadiusAll(6);
        panelStyle.SetContentMarginAll(8);
        _panel.AddThemeStyleboxOverride("panel", panelStyle);
        AddChild(_panel);
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 6);
        _panel.AddChild(box);

        var label = new Label
        {
            Text = text,
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(touch ? 260 : 210, 0),
        };
        label.AddThemeFontSizeOverride("font_size", font);
        label.AddThemeColorOverride("font_color", new Color("f3e3c0"));
        box.AddChild(label);

        var row = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center }; row.AddThemeConstantOverride("separation", 8);
        box.AddChild(row);
        var yes = SmallButton(TKeys.Tr("COMMON_YES"), size, font);
        // Close runs before onYes, so if the callback calls Ask again, the new prompt becomes
        // _current and is not freed.
        yes.Pressed += () => { Close(); onYes(); };
        var no = SmallButton(TKeys.Tr("COMMON_NO"), size, font);
        no.Pressed += Close;
        row.AddChild(yes);
        row.AddChild(no);
        // deferred because the panel has no final size until its containers have laid out.
        Callable.From(Place).CallDeferred();
    }

    private static Button SmallButton(string text, float height, int fontSize)
    {
        // the kit gets an empty action; Build hooks Pressed itself.
        var button = PopupMenuKit.Button(text, () => { });
        button.CustomMinimumSize = new Vector2(64, height);
        button.AddThemeFontSizeOverride("font_size", fontSize);
        return button;
    }

    private void Place()
    {
        if (_panel == null || !GodotObject.IsInstanceValid(_panel)) return;
        _panel.ResetSize();
        Vector2 vp = _panel.GetViewportRect().Size;
        Vector2 pos;
        // touch: centred across, top edge at 55% of the screen height; mouse: 14 px right of the
        // cursor, bottom edge 6 px above it.
        if (TouchUi.Active) pos = new Vector2((vp.X - _panel.Size.X) / 2f, vp.Y * 0.55f);
        else pos = GetViewport().GetMousePosition() + new Vector2(14, -_panel.Size.Y - 6);
        // keeps an 8 px margin on every side; Max(8, ...) keeps the upper bound from dropping
        // below 8, so an oversized panel is pinned to 8. E.g. viewport 800 wide, panel 300, cursor
        // x 700 gives 714, clamped to 492.
        _panel.Position = new Vector2(Mathf.Clamp(pos.X, 8, Mathf.Max(8, vp.X - _panel.Size.X - 8)),
                                      Mathf.Clamp(pos.Y, 8, Mathf.Max(8, vp.Y - _panel.Size.Y - 8))).Round();
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // marking it handled stops the same cancel press from reaching other unhandled-input
        // handlers.
        if (@event.IsActionPressed("ui_cancel")) { GetViewport().SetInputAsHandled(); Close(); }
    }

    /// <summary>
    /// only the tracked prompt clears the field, so an older prompt freed after being replaced
    /// leaves the newer one tracked.
    /// </summary>
    public override void _ExitTree() { if (_current == this) _current = null; }
}
