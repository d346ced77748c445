/*
 * Builds a hidden card once; each frame _Process polls the party's pending invite and shows the
 * card, with the sender's name, only while one exists. The buttons hand the answer to
 * PartyService; the card hides itself once the invite is gone.
 */
using Godot;

/// <summary>Party invitation from another character: a small card with Accept and
/// Decline, shown while the party has a pending invite.</summary>
public partial class PartyInviteWindow : PaintedWindow
{
    private Label _note = null!;

    public override void _Ready()
    {
        // Art region (390,485) by 1225×525 at scale 0.32 gives a window of about 392×168.
        Build("res://assets/ui/death/window.png",
            new Vector2(390, 485), new Vector2(1225, 525), 0.32f, Control.LayoutPreset.TopLeft, false, 12f);
        GrowVertical = GrowDirection.End;
        OffsetTop = 118;
        OffsetBottom = 118;

        Title(TKeys.Tr(TKeys.PartyInviteTitle), 775, 508, 380, 62, 11, false);
        // Positions are artwork pixels: P(610,630) maps to ((610−390)·0.32, (630−485)·0.32) =
        // (70.4, 46.4).
        Hot(Holder, 610, 630, 785, 105, TKeys.Tr("GUILD_ACCEPT"), 13).Pressed += () => GameSession.PartyService.AcceptInvite();
        Hot(Holder, 610, 765, 785, 105, TKeys.Tr("GUILD_DECLINE"), 13).Pressed += () => GameSession.PartyService.DeclineInvite();
        _note = Text(Holder, "", 500, 905, 990, 66, 8, Muted, HorizontalAlignment.Center);
        _note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // Wrapping without clipping lets a long sender name run onto a second line.
        _note.ClipText = false;

        Visible = false;
    }

    public override void _Process(double delta)
    {
        PartyInvite invite = GameSession.Party.PendingInvite;
        Visible = invite != null;
        if (invite != null) _note.Text = invite.From + " " + TKeys.Tr(TKeys.PartyInviteText);
    }
}
