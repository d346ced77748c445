using System;
using Godot;

/// <summary>
/// Dark-chrome root for in-game panels: a dark frame, a title plaque with the panel name
/// in gold, and a small close button at the right end of the title bar. Drags via the
/// existing title-drag behaviour (see <see cref="GameWindow.MakeDraggable"/>).
/// </summary>
public abstract partial class DarkWindow : GameWindow
{
	/// <summary>
	/// Stays unset until BuildDarkTitle runs, so SetDarkTitle checks it before writing.
	/// </summary>
	private Label _titleLabel = null!;

	/// <summary>
	/// Places the window on screen, styles its frame, and adds the title bar and a body
	/// container. Subclasses fill the returned container with their content.
	/// </summary>
	protected VBoxContainer BuildDarkLayout(string title, LayoutPreset preset = LayoutPreset.Center, bool fromRight = false, float margin = 24f)
	{
		// Placement and the frame override come before children are added, so the body sits inside
		// the frame's content margins.
		Place(preset, fromRight, margin);
		AddThemeStyleboxOverride("panel", DarkStyle.Window());

		// Pass lets clicks that miss the body's children reach the window itself.
		var root = new VBoxContainer { MouseFilter = MouseFilterEnum.Pass };
		root.AddThemeConstantOverride("separation", 5);
		AddChild(root);
		root.AddChild(BuildDarkTitle(title));
		return root;
	}

	/// <summary>Retitles the dark title plaque.</summary>
	protected void SetDarkTitle(string title)
	{
		if (_titleLabel != null)
			_titleLabel.Text = title;
	}

	private Control BuildDarkTitle(string title)
	{
		// Stop makes the bar catch presses, which the drag needs; the plaque and label ignore the
		// mouse so they never take presses from it.
		var bar = new Control { CustomMinimumSize = new Vector2(0, DarkStyle.TitleHeight), MouseFilter = MouseFilterEnum.Stop };
		MakeDraggable(bar);

		// The title plaque, widened so it reaches over the frame's sides.
		var plaque = new TextureRect
		{
			Texture = DarkStyle.TitlePlate,
			StretchMode = TextureRect.StretchModeEnum.KeepCentered,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		plaque.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		// Negative left and positive right offsets widen the plaque by FrameSide on each side,
		// matching the frame's content margins.
		plaque.OffsetLeft = -DarkStyle.FrameSide;
		plaque.OffsetRight = DarkStyle.FrameSide;
		bar.AddChild(plaque);

		// Gold title text with a dark outline.
		_titleLabel = DarkStyle.Label(title, 14, DarkStyle.TitleText, HorizontalAlignment.Center);
		_titleLabel.VerticalAlignment = VerticalAlignment.Center;
		_titleLabel.AddThemeColorOverride("font_outline_color", Colors.Black);
		_titleLabel.AddThemeConstantOverride("outline_size", 3);
		_titleLabel.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
		bar.AddChild(_titleLabel);

		var close = new TextureButton
		{
			TextureNormal = DarkStyle.CloseIcon,
			FocusMode = Control.FocusModeEnum.None,
			TooltipText = string.Empty,
		};
		close.SetAnchorsAndOffsetsPreset(LayoutPreset.CenterRight);
		var iconSize = DarkStyle.CloseIcon.GetSize();
		// The icon pokes a little past the right end of the title bar.
		close.OffsetLeft = -iconSize.X + 6;
		close.OffsetRight = 6;
		close.OffsetTop = -iconSize.Y / 2f + 1;
		close.OffsetBottom = iconSize.Y / 2f + 1;

		// On touch, the small icon is not a usable target: grow the hit area around the
		// icon and keep the art centred at its own size.
		if (TouchUi.Active)
		{
			// The grown rectangle starts from the icon's own offsets and size, so it stays centred
			// on where the icon is drawn.
			var big = TouchKit.Grow(new Rect2(close.OffsetLeft, close.OffsetTop, iconSize.X, iconSize.Y));
			// Without IgnoreTextureSize the button's minimum size stays tied to the texture;
			// KeepCentered then draws the art at its own size in the middle.
			close.IgnoreTextureSize = true;
			close.StretchMode = TextureButton.StretchModeEnum.KeepCentered;
			close.OffsetLeft = big.Position.X;
			close.OffsetTop = big.Position.Y;
			close.OffsetRight = big.End.X;
			close.OffsetBottom = big.End.Y;
			TouchUi.RegisterZone(close);
		}
		close.MouseEntered += () => close.Modulate = new Color(1.25f, 1.15f, 1.1f);
		close.MouseExited += () => close.Modulate = Colors.White;
		// Closing only hides the window; it stays in the tree.
		close.Pressed += Hide;
		bar.AddChild(close);
		return bar;
	}

	/// <summary>
	/// Row of page tabs sitting under the title plate of a dark panel.
	/// <paramref name="tabs"/> gets one button per page, and
	/// <paramref name="select"/> runs with the page index when one is pressed.
	/// </summary>
	protected static Control BuildPageTabs(Button[] tabs, Action<int> select)
	{
		var frame = new PanelContainer();
		frame.AddThemeStyleboxOverride("panel", DarkStyle.TabBand());
		var row = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
		row.AddThemeConstantOverride("separation", 0);
		frame.AddChild(row);
		for (int i = 0; i < tabs.Length; i++)
		{
			// Copies the loop index so each handler keeps its own page; the lambda would otherwise
			// capture the shared loop variable.
			int page = i;
			var tab = new Button
			{
				ToggleMode = true,
				FocusMode = Control.FocusModeEnum.None,
				SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			};
			DarkStyle.PageTab(tab, i);
			tab.Pressed += () => select(page);
			// Fills the caller's array, which has to be sized to the page count beforehand; it
			// sets how many tabs are built.
			tabs[i] = tab;
			row.AddChild(tab);
		}

		return frame;
	}
}
