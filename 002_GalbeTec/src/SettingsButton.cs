/*
 * Draws a fixed 56-pixel round settings button pinned near the top-left corner and raises Opened
 * when it is clicked. _Ready sets the layout, builds two styles through Style, and adds an icon
 * child that ignores the mouse, so clicks reach the button.
 */
using Godot;
using System;

public partial class SettingsButton : Button
{
    private const float ButtonSize = 56f;

    public event Action? Opened;

    public override void _Ready()
    {
        CustomMinimumSize = new Vector2(ButtonSize, ButtonSize);
        Size = new Vector2(ButtonSize, ButtonSize);
        SetAnchorsPreset(LayoutPreset.TopLeft);
        // Pixel offset from the top-left anchor.
        Position = new Vector2(80, 14);
        FocusMode = FocusModeEnum.None;
        ZIndex = 200;
        MouseFilter = MouseFilterEnum.Stop;
        TooltipText = TKeys.Tr("MENU_SETTINGS");

        StyleBoxFlat normal = Style(new Color(0.05f, 0.04f, 0.04f, 0.78f));
        StyleBoxFlat pressed = Style(new Color(0.16f, 0.12f, 0.07f, 0.9f));
        AddThemeStyleboxOverride("normal", normal);
        // Hover reuses the pressed look.
        AddThemeStyleboxOverride("hover", pressed);
        AddThemeStyleboxOverride("pressed", pressed);
        AddThemeStyleboxOverride("focus", normal);

        TextureRect icon = new()
        {
            Texture = GD.Load<Texture2D>("res://assets/icons/settings.svg"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore
        };
        // A margin of 11 on each side leaves a 34-pixel square (56 minus 22) for the icon.
        icon.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect, resizeMode: LayoutPresetMode.Minsize, margin: 11);
        AddChild(icon);

        // Opened fires only if something has subscribed.
        Pressed += () => Opened?.Invoke();
    }

    private static StyleBoxFlat Style(Color background)
    {
        StyleBoxFlat style = new()
        {
            BgColor = background,
            BorderColor = new Color(0.62f, 0.47f, 0.2f, 1f)
        };
        style.SetBorderWidthAll(2);
        // A radius of 28 is half of ButtonSize, so the box is drawn as a circle.
        style.SetCornerRadiusAll(28);
        return style;
    }
}
