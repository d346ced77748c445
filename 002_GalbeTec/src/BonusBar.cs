/*
 * Shows each active bonus as a round icon over a countdown label, in a row that wraps at the bar
 * width. The row is rebuilt whenever the bonus collection raises Changed, and every frame the
 * timers are advanced, then each label is rewritten only when its rounded-up second count differs
 * from the count stored beside it in _timers.
 */
using Godot;
using System.Collections.Generic;

/// <summary>Row of bonus icons, each with its remaining time.</summary>
public partial class BonusBar : HFlowContainer
{
	private const float IconSize = 27f;
	public const float BarWidth = 360f;

	// bonus -> its countdown label and the whole seconds it last showed
	private readonly Dictionary<BonusEffect, (Label time, int seconds)> _timers = new();

	public override void _Ready()
	{
		MouseFilter = MouseFilterEnum.Ignore;
		CustomMinimumSize = new Vector2(BarWidth, 0f);
		AddThemeConstantOverride("h_separation", 6);
		AddThemeConstantOverride("v_separation", 6);
		// The unsubscribe in _ExitTree keeps Changed from calling Rebuild on this node once it has
		// left the tree.
		GameSession.Bonuses.Changed += Rebuild;
		Rebuild();
	}

	public override void _ExitTree()
	{
		GameSession.Bonuses.Changed -= Rebuild;
	}

	/// <summary>Only relabels when a second has passed.</summary>
	public override void _Process(double delta)
	{
		BoostDisplay.Tick(delta);
		GameSession.Bonuses.Update((float)delta);
		// Keys are copied first because the loop writes updated tuples back into _timers.
		foreach (BonusEffect bonus in new List<BonusEffect>(_timers.Keys))
		{
			int seconds = SecondsOf(bonus);
			var (label, shown) = _timers[bonus];
			if (seconds != shown)
			{
				label.Text = FormatTime(seconds);
				_timers[bonus] = (label, seconds);
			}
		}
	}

	/// <summary>Rebuilds from scratch on every change.</summary>
	private void Rebuild()
	{
		// QueueFree defers removal, so old entries stay until the end of the frame; clearing
		// _timers stops them from being relabelled in the meantime.
		foreach (Node child in GetChildren())
			child.QueueFree();
		_timers.Clear();
		foreach (BonusEffect bonus in GameSession.Bonuses.Items)
			AddChild(BuildEntry(bonus));
	}

	private Control BuildEntry(BonusEffect bonus)
	{
		VBoxContainer entry = new VBoxContainer { MouseFilter = MouseFilterEnum.Stop };
		// the tooltip text contains line feeds
		entry.TooltipText = bonus.Detail.Length > 0
			? TKeys.Tr(bonus.NameKey) + "\n" + bonus.Detail
			: TKeys.Tr(bonus.NameKey);
		entry.AddThemeConstantOverride("separation", 1);

		PanelContainer icon = new PanelContainer
		{
			CustomMinimumSize = new Vector2(IconSize, IconSize),
			MouseFilter = MouseFilterEnum.Ignore
		};
		StyleBoxFlat face = new StyleBoxFlat
		{
			BgColor = bonus.Color.Darkened(0.35f),
			BorderColor = new Color("c9a24e")
		};
		face.SetBorderWidthAll(2);
		face.SetCornerRadiusAll(13); // round, not a square tile
		face.SetContentMarginAll(5f);
		icon.AddThemeStyleboxOverride("panel", face);
		icon.AddChild(new TextureRect
		{
			Texture = GD.Load<Texture2D>(ResourceLoader.Exists(bonus.IconPath)
				? bonus.IconPath : "res://assets/icons/star.svg"),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			MouseFilter = MouseFilterEnum.Ignore
		});
		entry.AddChild(icon);

		int seconds = SecondsOf(bonus);
		Label time = new Label
		{
			Text = FormatTime(seconds),
			HorizontalAlignment = HorizontalAlignment.Center,
			MouseFilter = MouseFilterEnum.Ignore
		};
		time.AddThemeFontSizeOverride("font_size", 8);
		time.AddThemeColorOverride("font_outline_color", Colors.Black);
		time.AddThemeConstantOverride("outline_size", 3);
		entry.AddChild(time);

		// Recording the shown count here lets _Process skip relabelling until the rounded-up
		// second changes.
		_timers[bonus] = (time, seconds);
		return entry;
	}

	/// <summary>Whole seconds left, or -1 for indefinite.</summary>
	private static int SecondsOf(BonusEffect bonus)
	{
		// Rounds up, so 2.1 seconds left shows as 3 until it drops to 2.0, and infinite time maps
		// to -1.
		return float.IsInfinity(bonus.Remaining) ? -1 : Mathf.CeilToInt(bonus.Remaining);
	}

	private static string FormatTime(int seconds)
	{
		if (seconds < 0) return "∞";
		// For example, 3725 gives "1:02h", 125 gives "2:05", 45 gives "45s" and 0 gives "0s".
		if (seconds >= 3600) return $"{seconds / 3600}:{(seconds % 3600) / 60:00}h";
		if (seconds < 60) return $"{seconds}s";
		return $"{seconds / 60}:{seconds % 60:00}";
	}
}
