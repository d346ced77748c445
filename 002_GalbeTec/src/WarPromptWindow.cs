using Godot;

// The little Yes/No window for a clan-war invite, and the same window for the on-site join
// question.
public abstract partial class WarPromptWindow : PaintedWindow
{
    protected abstract string YesText { get; }
    protected abstract string NoText { get; }
    protected virtual float Top => 118f;
    protected abstract string Prompt(out float seconds);
    protected abstract void Answer(bool yes);

    private Button _yes;
    private Button _no;
    private Label _note;
    private static ulong _tickedFrame = ulong.MaxValue;

    public override void _Ready()
    {
        // The window skin, sized for two buttons and the note below them.
        Build("res://assets/ui/death/window.png", new Vector2(390, 485),
              new Vector2(1225, 525), 0.32f);
        // Growing downward with equal top and bottom offsets keeps the top edge at Top whatever
        // height the content needs.
        GrowVertical = GrowDirection.End;
        OffsetTop = Top;
        OffsetBottom = Top;
        Title(TKeys.Tr("WAR_INVITE_TITLE"), 775, 508, 380, 62, 11);
        _yes = Hot(Holder, 610, 630, 785, 105, YesText, 13);
        _yes.Pressed += () => Answer(true);
        _no = Hot(Holder, 610, 765, 785, 105, NoText, 13);
        _no.Pressed += () => Answer(false);
        _note = Text(Holder, "", 500, 905, 990, 66, 8, Muted, HorizontalAlignment.Center);
        _note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _note.ClipText = false;
        Visible = false;
    }

    public override void _Process(double delta)
    {
        // Only the first prompt window processed in a frame calls Tick, so with both windows in
        // the tree the client's timers still advance once per frame.
        ulong frame = Engine.GetProcessFrames();
        if (frame != _tickedFrame)
        {
            _tickedFrame = frame;
            WarClient.Tick((float)delta);
        }
        string text = Prompt(out float seconds);
        // Prompt returning null means no pending question; the window hides and the note and timer
        // are left as they were.
        Visible = text != null;
        if (text == null) return;
        _note.Text = text;
        // Rounded up and floored at zero, so 0.3 s shows "(1 s)" and an overdue timer shows "(0
        // s)" rather than a negative number.
        _no.Text = $"{NoText}  ({Mathf.Max(0, Mathf.CeilToInt(seconds))} s)";
    }
}

// The guild-to-guild war-start invitation.
public partial class WarInviteWindow : WarPromptWindow
{
    protected override string YesText => TKeys.Tr("GUILD_ACCEPT");
    protected override string NoText => TKeys.Tr("GUILD_DECLINE");

    protected override string Prompt(out float seconds)
    {
        seconds = WarClient.InviteSeconds;
        WarInviteMsg invite = WarClient.Invite;
        return invite == null ? null
            : string.Format(TKeys.Tr("WAR_INVITE_TEXT"), invite.From, WarClient.KindName(invite.Kind), invite.Minutes);
    }

    /// <summary>
    /// Only the invite answer goes to WarClient.Answer; the join prompt uses WarClient.Join.
    /// </summary>
    protected override void Answer(bool yes) => WarClient.Answer(yes);
}

// The on-site invitation into a duel the other party already opened.
public partial class WarJoinWindow : WarPromptWindow
{
    protected override string YesText => TKeys.Tr("WAR_YES");
    protected override string NoText => TKeys.Tr("WAR_NO");
    /// <summary>
    /// Placed lower than the invite's 118 so the two prompts do not cover each other when both are
    /// open.
    /// </summary>
    protected override float Top => 300f;

    protected override string Prompt(out float seconds)
    {
        seconds = WarClient.JoinSeconds;
        WarJoinCallMsg call = WarClient.JoinCall;
        return call == null ? null : string.Format(TKeys.Tr("WAR_JOIN_TEXT"), call.Opponent);
    }

    protected override void Answer(bool yes) => WarClient.Join(yes);
}
