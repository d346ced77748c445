using Godot;

/// <summary>Person-to-person invitation from another character. A small card in
/// the corner of the screen with Accept and Decline; it also lapses on its own so
/// a missed one never sits over the game.</summary>
public partial class TradeInviteWindow : PaintedWindow
{
    private Button _accept = null!, _decline = null!;
    private Label _note = null!;

    public override void _Ready()
    {
        Build("res://assets/ui/death/window.png",
            new Vector2(390, 485), new Vector2(1225, 525), 0.32f, Control.LayoutPreset.TopLeft, false, 12f);

        GrowVertical = GrowDirection.End;
        // Equal top and bottom offsets with downward growth keep the card's top edge at this
        // offset whatever its height.
        OffsetTop = 118;
        OffsetBottom = 118;

        Title(TKeys.Tr("TRADE_INVITE_TITLE"), 775, 508, 380, 62, 11, false);

        _accept = Hot(Holder, 610, 630, 785, 105, TKeys.Tr("GUILD_ACCEPT"), 13, false);
        _accept.Pressed += () => TradeClient.Answer(true);

        _decline = Hot(Holder, 610, 765, 785, 105, TKeys.Tr("GUILD_DECLINE"), 13, false);
        _decline.Pressed += () => TradeClient.Answer(false);

        _note = Text(Holder, "", 500, 905, 990, 66, 8, Muted, HorizontalAlignment.Center);
        _note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _note.ClipText = false;

        // Hidden until _Process finds a pending invite.
        Visible = false;

        // A non-empty OBVERIO_TRADEINVITE injects a 30-second invite from that name.
        string inviter = DebugEnv.Get("OBVERIO_TRADEINVITE");
        if (inviter.Length > 0) TradeClient.Handle(new TradeInviteMsg { From = inviter, FromId = 99, Seconds = TradeRules.InviteSeconds });
    }

    public override void _Process(double delta)
    {
        string? from = TradeClient.InviteFrom;
        // Only ticks the countdown while an invite is pending; without one the card stays hidden.
        if (from == null) { Visible = false; return; }
        TradeClient.TickInvite((float)delta);
        Visible = true;

        _note.Text = from + " " + TKeys.Tr("TRADE_INVITE_TEXT");
        // Seconds are rounded up and floored at zero, so 0.2 s left reads as 1 s and never goes
        // negative.
        _decline.Text = TKeys.Tr("GUILD_DECLINE") + "  (" + Mathf.Max(0, Mathf.CeilToInt(TradeClient.InviteSeconds)) + " s)";
    }
}
