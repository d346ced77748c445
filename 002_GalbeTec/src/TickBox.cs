/*
 * A toggle button with no visible box that draws a gold check mark only while pressed.
 */
using Godot;

/// <summary>
/// Ankreuzbox: eine durchsichtige Umschaltfläche, die nur im gedrückten
/// Zustand einen goldenen Haken zeichnet.
/// </summary>
public partial class TickBox : Button
{
    public TickBox()
    {
        ToggleMode = true;
        Flat = true;
        FocusMode = FocusModeEnum.None;
        var empty = new StyleBoxEmpty();
        foreach (string box in new[] { "normal", "hover", "pressed", "hover_pressed", "focus" })
        {
            AddThemeStyleboxOverride(box, empty);
        }
        // _Draw depends on ButtonPressed, so each toggle queues a redraw to show or clear the
        // mark.
        Toggled += _ => QueueRedraw();
    }

    public override void _Draw()
    {
        if (!ButtonPressed)
        {
            return;
        }
        float w = Size.X;
        float h = Size.Y;
        var check = new Vector2[]
        {
            new Vector2(w * 0.2f, h * 0.55f),
            new Vector2(w * 0.42f, h * 0.76f),
            new Vector2(w * 0.82f, h * 0.24f),
        };
        // Line width is 14 % of the width but at least 2, e.g. 2.8 for 20 pixels wide.
        DrawPolyline(check, new Color("ffd24a"), Mathf.Max(2f, w * 0.14f), true);
    }
}
