using Godot;

/// <summary>
/// Round experience orb: its fill rises smoothly toward the target amount and is full at 100%.
/// Hover or touch shows the experience percentage as an instant tooltip.
/// </summary>
public partial class ExpOrb : Control
{
    private static readonly Color Rim = new(0.42f, 0.14f, 0.07f);
    private static readonly Color Body = new(0.78f, 0.29f, 0.10f);
    private static readonly Color Core = new(0.98f, 0.52f, 0.20f);
    private static readonly Color Spark = new(1.00f, 0.86f, 0.62f);
    private static readonly Color Surface = new(1.00f, 0.68f, 0.32f);

    private const float FillSpeed = 1.2f;   // full swing 0 -> 1 takes ~0.8 s
    private const double TouchSeconds = 2.0;
    private const int ArcPoints = 18;

    public float Amount
    {
        get => _target;
        // Clamping keeps the drawing maths in range; setting a value always wakes _Process, even
        // if it equals the current fill.
        set { _target = Mathf.Clamp(value, 0f, 1f); SetProcess(true); }
    }
    /// <summary>The 0-100 number shown on hover.</summary>
    public float Percent
    {
        get => _percent;
        set { _percent = value; if (_hovered) InstantTooltip.Show(this, TipText()); }
    }

    private float _fill, _target;
    private float _percent;
    private bool _hovered;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop;
        MouseEntered += () => { _hovered = true; InstantTooltip.Show(this, TipText()); };
        MouseExited += () => { _hovered = false; InstantTooltip.Hide(this); };
        // Processing starts only if a value set before the node entered the tree is still
        // unreached.
        SetProcess(_target != _fill);
    }

    public override void _GuiInput(InputEvent @event)
    {
        // Touch: show the hint, hide it again after two seconds unless the mouse hovers.
        if (@event is InputEventScreenTouch { Pressed: true })
        {
            InstantTooltip.Show(this, TipText());
            GetTree().CreateTimer(TouchSeconds).Timeout += () =>
            {
                // The timer can fire after the orb was freed, so validity is checked before
                // touching it; a hover that began meanwhile keeps the tooltip.
                if (!_hovered && GodotObject.IsInstanceValid(this))
                    InstantTooltip.Hide(this);
            };
            AcceptEvent();
        }
    }

    public override void _Process(double delta)
    {
        // At FillSpeed 1.2 a full swing of 1.0 takes about 0.83 s; the step never overshoots the
        // target.
        _fill = Mathf.MoveToward(_fill, _target, (float)delta * FillSpeed);
        QueueRedraw();
        // Snapping to the exact target lets the next Amount change restart processing from a clean
        // value, and processing stops so an idle orb costs nothing.
        if (Mathf.IsEqualApprox(_fill, _target))
        {
            _fill = _target;
            SetProcess(false);
        }
    }

    public override void _Draw()
    {
        // Nothing is drawn at zero fill, not even the backing disc.
        if (_fill <= 0f) return;
        var center = Size / 2f;
        float radius = Mathf.Min(Size.X, Size.Y) / 2f;
        float inner = radius * 0.80f;

        // backing disc
        DrawCircle(center, radius * 0.92f, With(Rim, 0.55f));

        if (_fill >= 1f)
        {
            // full: halo, body, core and highlight
            DrawCircle(center, radius * 1.10f, With(Rim, 0.28f));
            DrawCircle(center, inner, Body);
            DrawCircle(center + new Vector2(-radius * 0.06f, -radius * 0.08f), radius * 0.55f, Core);
            DrawCircle(center + new Vector2(-radius * 0.28f, -radius * 0.32f), radius * 0.20f, With(Spark, 0.85f));
            return;
        }

        // fill rising inside the orb
        float surfaceY = center.Y + inner - 2f * inner * _fill;
        // The ratio is the sine of the angle from the centre to the liquid line in screen space (y
        // down), so empty gives π/2 and full gives -π/2; the clamp keeps float drift from sending
        // Asin out of range.
        float half = Mathf.Asin(Mathf.Clamp((surfaceY - center.Y) / inner, -1f, 1f));
        float startA = half;              // right end of the liquid line
        // With half = 0 at 50% fill, the arc runs from 0 to π through the bottom, half the circle.
        float endA = Mathf.Pi - half;     // left end of the liquid line, sweeping through the bottom
        var pts = new Vector2[ArcPoints + 1];
        for (int i = 0; i <= ArcPoints; i++)
        {
            float a = Mathf.Lerp(startA, endA, i / (float)ArcPoints);
            pts[i] = center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * inner;
        }
        DrawColoredPolygon(pts, Body);
        // meniscus line, only where the chord lies inside the bowl
        float chordHalf = Mathf.Sqrt(Mathf.Max(0f, inner * inner - (surfaceY - center.Y) * (surfaceY - center.Y)));
        // Near empty or full the chord shrinks below a pixel, where a line would show as a stray
        // dot.
        if (chordHalf > 0.5f)
            DrawLine(new Vector2(center.X - chordHalf, surfaceY), new Vector2(center.X + chordHalf, surfaceY), Surface, 1f, true);
    }

    /// <summary>Shows the tooltip now and returns its text.</summary>
    public string ShowTip()
    {
        string tip = TipText();
        InstantTooltip.Show(this, tip);
        return tip;
    }

    // The hover line, in the player's language: "<label> xx.x %" via TKeys.Tr.
    private string TipText()
    {
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        try
        {
            // Godot locales use underscores such as "de_DE", while .NET culture names need
            // hyphens; an unknown name falls back to the invariant culture so the decimal
            // separator still formats.
            culture = System.Globalization.CultureInfo.GetCultureInfo(TranslationServer.GetLocale().Replace('_', '-'));
        }
        catch (System.Globalization.CultureNotFoundException) { }
        return TKeys.Tr("CHAR_EXP") + " " + _percent.ToString("0.0", culture) + " %";
    }

    private static Color With(Color color, float alpha) => new(color.R, color.G, color.B, alpha);
}
