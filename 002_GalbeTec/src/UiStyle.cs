using Godot;

/// <summary>
/// One place for the stone-and-gold style, so new panels match without each one copying
/// the same stylebox code.
/// </summary>
public static class UiStyle
{
    /// <summary>
    /// Color a button: a darkened fill with a colored border that brightens on hover and
    /// press, and a white outline when focused.
    /// </summary>
    public static void ColorButton(Button button, Color color)
    {
        // Normal is the darkest fill; hover, press and hover-press each step brighter, so state
        // reads from brightness alone.
        button.AddThemeStyleboxOverride("normal", Box(color.Darkened(0.55f), color.Darkened(0.2f)));
        button.AddThemeStyleboxOverride("hover", Box(color.Darkened(0.35f), color));
        button.AddThemeStyleboxOverride("pressed", Box(color, Colors.White));
        button.AddThemeStyleboxOverride("hover_pressed", Box(color.Lightened(0.1f), Colors.White));
        // Focus draws only the border, leaving the state beneath it visible.
        button.AddThemeStyleboxOverride("focus", Box(Colors.Transparent, Colors.White, false));
    }

    /// <summary>
    /// Health/mana/stamina bar.
    /// </summary>
    public static void Bar(ProgressBar bar, Color fill)
    {
        bar.ShowPercentage = false;
        bar.AddThemeStyleboxOverride("background",
            Flat(new Color(0f, 0f, 0f, 0.6f), fill.Darkened(0.55f), 5, 2));
        bar.AddThemeStyleboxOverride("fill",
            Flat(fill, Colors.Transparent, 5, 0));
    }

    /// <summary>
    /// A bag-slot button. The border brightens on hover and when the mouse presses, and
    /// the text is drawn faint.
    /// </summary>
    public static void Slot(Button slot)
    {
        var border = new Color("8a7448");
        slot.AddThemeStyleboxOverride("normal", Flat(new Color(0.07f, 0.08f, 0.11f, 0.82f), border, 6, 2));
        slot.AddThemeStyleboxOverride("hover", Flat(new Color(0.14f, 0.15f, 0.20f, 0.9f), border.Lightened(0.3f), 6, 2));
        slot.AddThemeStyleboxOverride("pressed", Flat(new Color(0.2f, 0.2f, 0.28f, 0.95f), border.Lightened(0.5f), 6, 2));
        // Focus keeps the fill mostly transparent and marks the slot with a thicker gold border.
        slot.AddThemeStyleboxOverride("focus", Flat(new Color(1f, 0.88f, 0.4f, 0.12f), new Color("ffe066"), 6, 3));
        slot.AddThemeColorOverride("font_color", new Color(1f, 1f, 1f, 0.55f));
    }
    /// <summary>
    /// Bag slot backed by the inventory slot texture.
    /// Normal/hover/press are all the texture, brightness stepping up.
    /// </summary>
    public static void TexSlot(Button slot)
    {
        var tex = GD.Load<Texture2D>("res://assets/ui/inv/slot.png");
        slot.AddThemeStyleboxOverride("normal", TexBox(tex, Colors.White));
        // Channels above 1 brighten the texture rather than tint it; press pushes red highest for
        // a warm flash.
        slot.AddThemeStyleboxOverride("hover", TexBox(tex, new Color(1.35f, 1.30f, 1.20f, 1f)));
        slot.AddThemeStyleboxOverride("pressed", TexBox(tex, new Color(1.8f, 1.5f, 0.9f, 1f)));
        slot.AddThemeStyleboxOverride("focus", Flat(new Color(1f, 0.88f, 0.4f, 0.10f), new Color("ffe066"), 4, 2));
        slot.AddThemeColorOverride("font_color", new Color(1f, 1f, 1f, 0.7f));
    }

    /// <summary>
    /// The inventory's wooden frame texture, with no content margin so the panel lays out
    /// its contents itself.
    /// </summary>
    public static StyleBoxTexture InventoryFrame()
    {
        var frame = new StyleBoxTexture
        {
            Texture = GD.Load<Texture2D>("res://assets/ui/inv/frame.png"),
            // The texture margins keep the wood border whole wherever the panel gets resized.
            TextureMarginLeft = 36, TextureMarginTop = 44, TextureMarginRight = 36, TextureMarginBottom = 44,
        };
        // Content margin is zero even though texture margins are 36 and 44, so children are not
        // pushed inward by the frame.
        frame.ContentMarginLeft = frame.ContentMarginTop = frame.ContentMarginRight = frame.ContentMarginBottom = 0;
        return frame;
    }

    private static StyleBoxTexture TexBox(Texture2D texture, Color modulate)
    {
        // Nine-patch with a 6 px margin: the edges stay crisp while the middle stretches.
        var box = new StyleBoxTexture { Texture = texture, ModulateColor = modulate };
        box.SetTextureMarginAll(6);
        return box;
    }

    /// <summary>
    /// The slot contents panel. A wood plate whose border color shows how many bonuses
    /// the item has, so awakened items read apart at a glance.
    /// </summary>
    public static StyleBoxFlat ItemPlate(int bonuses)
    {
        // Three or more bonuses give gold, one or two blue, zero or fewer the plain wood border.
        var border = bonuses >= 3 ? new Color("f2c24c")
                   : bonuses > 0 ? new Color("6db3ff")
                   : new Color("a68a56");
        var box = Flat(new Color(0.31f, 0.24f, 0.15f, 0.97f), border, 3, 2);
        box.BgColor = new Color(0.31f, 0.24f, 0.15f, 0.97f);   // match the wood panel
        return box;
    }

    /// <summary>
    /// Passes through to ItemIcon.Tint, so the style helper and item icons share one tint rule.
    /// </summary>
    public static Color ItemTint(ItemInfo info) => ItemIcon.Tint(info);

    /// <summary>
    /// Tint a button's icon.
    /// </summary>
    public static void TintIcon(Button button, Color color)
    {
        // Every state, so hover and press do not snap back to white.
        foreach (var state in new[] { "icon_normal_color", "icon_hover_color", "icon_pressed_color",
                                      "icon_hover_pressed_color", "icon_focus_color", "icon_disabled_color" })
            button.AddThemeColorOverride(state, color);
    }

    /// <summary>
    /// A quieter panel for self-contained surfaces (character sheet, bestiary): dark parchment
    /// field, gold rule, generous padding. The inventory's ItemPlate is the exception—its plate
    /// color carries quality information, so it stays purpose-built.
    /// </summary>
    public static StyleBoxFlat Panel()
    {
        var box = Flat(new Color(0.05f, 0.06f, 0.09f, 0.72f), new Color("6f5f3e"), 8, 2);
        // Panels pad 10 px on every side regardless of border width.
        box.SetContentMarginAll(10);
        return box;
    }

    // Corner radius and border width differ per call site.
    private static StyleBoxFlat Flat(Color background, Color border, int radius, int borderWidth)
    {
        var box = new StyleBoxFlat { BgColor = background, BorderColor = border };
        box.SetBorderWidthAll(borderWidth);
        box.SetCornerRadiusAll(radius);
        return box;
    }

    /// <summary>
    /// Shared by button states: 3 px border, 8 px corners and 12 px padding keep every state the
    /// same size, so a button does not shift when its state changes.
    /// </summary>
    private static StyleBoxFlat Box(Color background, Color border, bool drawCenter = true)
    {
        var box = new StyleBoxFlat { BgColor = background, BorderColor = border, DrawCenter = drawCenter };
        box.SetBorderWidthAll(3);
        box.SetCornerRadiusAll(8);
        box.SetContentMarginAll(12);
        return box;
    }
}
