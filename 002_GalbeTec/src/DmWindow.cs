/*
 * Shows one conversation: a header with the partner's online state and kingdom, a scrolling list
 * of lines, and an input row that hands trimmed text to DmClient.Send. The window is placed by its
 * slot below a fixed top offset. It rebuilds its whole list from the shared conversation on Open
 * and whenever DmClient.Changed names this conversation while the window is visible. Each rebuild
 * clears the unread count and scrolls to the bottom once layout has run.
 */
using Godot;

/// <summary>
/// One private conversation. Stays open next to the others; juengste Nachricht
/// unten, mit einem kleinen Feld zum Schreiben.
/// </summary>
public partial class DmWindow : DarkWindow
{
    /// <summary>Content width.</summary>
    private const float ContentWidth = 290f;
    private const float TopOffset = 170f;
    /// <summary>
    /// Vertical step between slot positions.
    /// </summary>
    private const float Stack = 330f;

    private readonly DmClient.Conversation _conversation;
    private readonly int _slot;

    private Label _status = null!;
    private Label _kingdom = null!;
    private ScrollContainer _scroll = null!;
    private VBoxContainer _lines = null!;
    private LineEdit _input = null!;

    public DmWindow(DmClient.Conversation conversation, int slot)
    {
        _conversation = conversation;
        _slot = slot;
    }

    public string PartnerName => _conversation.Name;

    public override void _Ready()
    {
        VBoxContainer content = BuildDarkLayout(_conversation.Name, LayoutPreset.TopRight, true);
        content.CustomMinimumSize = new Vector2(ContentWidth, 0);

        GrowVertical = GrowDirection.End;
        // With equal top and bottom offsets and downward growth, the content sets the height; for
        // example, slot 1 starts at 170 + 1 * 330 = 500.
        OffsetTop = TopOffset + _slot * Stack;
        OffsetBottom = OffsetTop;

        HBoxContainer header = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        header.AddThemeConstantOverride("separation", 10);
        _status = DarkStyle.Label(string.Empty, 12, DarkStyle.Text, HorizontalAlignment.Center);
        header.AddChild(_status);
        _kingdom = DarkStyle.Label(string.Empty, 12, DarkStyle.Text, HorizontalAlignment.Center);
        header.AddChild(_kingdom);
        content.AddChild(header);

        _scroll = new ScrollContainer { CustomMinimumSize = new Vector2(0, 150), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _lines = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _lines.AddThemeConstantOverride("separation", 3);
        _scroll.AddChild(_lines);
        content.AddChild(_scroll);

        HBoxContainer send = new HBoxContainer();
        send.AddThemeConstantOverride("separation", 4);
        _input = new LineEdit
        {
            PlaceholderText = TKeys.Tr("DM_HINT"),
            MaxLength = 200,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, 48),
        };
        // Enter in the field takes the same path as the button.
        _input.TextSubmitted += _ => Submit();
        send.AddChild(_input);

        Button button = new Button { Text = TKeys.Tr("DM_SEND"), CustomMinimumSize = new Vector2(84, 48) };
        DarkStyle.Button(button, 13);
        ClickFlash.Attach(button);
        button.Pressed += Submit;
        send.AddChild(button);
        content.AddChild(send);

        // The subscription starts only after the controls exist, because Refresh needs them.
        DmClient.Changed += OnChanged;
        Refresh();
    }

    public override void _ExitTree()
    {
        DmClient.Changed -= OnChanged;
    }

    public void Open(bool focus)
    {
        Show();
        Refresh();
        if (focus)
            _input?.GrabFocus();
    }

    private void OnChanged(DmClient.Conversation conversation)
    {
        // Updates for other conversations, or while hidden, are skipped; Open refreshes anyway
        // when the window is shown.
        if (!ReferenceEquals(conversation, _conversation) || !Visible)
            return;

        Refresh();
    }

    private void Submit()
    {
        string text = _input.Text.Trim();
        // Whitespace-only input is ignored and left in the field.
        if (text.Length == 0)
            return;

        _input.Text = string.Empty;
        DmClient.Send(_conversation.Name, text);
        _input.GrabFocus();
    }

    private void Refresh()
    {
        // _lines is null until _Ready has run.
        if (_lines == null)
            return;

        // Online is nullable: true and false each show a labelled dot, and null shows nothing.
        _status.Text = _conversation.Online switch
        {
            true => "● " + TKeys.Tr("DM_ONLINE"),
            false => "● " + TKeys.Tr("DM_OFFLINE"),
            _ => string.Empty,
        };
        _status.Modulate = _conversation.Online == true ? new Color("7be07b") : new Color("ff6a5a");

        // When there is no kingdom, the label is hidden but keeps its previous text and colour.
        _kingdom.Visible = _conversation.Kingdom.HasValue;
        if (_conversation.Kingdom is { } kingdom)
        {
            KingdomInfo info = GameData.GetKingdom(kingdom);
            _kingdom.Text = TKeys.Tr(info.NameKey);
            _kingdom.AddThemeColorOverride("font_color", info.Color.Lightened(0.3f));
        }

        // Each refresh removes the old labels and builds a new one for every line.
        foreach (Node child in _lines.GetChildren())
            child.QueueFree();

        foreach (DmClient.Line line in _conversation.Lines)
        {
            Label label = new Label
            {
                Text = line.Note ? line.Text : $"{line.Name}: {line.Text}",
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                CustomMinimumSize = new Vector2(268, 0),
            };
            label.AddThemeFontSizeOverride("font_size", 13);
            label.AddThemeColorOverride(
                "font_color",
                line.Note ? new Color("ff9a8a") : line.Mine ? new Color("9fd0ff") : Colors.White);
            _lines.AddChild(label);
        }

        // Unread is reset only here, so only a refreshed window clears it.
        _conversation.Unread = 0;
        ScrollDown();
    }

    private async void ScrollDown()
    {
        // Waiting two frames lets the container lay out the new labels, so MaxValue covers them.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        // The window can leave the tree during the wait.
        if (!IsInsideTree() || _scroll == null) return;

        _scroll.ScrollVertical = (int)_scroll.GetVScrollBar().MaxValue;
    }
}
