using Godot;

/// <summary>The Riding skill slot: a mount icon tile with a level tag showing the current rank.
/// A click uses the mount call. Refreshes on the profession's Changed so the tag updates
/// as soon as it ranks up.</summary>
public partial class MountCallSlot : IconSlot
{
	private const string IconPath = "res://assets/icons/skills/mount_call.png";
	private static readonly Color Cream = new("f2e2c0");
	private Label _level = null!;

	public MountCallSlot(float size) : base(size) { }

	public override void _Ready()
	{
		base._Ready();
		UsePlainStyle();
		// The tag sits along the bottom 18 pixels and ignores the mouse, so clicks still reach the
		// slot.
		_level = new Label
		{
			Position = new Vector2(2f, Size.Y - 18f),
			Size = new Vector2(Size.X - 4f, 16f),
			HorizontalAlignment = HorizontalAlignment.Center,
			MouseFilter = MouseFilterEnum.Ignore,
		};
		_level.AddThemeFontSizeOverride("font_size", 10);
		_level.AddThemeColorOverride("font_color", Cream);
		_level.AddThemeColorOverride("font_outline_color", Colors.Black);
		_level.AddThemeConstantOverride("outline_size", 4);
		AddChild(_level);
		GameSession.Profession("riding").Changed += Refresh;
		Pressed += MountCallActions.Use;
		// Fills icon, tooltip and tag once at startup, since Changed only fires on a later rank
		// change.
		Refresh();
	}

	public override void _ExitTree()
	{
		// Unsubscribes the handler added in _Ready, so a freed slot is no longer called when the
		// profession changes.
		GameSession.Profession("riding").Changed -= Refresh;
		base._ExitTree();
	}

	private void Refresh()
	{
		// Refresh also rebuilds the tooltip, so it stays in step with the rank.
		SetContent(LeadershipRoleMenu.LoadIcon(IconPath), Colors.White, 0, MountCallActions.Tooltip());
		_level.Text = Professions.Label(MountCallActions.Rank);
	}
}
