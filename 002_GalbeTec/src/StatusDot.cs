/*
 * Draws a shaded round dot in the given color; setting DotColor triggers a redraw.
 */
using Godot;

/// <summary>Statuspunkt: runder Farbpunkt mit Rand und Glanzlicht, anfangs grau.</summary>
public partial class StatusDot : Control
{
    private Color _color = new("7a7a7a");

    public Color DotColor
    {
        get => _color;
        set
        {
            _color = value;
            QueueRedraw();
        }
    }

    public override void _Draw()
    {
        Vector2 center = Size / 2f;
        float radius = Mathf.Min(Size.X, Size.Y) / 2f;
        DrawCircle(center, radius + 1f, new Color(0.08f, 0.06f, 0.04f)); // dunkler Rand
        DrawCircle(center, radius - 0.5f, _color.Darkened(0.25f));
        // Layers back to front: dark rim, darker body, main color shifted up-left, white
        // highlight; a 20×20 control gives radii 11, 9.5, 7.2 and 3.
        DrawCircle(center - new Vector2(radius * 0.12f, radius * 0.12f), radius * 0.72f, _color);
        DrawCircle(center - new Vector2(radius * 0.3f, radius * 0.35f), radius * 0.3f,
            new Color(1f, 1f, 1f, 0.55f));
    }
}
