using Godot;

/// <summary>
/// Führer-Taste: durchsichtig, Schrift schwebt; Überfahren lässt eine additiv
/// geblendete Leuchte aufscheinen. Eine Fläche im Hintergrund frisst den Effekt.
/// </summary>
public static class GlowButton
{
    /// <summary>
    /// Resting font colour of every glow button.
    /// </summary>
    public static readonly Color Gold = new("e7c98a");

    public static Button Create(Control parent, Rect2 hit, Rect2 glowRect,
        Texture2D glow, string text, int fontSize, System.Action pressed)
    {
        var button = new Button
        {
            Flat = true,
            Text = text,
            Position = hit.Position,
            Size = hit.Size,
            FocusMode = Control.FocusModeEnum.None,
            ClipText = true,
        };
        // One empty style box for all states keeps the button see-through so only the glow shows.
        var empty = new StyleBoxEmpty();
        button.AddThemeStyleboxOverride("normal", empty);
        button.AddThemeStyleboxOverride("hover", empty);
        button.AddThemeStyleboxOverride("pressed", empty);
        button.AddThemeStyleboxOverride("focus", empty);
        // Inaktiv (Lager gesperrt): abgeblendet, keine Leuchte, nicht klickbar.
        var dim = new StyleBoxFlat { BgColor = new Color(0f, 0f, 0f, 0.45f) };
        dim.SetCornerRadiusAll(6);
        // Disabled is the only state with a visible background.
        button.AddThemeStyleboxOverride("disabled", dim);
        button.AddThemeFontSizeOverride("font_size", fontSize);
        button.AddThemeColorOverride("font_color", Gold);
        button.AddThemeColorOverride("font_hover_color", Colors.White);
        button.AddThemeColorOverride("font_pressed_color", new Color("ffe6a8"));
        button.AddThemeColorOverride("font_disabled_color", new Color(0.65f, 0.62f, 0.56f));
        button.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.9f));
        button.AddThemeConstantOverride("outline_size", 4);

        var shine = new TextureRect
        {
            Texture = glow,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Modulate = new Color(1f, 1f, 1f, 0f),
            Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add },
            Position = glowRect.Position,
            Size = glowRect.Size,
        };
        // Leuchte vor der Schrift einhängen: sie liegt unter der Taste.
        parent.AddChild(shine);
        // Added after the glow so the button draws on top of it and takes the mouse, as the glow
        // ignores input.
        parent.AddChild(button);
        // Hover flashes to 0.8 alpha, then settles at 0.28 while the mouse stays.
        Shine(button, shine, 0.8f, 0.28f);
        button.Pressed += pressed;
        ClickFlash.Attach(button);
        return button;
    }

    /// <summary>Leuchtet beim Überfahren auf, blendet langsam ab.</summary>
    public static void Shine(Control hover, CanvasItem shine, float peak, float rest)
    {
        // Neuer Hover schneidet den Abblend-Tween des alten ab, sonst hängt
        // die Leuchte über der zurückweichenden Maus.
        Tween tween = null;
        // The tween variable is shared by both handlers through the closure; each call to Shine
        // has its own.
        hover.MouseEntered += () =>
        {
            // Killing the running tween stops two tweens fighting over the same alpha.
            tween?.Kill();
            tween = hover.CreateTween();
            // Steps run in sequence: 0.1 s up to peak, then 0.5 s down to rest.
            tween.TweenProperty(shine, "modulate:a", peak, 0.1);
            tween.TweenProperty(shine, "modulate:a", rest, 0.5);
        };
        hover.MouseExited += () =>
        {
            tween?.Kill();
            tween = hover.CreateTween();
            // Fades fully out in 0.18 s, whatever phase the enter tween had reached.
            tween.TweenProperty(shine, "modulate:a", 0f, 0.18);
        };
    }
}
