/*
 * Shows the pending friend request from FriendClient as a painted popup that is refreshed every
 * frame. _Process ticks the client, caches the current request in _shown and hides the window when
 * none is pending. Both buttons answer whichever request was cached last, addressed by its sender.
 */
using Godot;

public partial class FriendRequestWindow : PaintedWindow
{
    /// <summary>
    /// Evaluates to 300; setting both top and bottom offsets to it moves the window 300 px down
    /// while it grows downward.
    /// </summary>
    private const float TopOffset = 700f - 400f;
    private Button _decline;
    private Label _note;
    private FriendClient.Request _shown;

    public override void _Ready()
    {
        Build("res://assets/ui/death/window.png",
            new Vector2(390f, 485f), new Vector2(1225f, 525f), 0.32f);
        GrowVertical = GrowDirection.End;
        OffsetTop = TopOffset; OffsetBottom = TopOffset;
        Title(TKeys.Tr("FRIEND_REQUEST_TITLE"), 775f, 508f, 380f, 62f, 11);
        Hot(Holder, 610f, 630f, 785f, 105f, TKeys.Tr("GUILD_ACCEPT"), 13,
            false).Pressed += () => Answer(true);
        _decline = Hot(Holder, 610f, 765f, 785f, 105f, TKeys.Tr("GUILD_DECLINE"),
            13, false);
        _decline.Pressed += () => Answer(false);
        _note = Text(Holder, "", 500f, 895f, 990f, 86f, 8, Muted);
        _note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _note.ClipText = false;
        Visible = false;
    }

    private void Answer(bool accept)
    {
        // A press that arrives after the request has gone does nothing.
        if (_shown != null)
            FriendClient.Answer(_shown.From, accept);
    }

    public override void _Process(double delta)
    {
        FriendClient.Tick((float)delta);
        var r = FriendClient.PendingRequest;
        _shown = r;
        if (r == null) { Visible = false; return; }
        Visible = true;
        string kd = TKeys.Tr(GameData.GetKingdom(r.Kingdom).NameKey);
        _note.Text = string.Format(TKeys.Tr("FRIEND_REQUEST_TEXT"), r.From)
            + "  (" + kd + ")";
        // Rounds up and clamps at zero, so 2.1 left shows "3 s" and -1.5 shows "0 s".
        _decline.Text = TKeys.Tr("GUILD_DECLINE") + "  ("
            + Mathf.Max(0, Mathf.CeilToInt(r.Left)) + " s)";
    }
}
