using Godot;

/// <summary>A flat two-way arrow glyph, drawn as a golden chevron with a dark
/// outline instead of the engine's stock blue triangle.</summary>
public partial class ArrowButton : Button
{
    private readonly bool _right;

    /// <summary>
    /// Passing true points the chevron right, false points it left.
    /// </summary>
    public ArrowButton(bool right)
    {
        _right = right;
        Flat = true;
        FocusMode = FocusModeEnum.None;
        // No plate behind the glyph — it is the whole button.
        var plain = new StyleBoxEmpty();
        // The same empty style box replaces every state's plate, so only the drawn glyph is
        // visible.
        foreach (string state in new[] { "normal", "hover", "pressed", "focus", "disabled" })
            AddThemeStyleboxOverride(state, plain);
        // The glyph's colour depends on hover and press state, so each change triggers a redraw.
        MouseEntered += QueueRedraw;
        MouseExited += QueueRedraw;
        ButtonDown += QueueRedraw;
        ButtonUp += QueueRedraw;
    }

    public override void _Draw()
    {
        float w = Size.X, h = Size.Y;
        // Every x offset is multiplied by this sign, mirroring the shape horizontally for left
        // arrows.
        float direction = _right ? 1f : -1f;
        static Vector2 P(float x, float y) => new(x, y);
        float cx = w / 2f, cy = h / 2f;
        // Chevron arrow: a head pointing at the target plus a shaft, one polygon.
        Vector2[] Shape(float grow) => new[]
        {
            P(cx + direction * (w * 0.46f + grow), cy),                 // tip
            P(cx + direction * (w * 0.08f), cy - h * 0.46f - grow),     // head top
            P(cx + direction * (w * 0.08f), cy - h * 0.18f),
            P(cx - direction * (w * 0.44f + grow), cy - h * 0.18f),     // shaft top
            P(cx - direction * (w * 0.44f + grow), cy + h * 0.18f),
            P(cx + direction * (w * 0.08f), cy + h * 0.18f),
            P(cx + direction * (w * 0.08f), cy + h * 0.46f + grow),     // head bottom
        };
        // Disabled buttons never show the hover colour or outline and are drawn at 25% opacity.
        bool hover = IsHovered() && !Disabled;
        float alpha = Disabled ? 0.25f : 1f;
        Color gold = hover ? new Color("ffe29a") : new Color("d9a84e");
        gold.A = alpha;
        var dark = new Color(0.10f, 0.06f, 0.03f, alpha);
        // Dark outline first (grown polygon), then the gold body on top.
        DrawColoredPolygon(Shape(w * 0.035f), dark);
        DrawColoredPolygon(Shape(0f), gold);
        // Upper highlight edge for a beveled look.
        DrawColoredPolygon(new[] { Shape(0f)[0], Shape(0f)[1], Shape(0f)[2], P(cx - direction * (w * 0.44f), cy - h * 0.18f), P(cx - direction * (w * 0.44f), cy - h * 0.02f), P(cx + direction * (w * 0.46f), cy) }, new Color(1f, 1f, 1f, 0.22f * alpha));
        if (hover)
        {
            var s = Shape(0f);
            // Repeats the first point at the end to close the outline.
            DrawPolyline(new[] { s[0], s[1], s[2], s[3], s[4], s[5], s[6], s[0] }, new Color(1f, 0.95f, 0.7f, 0.9f), 2f);
        }
    }

    // Redraw on notifications 28 and 29.
    public override void _Notification(int what)
    {
        // Redraws whenever the engine sends notification 28 or 29.
        if (what == 28 || what == 29) QueueRedraw();
    }
}
