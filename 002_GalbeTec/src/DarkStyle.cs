using Godot;

/// <summary>
/// Texture-based dark UI kit: the window frame, title plaque, close icon, tab band,
/// slots, button plates and page tabs are all nine-sliced from art under
/// res://assets/ui/dark/. Tint is applied on top so the same source art carries
/// every state.
/// </summary>
public static class DarkStyle
{
	/// <summary>Shared palette, also used where the dark style isn't a full panel.</summary>
	public static readonly Color Background = new(0.075f, 0.075f, 0.085f, 0.95f);
	/// <summary>
	/// Shared palette colours for the dark style.
	/// </summary>
	public static readonly Color Border = new(0.34f, 0.31f, 0.26f, 1f);
	public static readonly Color TitleBackground = new(0.13f, 0.12f, 0.11f, 1f);
	public static readonly Color TitleText = new("e2cf9f");
	public static readonly Color Text = new(0.86f, 0.84f, 0.8f, 1f);
	public static readonly Color Gold = new("ffd24a");

	private static readonly Color SlotBackground = new(0.04f, 0.04f, 0.05f, 1f);
	private static readonly Color SlotBorder = new(0.2f, 0.19f, 0.18f, 1f);

	/// <summary>
	/// Also used as the frame's top slice margin in Window.
	/// </summary>
	public const float SlotSize = 40f;
	public const float SlotGap = 2f;
	public const float TitleHeight = 28f;
	/// <summary>
	/// The frame's side content margin; DarkWindow widens the title plaque by this same amount on
	/// each side.
	/// </summary>
	public const float FrameSide = 22f;

	/// <summary>The dark window frame.</summary>
	public static StyleBox Window()
	{
		// Wide horizontal margins keep the frame's corners intact; the sides tile to fit.
		var box = Texture("frame.png", 82, SlotSize, 82, 20);
		// Only the vertical axis tiles; the horizontal axis keeps the default stretch.
		box.AxisStretchVertical = StyleBoxTexture.AxisStretchMode.TileFit;
		box.ContentMarginLeft = FrameSide;
		box.ContentMarginRight = FrameSide;
		// A small top margin lets the title bar sit close to the frame's top edge, while the
		// bottom margin clears the frame's lower border.
		box.ContentMarginTop = 2;
		box.ContentMarginBottom = 14;
		return box;
	}

	/// <summary>The title plaque behind a window's name.</summary>
	public static Texture2D TitlePlate => Load("title.png");

	/// <summary>The window close icon.</summary>
	public static Texture2D CloseIcon => Load("close.png");

	/// <summary>The band behind a row of page tabs.</summary>
	public static StyleBox TabBand()
	{
		var box = Texture("band.png", 6, 4, 6, 6);
		box.SetContentMarginAll(3);
		return box;
	}

	/// <summary>
	/// Loads on every call, including each read of TitlePlate or CloseIcon.
	/// </summary>
	private static Texture2D Load(string file) => GD.Load<Texture2D>($"res://assets/ui/dark/{file}");

	/// <summary>
	/// Button plate: the plate art, tinted with <paramref name="tint"/> so the one source
	/// art reads as every state.
	/// </summary>
	private static StyleBoxTexture PlateBox(Color tint)
	{
		// Horizontal slice margins of 18 px keep the plate's ends unstretched; the 10-px content
		// margins keep text off them.
		var box = Texture("plate.png", 18, 8, 18, 8, tint);
		box.ContentMarginLeft = 10;
		box.ContentMarginRight = 10;
		return box;
	}

	/// <returns>
	/// A nine-slice box over one texture, with the given slice margins and an optional tint.
	/// </returns>
	private static StyleBoxTexture Texture(string file, float left, float top, float right, float bottom,
		Color? tint = null) => new()
		{
			Texture = Load(file),
			TextureMarginLeft = left,
			TextureMarginTop = top,
			TextureMarginRight = right,
			TextureMarginBottom = bottom,
			ModulateColor = tint ?? Colors.White,
		};

	/// <summary>
	/// Slot styling: the slot art tinted per state (normal, hover, pressed, disabled),
	/// plus a faint gold focus frame.
	/// </summary>
	public static void Slot(Button slot)
	{
		slot.AddThemeStyleboxOverride("normal", SlotBox(new Color(0.82f, 0.82f, 0.82f)));
		// Tint channels above 1 brighten the art, so hover and pressed lighten the one source
		// texture.
		slot.AddThemeStyleboxOverride("hover", SlotBox(new Color(1.15f, 1.1f, 1.0f)));
		slot.AddThemeStyleboxOverride("pressed", SlotBox(new Color(1.3f, 1.15f, 0.85f)));
		// Pressed and hover_pressed share a tint so a held slot looks the same under the pointer.
		slot.AddThemeStyleboxOverride("hover_pressed", SlotBox(new Color(1.3f, 1.15f, 0.85f)));
		slot.AddThemeStyleboxOverride("disabled", SlotBox(new Color(0.55f, 0.55f, 0.55f)));
		// The focus box is drawn on top of the slot face, so its fill is nearly transparent and
		// only the 1-px gold border shows.
		slot.AddThemeStyleboxOverride("focus", Flat(new Color(1f, 0.88f, 0.4f, 0.08f), new Color("ffe066"), 1, 2));
		slot.AddThemeColorOverride("font_color", new Color(1f, 1f, 1f, 0.55f));
	}

