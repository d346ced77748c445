using Godot;

/// <summary>
/// A yellow afterglow on a button's own art whenever it is pressed — the
/// clicked icon flashes, like a game button, instead of its panel lighting up.
/// </summary>
public static class ClickFlash
{
    public static void Attach(Button button)
    {
        ColorRect flash = new()
        {
            Color = new Color(1.0f, 0.8f, 0.4f, 1.0f),
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Modulate = new Color(1, 1, 1, 0),
            Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add }
        };

        // Covers the whole button; ignoring the mouse keeps clicks on the button beneath.
        flash.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        button.AddChild(flash);

        Tween tween = null;
        button.ButtonDown += () =>
        {
            // Killing the running fade lets rapid presses restart the flash instead of two tweens
            // fighting over alpha.
            tween?.Kill();
            flash.Modulate = new Color(1, 1, 1, 0.55f);
            tween = button.CreateTween();
            // Fades from 0.55 alpha to zero over 0.28 seconds; additive blending brightens the art
            // beneath.
            tween.TweenProperty(flash, "modulate:a", 0f, 0.28);
        };
    }
}
