/*
 * Gives popup panels and their buttons a shared look, and places a popup beside a screen point.
 * StylePanel and Button attach fresh StyleBoxFlat overrides, and ButtonStyle builds one per button
 * state. PlaceNear measures the menu, so it must run after the contents are added.
 */
using Godot;

/// <summary>
/// Shared look for popups in the game. One place holds the colors so the popups are
/// not a patchwork of hardcoded hexes.
/// </summary>
public static class PopupMenuKit
{
    public const float ButtonHeight = 46f;

    public static void StylePanel(PanelContainer panel)
    {
        var box = new StyleBoxFlat
        {
            BgColor = new Color(0.1f, 0.08f, 0.07f, 0.96f),
            BorderColor = new Color("b98a46")
        };
        box.SetBorderWidthAll(2);
        box.SetCornerRadiusAll(8);
        box.SetContentMarginAll(8f);
        panel.AddThemeStyleboxOverride("panel", box);
    }

    public static Button Button(string text, System.Action onPress)
    {
        var button = new Button
        {
            Text = text,
            CustomMinimumSize = new Vector2(0f, ButtonHeight),
            FocusMode = Control.FocusModeEnum.None
        };
        button.AddThemeColorOverride("font_color", new Color("f3e3c0"));
        button.AddThemeColorOverride("font_hover_color", Colors.White);
        button.AddThemeColorOverride("font_disabled_color", new Color(0.6f, 0.55f, 0.48f, 1f));
        button.AddThemeStyleboxOverride("normal", ButtonStyle(new Color(0.2f, 0.15f, 0.1f, 0.95f)));
        button.AddThemeStyleboxOverride("hover", ButtonStyle(new Color(0.36f, 0.26f, 0.12f, 0.98f)));
        button.AddThemeStyleboxOverride("pressed", ButtonStyle(new Color(0.5f, 0.36f, 0.14f, 1f)));
        button.AddThemeStyleboxOverride("disabled", ButtonStyle(new Color(0.14f, 0.12f, 0.1f, 0.9f)));
        button.Pressed += onPress;
        ClickFlash.Attach(button);
        return button;
    }

    static StyleBoxFlat ButtonStyle(Color color)
    {
        var box = new StyleBoxFlat { BgColor = color, BorderColor = new Color("7a5a2c") };
        box.SetBorderWidthAll(1);
        box.SetCornerRadiusAll(6);
        return box;
    }

    /// <summary>Places a menu near an anchor position while keeping it on screen.</summary>
    public static void PlaceNear(Control menu, Vector2 screenPosition)
    {
        // ResetSize shrinks the menu to its current contents so the clamps use that size rather
        // than a larger earlier one.
        menu.ResetSize();
        Vector2 viewport = menu.GetViewportRect().Size;
        // The menu sits 12 px right of the point and is vertically centred on it. For example,
        // with a 1280 px wide viewport, a 250 px wide menu and a click at X 1200, 1212 is clamped
        // to 1022.
        menu.Position = new Vector2(
            Mathf.Clamp(screenPosition.X + 12f, 8f, viewport.X - menu.Size.X - 8f),
            Mathf.Clamp(screenPosition.Y - menu.Size.Y / 2f, 8f, viewport.Y - menu.Size.Y - 8f));
    }
}
