using Godot;
using Godot.Collections;

/// Draggable icon slot shared by inventory, quickbar, trade and spellbook:
/// a count badge, a hotkey hint, the cooldown veil, the ghost-icon drag
/// preview and the faded empty tint. Drag and drop are delegated to the
/// owner through DragProvider, DropFilter and DropHandler.
public partial class IconSlot : Button {
	private static readonly Color EmptyTint = new(1f, 1f, 1f, 0.25f);

	private readonly Label _count;
	private readonly Label _hotkey;
	private Texture2D _dragIcon;
	private Color _dragTint = Colors.White;
	private float _cooldown;

	public System.Func<Dictionary> DragProvider { get; set; }
	public System.Func<Dictionary, bool> DropFilter { get; set; }
	public System.Action<Dictionary> DropHandler { get; set; }

	public IconSlot(float size) {
		CustomMinimumSize = new Vector2(size, size);
		FocusMode = FocusModeEnum.None;
		ExpandIcon = true;
		IconAlignment = HorizontalAlignment.Center;
		UiStyle.Slot(this);
		_count = MakeLabel(11, LayoutPreset.BottomRight, -4, -2);
		_hotkey = MakeLabel(10, LayoutPreset.TopLeft, 4, 1);
		_hotkey.Modulate = new Color(1, 1, 1, 0.7f);
		MouseEntered += () => InstantTooltip.Show(this, TooltipText);
		MouseExited += () => InstantTooltip.Hide(this);
	}

	/// Suppresses Godot's own delayed tooltip; InstantTooltip shows TooltipText instead.
	public override string _GetTooltip(Vector2 atPosition) => string.Empty;

	public System.Action RightClicked { get; set; }

	public override void _GuiInput(InputEvent @event) {
		if (RightClicked != null && @event is InputEventMouseButton mouse
			&& mouse.ButtonIndex == MouseButton.Right && !mouse.Pressed) {
			RightClicked();
			AcceptEvent();
		}
	}

	/// Flat hover/focus styles for bar buttons (they carry their own chrome).
	public void UsePlainStyle(bool round = false) {
		// Half the width as radius turns the square slot into a circle.
		int radius = round ? (int)(CustomMinimumSize.X / 2f) : 0;
		var hover = new StyleBoxFlat { BgColor = new Color(1f, 0.9f, 0.6f, 0.14f) };
		var press = new StyleBoxFlat { BgColor = new Color(1f, 0.9f, 0.6f, 0.28f) };
		hover.SetCornerRadiusAll(radius);
		press.SetCornerRadiusAll(radius);
		AddThemeStyleboxOverride("normal", new StyleBoxEmpty());
		AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
		AddThemeStyleboxOverride("hover", hover);
		AddThemeStyleboxOverride("pressed", press);
	}

	public void SetHotkey(string text) => _hotkey.Text = text;

	public void SetEmpty(Texture2D placeholder, string tooltip) {
		Icon = placeholder;
		UiStyle.TintIcon(this, EmptyTint);
		_count.Text = "";
		TooltipText = tooltip;
		// Clearing the drag icon stops an emptied slot from showing the last item's ghost.
		_dragIcon = null;
		SetCooldown(0);
	}

	public void SetContent(Texture2D icon, Color tint, int count,
		string tooltip, int plus = 0) {
		Icon = icon;
		UiStyle.TintIcon(this, tint);
		// A count of 1 or less shows nothing unless a plus value is given; a count above 1 wins
		// over plus, so count 3 with plus 2 shows "3".
		_count.Text = count > 1 ? count.ToString() : (plus > 0 ? $"+{plus}" : "");
		TooltipText = tooltip;
		_dragIcon = icon;
		_dragTint = tint;
	}

	/// Shows only the count text; the icon is kept for the drag preview.
	public void SetCovered(Texture2D icon, Color tint, string count, string tooltip) {
		Icon = null;
		_count.Text = count;
		TooltipText = tooltip;
		_dragIcon = icon;
		_dragTint = tint;
	}

	public void SetCooldown(float fraction) {
		// Skips the redraw when the fraction barely changes, so calling this every frame with a
		// steady value costs nothing.
		if (!Mathf.IsEqualApprox(fraction, _cooldown)) {
			_cooldown = fraction;
			QueueRedraw();
		}
	}

	public override void _Draw() {
		// The veil covers the top part of the slot: at 0.25 on a 40-pixel slot it shades the top
		// 10 pixels; zero or less draws nothing.
		if (_cooldown > 0f)
			DrawRect(new Rect2(0, 0, Size.X, Size.Y * _cooldown),
				new Color(0, 0, 0, 0.6f));
	}

	public override Variant _GetDragData(Vector2 atPosition) {
		// A null payload, or no provider, refuses the drag, so no preview is made.
		var data = DragProvider?.Invoke();
		if (data == null)
			return default;

		var ghost = new TextureRect {
			Texture = _dragIcon,
			Modulate = _dragTint,
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			CustomMinimumSize = new Vector2(44, 44)
		};
		// The ghost must not take mouse input, or it would sit under the cursor and catch the drop
		// meant for the slot below.
		ghost.MouseFilter = MouseFilterEnum.Ignore;
		SetDragPreview(ghost);
		return data;
	}

	public override bool _CanDropData(Vector2 atPosition, Variant data) =>
		DropFilter != null && data.VariantType == Variant.Type.Dictionary
		&& DropFilter(data.AsGodotDictionary());

	public override void _DropData(Vector2 atPosition, Variant data) =>
		DropHandler?.Invoke(data.AsGodotDictionary());

	/// Drag payload shape: { kind, index, id }.
	public static Dictionary Payload(string kind, int index, string id) => new()
		{ { "kind", kind }, { "index", index }, { "id", id ?? "" } };

	private Label MakeLabel(int fontSize, LayoutPreset preset, float offsetX, float offsetY) {
		var label = new Label { MouseFilter = MouseFilterEnum.Ignore };
		label.AddThemeFontSizeOverride("font_size", fontSize);
		label.AddThemeColorOverride("font_outline_color", Colors.Black);
		label.AddThemeConstantOverride("outline_size", 4);
		// Anchoring to a corner preset and offsetting it keeps the count badge
		// and hotkey hint inside the tile.
		label.SetAnchorsPreset(preset);
		if (preset == LayoutPreset.BottomRight) {
			// Growing toward the top-left keeps a wider count text inside the tile instead of
			// spilling past the right and bottom edges.
			label.GrowHorizontal = Control.GrowDirection.Begin;
			label.GrowVertical = Control.GrowDirection.Begin;
		}
		label.OffsetLeft = offsetX;
		label.OffsetRight = offsetX;
		label.OffsetTop = offsetY;
		label.OffsetBottom = offsetY;
		AddChild(label);
		return label;
	}
}
