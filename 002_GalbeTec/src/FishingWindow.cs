/*
 * Shows a running fishing game as an overlay. Begin stores the game and shows the overlay. Each
 * frame, _Process picks a translated status line from the game's phase, lays out the labels and
 * queues a redraw. _Draw paints the bar from the game's Progress, zone, cursor and bite values.
 * After End clears the game, both methods return at once. The static Active flag and
 * CancelRequested event let other code check the overlay or ask for a cancel without holding a
 * reference to it.
 */
using Godot;
using System;

/// <summary>
/// Fishing overlay: full-screen and click-through. A vertical reel bar sits near the right edge
/// with a catch-progress line beside it; title and status labels sit above the bar.
/// </summary>
public partial class FishingWindow : Control
{
    private FishingGame _game;

    private const float BarWidth = 44f, BarHeight = 340f;
    private const float LineWidth = 14f, RightMargin = 70f;

    private Label _status;
    private Label _title;
    private double _flash;

    /// <summary>
    /// Static, so it is shared by every instance; Begin sets it and End clears it.
    /// </summary>
    public static bool Active { get; private set; }
    public static event Action CancelRequested;

    /// <summary>
    /// Raises the event only; with no subscriber this does nothing.
    /// </summary>
    public static void RequestCancel() => CancelRequested?.Invoke();

    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        Visible = false;
        _title = MakeLabel(18, new Color("ffd24a"));
        _title.Text = TKeys.Tr("FISH_TITLE");
        _status = MakeLabel(15, Colors.White);
        _status.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // The 260 width matches the 260 used to place both labels in _Process.
        _status.CustomMinimumSize = new Vector2(260, 0);
        AddChild(_title);
        AddChild(_status);
    }

    private static Label MakeLabel(int size, Color color)
    {
        var label = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", color);
        label.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.9f));
        label.AddThemeConstantOverride("outline_size", 6);
        return label;
    }

    public void Begin(FishingGame game)
    {
        _game = game;
        Active = true;
        Visible = true;
        _flash = 0;
        SetProcess(true);
    }

    public void End()
    {
        Active = false;
        Visible = false;
        _game = null;
    }

    public override void _Process(double delta)
    {
        if (_game == null) return;
        _flash += delta;
        _status.Text = TKeys.Tr(_game.Phase switch
        {
            FishingPhase.Waiting => "FISH_WAIT",
            FishingPhase.Bite => "FISH_BITE",
            FishingPhase.Reeling => "FISH_REEL",
            FishingPhase.Caught => "FISH_CAUGHT",
            FishingPhase.TooLate => "FISH_TOOLATE",
            _ => "FISH_ESCAPED",
        });
        // The sine is positive for half of each 2π/16 ≈ 0.39 s cycle, so during a bite the text
        // switches between yellow and white about every 0.2 s.
        _status.Modulate = _game.Phase == FishingPhase.Bite && Mathf.Sin((float)_flash * 16f) > 0
            ? new Color("ffe066")
            : Colors.White;

        // bar near the right edge, vertically centred a little low; labels right-aligned above it
        var vp = GetViewportRect().Size;
        float barX = vp.X - RightMargin - BarWidth;
        // For a 720 px tall viewport: (720 - 340) / 2 + 25 = 215, so the bar spans y 215 to 555.
        float barY = (vp.Y - BarHeight) / 2f + 25f;
        // Subtracting 260 from the bar's right edge right-aligns each label with the bar; the
        // title sits 62 px above it and the status 36 px above it.
        _title.Position = new Vector2(barX + BarWidth - 260, barY - 62);
        _title.Size = new Vector2(260, 24);
        _status.Position = new Vector2(barX + BarWidth - 260, barY - 36);
        _status.Size = new Vector2(260, 30);
        QueueRedraw();
    }

    // ------- Drawing -------
    public override void _Draw()
    {
        if (_game == null) return;

        // Repeats the geometry from _Process, so changing one place means changing the other.
        var vp = GetViewportRect().Size;
        float barX = vp.X - RightMargin - BarWidth;
        float barY = (vp.Y - BarHeight) / 2f + 25f;
        var rect = new Rect2(barX, barY, BarWidth, BarHeight);

        // framed dark bar
        DrawRect(new Rect2(rect.Position - new Vector2(4, 4), rect.Size + new Vector2(8, 8)), new Color(0.35f, 0.26f, 0.12f), true);
        DrawRect(rect, new Color(0.06f, 0.1f, 0.14f, 0.92f), true);

        // catch-progress line beside the bar
        var lineRect = new Rect2(barX - LineWidth - 10f, barY, LineWidth, BarHeight);
        DrawRect(lineRect, new Color(0.06f, 0.1f, 0.14f, 0.92f), true);
        // Progress is read as a 0..1 fraction filling upward from the bottom. At 0.5 the fill is
        // 170 px tall and its hue is 0.10 + 0.125 = 0.225, on its way from orange toward green.
        float progressHeight = BarHeight * _game.Progress;
        DrawRect(new Rect2(lineRect.Position.X, lineRect.End.Y - progressHeight, LineWidth, progressHeight),
            Color.FromHsv(0.10f + 0.25f * _game.Progress, 0.75f, 0.95f), true);
        DrawRect(lineRect, new Color(0.35f, 0.26f, 0.12f), false, 2f);

        switch (_game.Phase)
        {
            case FishingPhase.Reeling: case FishingPhase.Caught: case FishingPhase.Escaped:
                // ZoneCenter and Cursor are fractions measured up from the bottom. With ZoneCenter
                // 0.5 and ZoneSize 0.2, the zone's top is 204 px above the bottom and it is 68 px
                // tall.
                var zoneRect = new Rect2(rect.Position.X, rect.End.Y - BarHeight * _game.ZoneCenter - BarHeight * _game.ZoneSize / 2,
                    BarWidth, BarHeight * _game.ZoneSize);
                DrawRect(zoneRect, new Color(0.25f, 0.78f, 0.38f, 0.85f), true);
                float cy = rect.End.Y - BarHeight * _game.Cursor;
                DrawRect(new Rect2(rect.Position.X - 6, cy - 3, BarWidth + 12, 6), Colors.White, true);
                DrawColoredPolygon(new[] { new Vector2(rect.Position.X - 12, cy - 8), new Vector2(rect.Position.X - 12, cy + 8),
                    new Vector2(rect.Position.X - 2, cy) }, new Color("ffd24a"));
                break;
            case FishingPhase.Bite:
                float pulse = 0.25f + 0.2f * Mathf.Sin((float)_flash * 16f);
                DrawRect(rect, new Color(1f, 0.85f, 0.3f, pulse), true);
                // The 8 px marker's top sits at BiteTimeLeft / 2 of the bar height, so a value of
                // 2 puts it at the top.
                DrawRect(new Rect2(rect.Position.X, rect.End.Y - BarHeight * (_game.BiteTimeLeft / 2f), BarWidth, 8),
                    Colors.White, true);
                break;
        }
        // The outline is drawn last so it stays on top of the zone and pulse fills.
        DrawRect(rect, new Color(0.35f, 0.26f, 0.12f), false, 3f);
    }
}
