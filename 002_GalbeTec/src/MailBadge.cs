/*
 * Shows the unread letter count from MailClient and hides while it is zero. It refreshes on every
 * Changed event. It unsubscribes on leaving the tree, so a freed label is never called.
 */
using Godot;

/// <summary>A small notice on the HUD while letters lie unread in the mailbox.</summary>
public partial class MailBadge : Label
{
    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsAndOffsetsPreset(LayoutPreset.CenterTop);
        GrowHorizontal = GrowDirection.Both;
        OffsetTop = 8f;
        AddThemeColorOverride("font_color", new Color("ffd24a"));
        AddThemeColorOverride("font_outline_color", Colors.Black);
        AddThemeConstantOverride("outline_size", 3);
        MailClient.Changed += Refresh;
        Refresh();
    }

    public override void _ExitTree() => MailClient.Changed -= Refresh;

    private void Refresh()
    {
        Visible = MailClient.Unread > 0;
        // The text is updated even while hidden, so it is already right when the badge shows.
        Text = string.Format(TKeys.Tr(TKeys.MailUnreadN), MailClient.Unread);
    }
}
