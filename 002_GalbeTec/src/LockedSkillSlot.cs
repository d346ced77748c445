using Godot;

// Locked action slot (the future mount card for example): the icon dimmed so it reads as reserved,
// with a "coming soon" tooltip.
public partial class LockedSkillSlot : IconSlot
{
    /// <summary>
    /// Grey at 0.42 with 0.9 alpha makes the icon read as reserved.
    /// </summary>
    private static readonly Color Dimmed = new Color(0.42f, 0.42f, 0.42f, 0.9f);

    private readonly string _iconPath;
    private readonly string _title;

    public LockedSkillSlot(float size, string iconPath, string title) : base(size)
    {
        _iconPath = iconPath;
        _title = title;
    }

    public override void _Ready()
    {
        base._Ready();
        // Set before SetContent, so the plain style is in place when the content is applied.
        UsePlainStyle(false);
        // The tooltip is the title with the localized "coming soon" line below it.
        SetContent(LeadershipRoleMenu.LoadIcon(_iconPath), Dimmed, 0, _title + "\n" + TKeys.Tr("MOUNT_CARD_SOON"), 0);
    }
}