	/// <summary>
	/// When <paramref name="covered"/>, the hover and pressed faces keep the resting tint
	/// instead of lighting up; otherwise they get <see cref="Slot"/>'s tints back.
	/// </summary>
	public static void SlotCovered(Button slot, bool covered)
	{
		// The normal tint (0.82) here matches Slot's normal face, so a covered slot shows no
		// response to hover or press.
		slot.AddThemeStyleboxOverride("hover", SlotBox(covered ? new Color(0.82f, 0.82f, 0.82f) : new Color(1.15f, 1.1f, 1.0f)));
		slot.AddThemeStyleboxOverride("pressed", SlotBox(covered ? new Color(0.82f, 0.82f, 0.82f) : new Color(1.3f, 1.15f, 0.85f)));
	}

	/// <summary>The slot art with 12-px slice margins, tinted.</summary>
	private static StyleBoxTexture SlotBox(Color tint) => Texture("slot.png", 12, 12, 12, 12, tint);

	/// <summary>
	/// A dark button: the plate art across all states, tinted per state, with outlined text.
	/// </summary>
	public static void Button(Button button, int fontSize = 13)
	{
		button.AddThemeStyleboxOverride("normal", PlateBox(new Color(0.9f, 0.9f, 0.9f)));
		button.AddThemeStyleboxOverride("hover", PlateBox(new Color(1.15f, 1.1f, 1.02f)));
		button.AddThemeStyleboxOverride("pressed", PlateBox(new Color(1.35f, 1.15f, 0.8f)));
		button.AddThemeStyleboxOverride("hover_pressed", PlateBox(new Color(1.45f, 1.22f, 0.85f)));
		button.AddThemeStyleboxOverride("disabled", PlateBox(new Color(0.55f, 0.55f, 0.55f)));
		// The focus state draws nothing.
		button.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
		button.AddThemeColorOverride("font_color", Text);
		// Pressed buttons take the title gold for their text, the same as pressed with hover.
		button.AddThemeColorOverride("font_pressed_color", TitleText);
		button.AddThemeColorOverride("font_hover_color", Colors.White);
		button.AddThemeColorOverride("font_hover_pressed_color", TitleText);
		button.AddThemeColorOverride("font_outline_color", Colors.Black);
		button.AddThemeConstantOverride("outline_size", 3);
		button.AddThemeFontSizeOverride("font_size", fontSize);
	}

	/// <summary>
	/// One page tab of a dark panel's tab strip: the tab art for its page (tab_1 to tab_4),
	/// tinted per state, sized for the <c>BuildPageTabs</c> row. The art shows the page, so no text.
	/// </summary>
	public static void PageTab(Button tab, int index)
	{
		// Indexes outside 0..3 are clamped, so a fifth or later tab reuses tab_4 art and a
		// negative index uses tab_1.
		var crop = $"tab_{Mathf.Clamp(index, 0, 3) + 1}.png";
		tab.Text = string.Empty;
		// Zero slice margins stretch the whole tab image to the button size.
		tab.AddThemeStyleboxOverride("normal", Texture(crop, 0, 0, 0, 0, new Color(0.62f, 0.6f, 0.58f)));
		tab.AddThemeStyleboxOverride("hover", Texture(crop, 0, 0, 0, 0, new Color(0.85f, 0.83f, 0.8f)));
		tab.AddThemeStyleboxOverride("pressed", Texture(crop, 0, 0, 0, 0, new Color(1.25f, 1.12f, 0.88f)));
		tab.AddThemeStyleboxOverride("hover_pressed", Texture(crop, 0, 0, 0, 0, new Color(1.3f, 1.16f, 0.9f)));
		tab.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
		tab.CustomMinimumSize = new Vector2(0, 27);
	}

	/// <summary>The shared empty-slot face.</summary>
	public static StyleBox EmptySlot() => SlotBox(new Color(0.82f, 0.82f, 0.82f));

	/// <summary>
	/// A thin border inside an item slot: gold with three or more bonuses, blue with fewer,
	/// none without any.
	/// </summary>
	/// <param name="bonuses">How many bonuses the item carries.</param>
	public static StyleBoxFlat ItemPlate(int bonuses)
	{
		// For example, 3 or more bonuses give gold, 1 or 2 give blue, and 0 or fewer draw no
		// border.
		var color = bonuses >= 3 ? new Color("f2c24c")
			: bonuses > 0 ? new Color("6db3ff")
			: Colors.Transparent;
		// Border width 0 when there are no bonuses, so nothing is drawn even though the colour is
		// transparent.
		var border = Flat(Colors.Transparent, color, bonuses > 0 ? 1 : 0, 2);
		// With the centre undrawn, the slot face behind stays visible and only the outline shows.
		border.DrawCenter = false;
		return border;
	}

	/// <summary>
	/// One line of text with the shared font size and colour, ignoring the mouse.
	/// </summary>
	public static Label Label(string text, int fontSize = 13, Color? color = null,
		HorizontalAlignment align = HorizontalAlignment.Left)
	{
		var label = new Label
		{
			Text = text,
			HorizontalAlignment = align,
			MouseFilter = Control.MouseFilterEnum.Ignore,
		};
		label.AddThemeFontSizeOverride("font_size", fontSize);
		// A null colour falls back to the shared Text colour.
		label.AddThemeColorOverride("font_color", color ?? Text);
		return label;
	}

	private static StyleBoxFlat Flat(Color background, Color border, int borderWidth, int radius)
	{
		var box = new StyleBoxFlat { BgColor = background, BorderColor = border };
		box.SetBorderWidthAll(borderWidth);
		box.SetCornerRadiusAll(radius);
		return box;
	}
}
