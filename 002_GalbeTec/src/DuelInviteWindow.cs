/*
 * painted invite window that is shown only while PvpClient.InviteFrom holds a name. It rewrites
 * its note and Decline countdown each frame, and Accept or Decline pass true or false to
 * PvpClient.Answer.
 */
using Godot;

// "<name> wants to duel - Accept / Decline"
public partial class DuelInviteWindow : PaintedWindow
{
    private Button _accept;
    private Button _decline;
    private Label _note;

    public override void _Ready()
    {
        Build("res://assets/ui/death/window.png", new Vector2(390, 485), new Vector2(1225, 525), 0.32f);
        // equal top and bottom offsets with downward growth hang the window 118 px below its
        // anchor.
        GrowVertical = GrowDirection.End; OffsetTop = 118; OffsetBottom = 118;
        Title(TKeys.Tr("DUEL_INVITE_TITLE"), 775, 508, 380, 62, 11);
        _accept = Hot(Holder, 610, 630, 785, 105, TKeys.Tr("GUILD_ACCEPT"), 13);
        _accept.Pressed += () => PvpClient.Answer(true);
        _decline = Hot(Holder, 610, 765, 785, 105, TKeys.Tr("GUILD_DECLINE"), 13);
        _decline.Pressed += () => PvpClient.Answer(false);
        _note = Text(Holder, "", 500, 905, 990, 66, 8, Muted, HorizontalAlignment.Center); _note.AutowrapMode = TextServer.AutowrapMode.WordSmart; _note.ClipText = false;
        Visible = false;
        DuelDemo.Start(GetTree());
    }

    public override void _Process(double delta)
    {
        var from = PvpClient.InviteFrom;
        if (from == null) { Visible = false; return; }
        // the invite timer advances only after the null check, so only while an invite is pending.
        PvpClient.TickInvite((float)delta);
        Visible = true;
        _note.Text = from + " " + TKeys.Tr("DUEL_INVITE_TEXT");
        // remaining seconds are rounded up and floored at 0, so 4.2 shows "(5 s)".
        _decline.Text = TKeys.Tr("GUILD_DECLINE") + $"  ({Mathf.Max(0, Mathf.CeilToInt(PvpClient.InviteSeconds))} s)";
    }
}
