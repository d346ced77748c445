/*
 * Builds finger-sized controls whose sizes come from TouchUi.Target. CloseButton makes a flat
 * round icon button, and TextButton makes a styled label button with a click flash. Grow enlarges
 * a hit rectangle around its centre, but only in touch mode.
 */
using Godot;
using static Godot.Control;

/// <summary>
/// Kleine „Griffe" für die Knopf-Bildschirme: große Bedienknöpfe.
/// </summary>
public static class TouchKit
{
    /// <summary>Runder Schließen-Knopf.</summary>
    public static Button CloseButton(System.Action pressed)
    {
        float d = TouchUi.Target;
        var b = new Button
        {
            Flat = true,
            Icon = DarkStyle.CloseIcon,
            IconAlignment = HorizontalAlignment.Center,
            ExpandIcon = true,
            FocusMode = FocusModeEnum.None,
            CustomMinimumSize = new Vector2(d, d),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        // Limits the icon to 60% of the diameter so it sits inside the hover circle.
        b.AddThemeConstantOverride("icon_max_width", (int)(d * 0.6f));
        // Empty styleboxes leave no background until hover.
        b.AddThemeStyleboxOverride("normal", new StyleBoxEmpty());
        b.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
        var hover = new StyleBoxFlat { BgColor = new Color(1, 1, 1, 0.12f) };
        // A radius of half the diameter turns the square into a circle; for example, d = 48 gives
        // a radius of 24.
        hover.SetCornerRadiusAll((int)(d / 2f));
        b.AddThemeStyleboxOverride("hover", hover);
        // The pressed state reuses the hover look.
        b.AddThemeStyleboxOverride("pressed", hover);
        b.Pressed += pressed;
        return b;
    }

    /// <summary>Großer beschrifteter Knopf in den Menüfarben.</summary>
    public static Button TextButton(string text, System.Action pressed)
    {
        var b = new Button
        {
            Text = text,
            FocusMode = FocusModeEnum.None,
            ClipText = true,
            CustomMinimumSize = new Vector2(0f, TouchUi.Target),
        };
        DarkStyle.Button(b, Mathf.Max(13, (int)TouchUi.Mm(2.3f)));
        b.Pressed += pressed;
        ClickFlash.Attach(b);
        return b;
    }

    /// <summary>
    /// Im Touch-Modus ein Rechteck auf mindestens Fingergröße aufblasen
    /// und dabei zentriert halten.
    /// </summary>
    public static Rect2 Grow(Rect2 rect)
    {
        // Outside touch mode the rectangle is returned unchanged.
        if (!TouchUi.Active) return rect;
        float w = Mathf.Max(rect.Size.X, TouchUi.Target);
        float h = Mathf.Max(rect.Size.Y, TouchUi.Target);
        var size = new Vector2(w, h);
        // Example: a 20×30 rect centred on (50,50) with Target 48 becomes 48×48 at (26,26),
        // keeping the same centre.
        return new Rect2(rect.GetCenter() - size / 2f, size);
    }
}
