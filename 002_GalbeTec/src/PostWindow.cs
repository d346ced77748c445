/*
 * Shows the mail inbox as a scrollable list of letter buttons under a box-count label, with a
 * message line and a write button below. MailClient drives it: its Changed event rebuilds the
 * list, its Reported event fills the message line while the window is visible, and the window's
 * visibility is mirrored into MailClient.IsOpen. Choosing a row raises LetterChosen with that
 * letter's header, and the write button raises WriteRequested, leaving what follows to
 * subscribers. Open shows the window before asking MailClient to open, then redraws.
 */
using Godot;

/// <summary>
/// 우편 창: 받은 편지 목록과 편지 쓰기 버튼.
/// </summary>
public partial class PostWindow : DarkWindow
{
    private const float ContentWidth = 330f;
    private const float ListHeight = 360f;
    private const float RowHeight = 54f;

    public event System.Action<MailHeader> LetterChosen;
    public event System.Action WriteRequested;

    private VBoxContainer _list;
    private Label _count;
    private Label _message;

    public override void _Ready()
    {
        var layout = BuildDarkLayout(TKeys.Tr("MAIL_INBOX"));
        layout.CustomMinimumSize = new Vector2(ContentWidth, 0);

        _count = DarkStyle.Label(string.Empty, 13, DarkStyle.Gold);
        layout.AddChild(_count);
        var scroll = new ScrollContainer
        {
            CustomMinimumSize = new Vector2(0, ListHeight),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        _list = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _list.AddThemeConstantOverride("separation", 3);
        scroll.AddChild(_list);
        layout.AddChild(scroll);
        _message = DarkStyle.Label(string.Empty, 12, DarkStyle.Gold);
        _message.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _message.CustomMinimumSize = new Vector2(0, 34);
        layout.AddChild(_message);
        var write   = new Button
        {
            Text = TKeys.Tr("MAIL_WRITE"),
            CustomMinimumSize = new Vector2(0, 46),
        };
        DarkStyle.Button(write, 14);
        ClickFlash.Attach(write);
        write.Pressed += () => WriteRequested?.Invoke();
        layout.AddChild(write);

        MailClient.Changed += Refresh;
        MailClient.Reported += ShowMessage;
        // This runs on every show and hide, including the Show inside Open, so IsOpen tracks the
        // window and an old message is cleared each time the window appears.
        VisibilityChanged += () =>
        {
            MailClient.IsOpen = Visible;
            if (Visible) _message.Text = string.Empty;
        };
        Refresh();
    }

    public override void _ExitTree()
    {
        MailClient.Changed -= Refresh;
        MailClient.Reported -= ShowMessage;
        // Dropping the subscriptions stops MailClient from calling Refresh or ShowMessage on this
        // node. IsOpen is reset here because the visibility handler will not run again.
        MailClient.IsOpen = false;
    }

    public void Open()
    {
        Show();
        MailClient.Open();
        Refresh();
    }

    private void ShowMessage(string text)
    {
        // A message that arrives while the window is hidden is dropped, not queued.
        if (Visible) _message.Text = text;
    }

    private void Refresh()
    {
        // Refresh can be reached before _Ready has built the controls, and a null list marks that
        // case.
        if (_list == null) return;
        _count.Text = string.Format(TKeys.Tr("MAIL_BOX_COUNT"), MailClient.Letters.Count, MailClient.BoxMax);
        // QueueFree defers deletion to the end of the frame, so the old rows stay until then while
        // the new ones are appended after them.
        foreach (var child in _list.GetChildren()) child.QueueFree();

        if (MailClient.Letters.Count == 0)
        {
            var empty = DarkStyle.Label(TKeys.Tr("MAIL_EMPTY"), 13, DarkStyle.Text, HorizontalAlignment.Center);
            empty.CustomMinimumSize = new Vector2(0, 60);
            empty.VerticalAlignment = VerticalAlignment.Center;
            _list.AddChild(empty);
            return;
        }

        foreach (var letter in MailClient.Letters)
            _list.AddChild(BuildRow(letter));
    }

    private Control BuildRow(MailHeader letter)
    {
        // Read letters get three spaces in place of the dot so that sender names line up. An
        // unread returned letter with an attachment starts with "● sender  [+]  [tag]".
        var marks   = (letter.Read ? "   " : "● ")
                      + MailUi.Sender(letter)
                      + (letter.HasAttachment ? "  [+]" : string.Empty)
                      + (letter.Returned ? "  [" + TKeys.Tr("MAIL_RETURNED_TAG") + "]" : string.Empty);
        var subject = MailUi.Subject(letter);
        var left  = MailUi.DaysLeft(letter.Expires);
        var button  = new Button
        {
            Text = $"{marks}\n    {subject}  ·  {left}",
            Alignment = HorizontalAlignment.Left,
            ClipText = true,
            CustomMinimumSize = new Vector2(0, RowHeight),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        DarkStyle.Button(button, 12);
        if (!letter.Read) button.AddThemeColorOverride("font_color", DarkStyle.Gold);
        ClickFlash.Attach(button);
        // The lambda captures this row's letter, so each button reports its own header.
        button.Pressed += () => LetterChosen?.Invoke(letter);
        return button;
    }
}
