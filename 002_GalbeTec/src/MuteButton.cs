/*
 * Shows a fixed 56-pixel round button in the top-left corner that flips the global mute flag in
 * AudioSettings and displays a matching speaker icon and translated tooltip. _Ready calls
 * AudioSettings.Load before anything reads Muted, styles the button, and adds a click-through icon
 * child. It hooks Refresh to both its own press and AudioSettings.Changed, so mute changes made
 * elsewhere also update it.
 */
using Godot;

public partial class MuteButton : Button
{
    private const float ButtonSize = 56f;
    private TextureRect _icon;

    public override void _Ready()
    {
        AudioSettings.Load();
        CustomMinimumSize = Size = new Vector2(ButtonSize, ButtonSize);
        SetAnchorsPreset(Control.LayoutPreset.TopLeft);
        Position = new Vector2(14f, 14f);
        // With FocusMode None, keyboard or gamepad focus never lands on this button, so it is only
        // clicked with the mouse.
        FocusMode = FocusModeEnum.None;
        ZIndex = 200;
        MouseFilter = MouseFilterEnum.Stop;
        var normal = Style(new Color(0.05f, 0.04f, 0.04f, 0.78f));
        var pressed = Style(new Color(0.16f, 0.12f, 0.07f, 0.90f));
        AddThemeStyleboxOverride("normal", normal);
        AddThemeStyleboxOverride("hover", pressed);
        AddThemeStyleboxOverride("pressed", pressed);
        AddThemeStyleboxOverride("focus", normal);
        _icon = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore
        };
        // An 11-pixel offset on every side insets the icon to 34 by 34 inside the 56-pixel button.
        _icon.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect,
            Control.LayoutPresetMode.Minsize, 11);
        AddChild(_icon);
        Pressed += () => { AudioSettings.SetMuted(!AudioSettings.Muted); Refresh(); };
        AudioSettings.Changed += Refresh;
        Refresh();
    }

    /// <summary>
    /// AudioSettings.Changed is a static event, so without this the freed button's Refresh would
    /// still be called.
    /// </summary>
    public override void _ExitTree() => AudioSettings.Changed -= Refresh;

    private static StyleBoxFlat Style(Color background)
    {
        var style = new StyleBoxFlat { BgColor = background, BorderColor = new Color(0.62f, 0.47f, 0.20f) };
        style.SetBorderWidthAll(2);
        // A radius of 28 is half of ButtonSize, which turns the square into a circle.
        style.SetCornerRadiusAll(28);
        return style;
    }

    private void Refresh()
    {
        bool muted = AudioSettings.Muted;
        _icon.Texture = GD.Load<Texture2D>(muted ? "res://assets/icons/sound_off.svg" : "res://assets/icons/sound_on.svg");
        TooltipText = TKeys.Tr(muted ? "SOUND_UNMUTE" : "SOUND_MUTE");
    }
}
