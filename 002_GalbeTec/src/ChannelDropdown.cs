using Godot;
using System.Threading.Tasks;

/// <summary>The server's six channels, each with a dot coloured by load:
///   grey   unreachable right now
///   green  under 40% — plenty of room
///   yellow 40-75%    — busy
///   orange 75-99%    — almost full
///   red    100%      — full; nobody can enter</summary>
public partial class ChannelDropdown : PanelContainer
{
	private static readonly Color Cream = new Color("f2e2c0");
	private static readonly Color Gold = new Color("e7c98a");  // active channel
	private const float RowHeight = 50f;

	public event System.Action<int> Chosen;

	private readonly VBoxContainer _rows = new VBoxContainer();

	public ChannelDropdown()
	{
		Visible = false;
		// eats clicks so they don't fall through onto the map behind
		MouseFilter = MouseFilterEnum.Stop;
		var background = new StyleBoxFlat
		{
			BgColor = new Color(0.08f, 0.07f, 0.06f, 0.97f),
			BorderColor = new Color("8a7550")
		};
		background.SetBorderWidthAll(2);
		background.SetCornerRadiusAll(6);
		background.SetContentMarginAll(6f);
		AddThemeStyleboxOverride("panel", background);
		CustomMinimumSize = new Vector2(230f, 0f);

		_rows.AddThemeConstantOverride("separation", 4);
		AddChild(_rows);
	}

	public void Toggle()
	{
		Visible = !Visible;
		if (Visible)
		{
			Rebuild();
			// Started without awaiting so the panel opens at once with the data already held.
			_ = RefreshAsync();
		}
	}

	/// <summary>Asks the server for current loads and redraws the list if the
	/// panel is still open.</summary>
	private async Task RefreshAsync()
	{
		// When this debug variable is set, no fetch happens and the list keeps the loads already
		// known.
		if (DebugEnv.Get("OBVERIO_SHOWCHANNELS").Length > 0) return;
		await ServerClient.FetchStatusAsync();
		// The panel may have been closed or removed while the request was in flight.
		if (IsInsideTree() && Visible) Rebuild();
	}

	public void Rebuild()
	{
		foreach (Node child in _rows.GetChildren(false))
		{
			// Detached at once so the new rows are not laid out beside nodes still waiting to be
			// freed.
			_rows.RemoveChild(child);
			child.QueueFree();
		}

		// Clamped to at least 1 so the load division never divides by zero.
		int capacity = Mathf.Max(1, GameSession.ChannelCapacity);
		bool reachable = GameSession.ServerName != null;
		for (int channel = 1; channel <= 6; channel++)
		{
			// Channels missing from the player-count array count as empty.
			int count = channel <= GameSession.ChannelPlayers.Length
				? GameSession.ChannelPlayers[channel - 1] : 0;
			bool current = channel == GameSession.Channel;
			// The player's own channel is never marked full, so its row stays clickable even at
			// capacity.
			bool full = count >= capacity && !current;
			// For example, 30 players on a capacity of 40 gives 0.75, which shows orange.
			float load = (float)count / capacity;
			_rows.AddChild(MakeRow(channel, load, reachable, current, full));
		}
	}

	private Button MakeRow(int channel, float load, bool reachable, bool current, bool full)
	{
		Button row = new Button
		{
			Text = $"{TKeys.Tr("CHANNEL_TITLE")} {channel}",
			Alignment = HorizontalAlignment.Left,
			CustomMinimumSize = new Vector2(0f, RowHeight),
			FocusMode = FocusModeEnum.None,
			Disabled = full,
			ClipText = true
		};
		row.AddThemeFontSizeOverride("font_size", 18);
		row.AddThemeColorOverride("font_color", current ? Gold : Cream);
		row.AddThemeColorOverride("font_hover_color", Colors.White);
		row.AddThemeColorOverride("font_disabled_color", new Color(0.55f, 0.52f, 0.46f, 1f));

		StyleBoxFlat normal = new StyleBoxFlat
		{
			BgColor = new Color(0.17f, 0.15f, 0.12f, 1f),
			BorderColor = current ? Gold : new Color("5a4a30")
		};
		normal.SetBorderWidthAll(current ? 3 : 1);
		normal.SetCornerRadiusAll(4);
		normal.ContentMarginLeft = 46f; // room for the status dot
		normal.ContentMarginRight = 10f;
		// Hover and disabled copy the normal box's border and margins and change only the
		// background.
		StyleBoxFlat hover = (StyleBoxFlat)normal.Duplicate(false);
		hover.BgColor = new Color(0.28f, 0.24f, 0.17f, 1f);
		StyleBoxFlat disabled = (StyleBoxFlat)normal.Duplicate(false);
		disabled.BgColor = new Color(0.10f, 0.09f, 0.08f, 1f);
		row.AddThemeStyleboxOverride("normal", normal);
		row.AddThemeStyleboxOverride("hover", hover);
		row.AddThemeStyleboxOverride("pressed", hover);
		row.AddThemeStyleboxOverride("disabled", disabled);

		StatusDot dot = new StatusDot
		{
			Position = new Vector2(14f, 14f),
			Size = new Vector2(22f, 22f),
			MouseFilter = MouseFilterEnum.Ignore,
			DotColor = !reachable ? new Color("7a7a7a")
				: full ? new Color("e0382c")
				: LoadColor(load)
		};
		row.AddChild(dot);

		if (full)
		{
			// red is not enough on its own — a player must also *see* it's why
			// the row won't respond, so it says so, right edge
			Label label = new Label
			{
				Text = TKeys.Tr("CHANNEL_FULL"),
				HorizontalAlignment = HorizontalAlignment.Right,
				MouseFilter = MouseFilterEnum.Ignore
			};
			label.SetAnchorsAndOffsetsPreset(
				Control.LayoutPreset.FullRect,
				Control.LayoutPresetMode.Minsize);
			// Keeps the text 10 pixels from the right edge, matching the row's right content
			// margin.
			label.OffsetRight = -10f;
			label.VerticalAlignment = VerticalAlignment.Center;
			label.AddThemeFontSizeOverride("font_size", 15);
			label.AddThemeColorOverride("font_color", new Color(0.88f, 0.40f, 0.35f, 1f));
			row.AddChild(label);
		}

		// The panel closes before listeners receive the chosen number, which is 1-based.
		row.Pressed += () => { Visible = false; Chosen?.Invoke(channel); };
		return row;
	}

	/// <summary>How full a channel is reads from its dot, in four steps.</summary>
	private static Color LoadColor(float fraction)
	{
		// Thresholds are inclusive at the bottom: 0.40 is yellow and 0.75 is orange.
		if (fraction >= 1f) return new Color("e0382c"); // red
		if (fraction >= 0.75f) return new Color("f08a1c"); // orange
		if (fraction >= 0.40f) return new Color("f0cf2c"); // yellow
		return new Color("46d246"); // green
	}
}
