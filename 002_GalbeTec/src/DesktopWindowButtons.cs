using Godot;

public partial class DesktopWindowButtons : CanvasLayer
{
    private const float ButtonSize = 44f;
    private const float Margin = 12f;
    private Control _holder;

    // Public so the software-cursor check can also stand down whenever this app isn't windowed.
    public static bool IsWanted => DisplayModeController.IsSupported /* desktop OS, not web */
        && DisplayServer.GetName() != "headless"                      // headless (no GPU) has no window to put buttons on
        && !OS.HasFeature("editor");                                  // dev-play in the editor is not an exported game

    public override void _Ready()
    {
        Layer = 120; // above gameplay, scene transitions and modals — never hidden.

        // A holder (not a bare CanvasLayer) so we can show or hide the whole row as the window's
        // fullscreen state changes — keeps the painted buttons and their hit areas moving together.
        _holder = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        // FullRect lets the buttons anchor to the canvas's right edge; the Ignore filter keeps
        // this full-screen holder from swallowing clicks meant for gameplay.
        _holder.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        AddChild(_holder);

        // Buttons hang at the canvas's top-right corner, right-aligned; only shown while
        // the game window has no title bar of its own (fullscreen or borderless).
        MakeButton("✕", TKeys.Tr("WINDOW_CLOSE"), 0).Pressed += () => GetTree().Quit();
        MakeButton("—", TKeys.Tr("WINDOW_MINIMIZE"), 1).Pressed += () => DisplayServer.WindowSetMode(DisplayServer.WindowMode.Minimized);
    }

    public override void _Process(double delta)
    {
        var mode = DisplayServer.WindowGetMode();
        // Polled every frame rather than on a signal, so the row follows any mode change,
        // including one made outside the game, within a frame.
        _holder.Visible = mode == DisplayServer.WindowMode.Fullscreen          // fullscreen
            || mode == DisplayServer.WindowMode.ExclusiveFullscreen        // real fullscreen (fse)
            || DisplayServer.WindowGetFlag(DisplayServer.WindowFlags.Borderless); // borderless-fullscreen (bfs)
    }

    private Button MakeButton(string symbol, string tooltip, int index)
    {
        var b = new Button
        {
            Text = symbol,
            TooltipText = tooltip,
            FocusMode = Control.FocusModeEnum.None,
            // Clicks land on the button; the holder is Ignore so only the buttons catch input.
            MouseFilter = Control.MouseFilterEnum.Stop,
        };
        b.CustomMinimumSize = new Vector2(ButtonSize, ButtonSize);
        b.AnchorLeft = 1f;
        b.AnchorRight = 1f;
        // Index 0 sits at the far right and each later index steps 52 px left (44 size + 8 gap):
        // close spans -56..-12, minimize -108..-64.
        b.OffsetRight = -Margin - index * (ButtonSize + 8f); // right-aligned
        b.OffsetLeft = b.OffsetRight - ButtonSize;
        b.OffsetTop = Margin;
        b.OffsetBottom = Margin + ButtonSize;
        b.AddThemeFontSizeOverride("font_size", 22);
        var normal = Style(new Color(0.05f, 0.04f, 0.04f, 0.72f));
        // Only the close button (index 0) gets a red hover; other indices share the brown one.
        var hover = Style(index == 0 ? new Color(0.55f, 0.10f, 0.10f, 0.92f) : new Color(0.16f, 0.12f, 0.07f, 0.92f));
        b.AddThemeStyleboxOverride("normal", normal);
        b.AddThemeStyleboxOverride("hover", hover);
        // Pressed reuses the hover box, and focus reuses normal, so no outline appears.
        b.AddThemeStyleboxOverride("pressed", hover);
        b.AddThemeStyleboxOverride("focus", normal);
        _holder.AddChild(b);
        return b;
    }

    private static StyleBoxFlat Style(Color background)
    {
        var s = new StyleBoxFlat
        {
            BgColor = background,
            BorderColor = new Color(0.62f, 0.47f, 0.2f, 1f),
        };
        s.SetBorderWidthAll(2);
        s.SetCornerRadiusAll(8);
        return s;
    }
}
