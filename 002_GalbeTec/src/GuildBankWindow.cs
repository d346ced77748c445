/*
 * Builds the guild bank window: page tabs over one shared item grid, a log list that can take the
 * grid's place, a gold amount field with deposit and withdraw buttons, and a message line. Every
 * action is sent to the static GuildBankClient, and the window redraws itself from that client's
 * state in Refresh. Refresh runs on the client's Changed event, on tab and log toggles, and
 * whenever the window becomes visible. Showing the window resets it to page 0 and the grid view,
 * clears the message and calls GuildBankClient.Open. The client's IsOpen flag follows visibility
 * and is cleared when the node leaves the tree.
 */
using Godot;

/// <summary>
/// Gildentresor: vier Seiten als Tabs, Gold ein-/auszahlen und Protokoll-Ansicht.
/// </summary>
public partial class GuildBankWindow : DarkWindow
{
    private const float ContentWidth = 214f;

    /// <summary>
    /// These are handed to BuildPageTabs in _Ready, and Refresh later shows only those below the
    /// unlocked page count.
    /// </summary>
    private readonly Button[] _tabs = new Button[4];
    private Control _gridPage = null!;
    private Control _logPage = null!;
    private VBoxContainer _logList = null!;
    private ItemGrid _grid = null!;
    private Label _message = null!;
    private Label _goldLabel = null!;
    private LineEdit _amount = null!;
    private Button _logButton = null!;
    /// <summary>
    /// This is the zero-based index of the grid page on display, and Refresh clamps it to the
    /// unlocked pages.
    /// </summary>
    private int _page;
    private bool _showLog;

    public override void _Ready()
    {
        var content = BuildDarkLayout(TKeys.Tr("GUILD_BANK_TITLE"));
        content.CustomMinimumSize = new Vector2(ContentWidth, 0);

        _message = DarkStyle.Label(string.Empty, 13, DarkStyle.Gold, HorizontalAlignment.Center);
        _message.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _message.CustomMinimumSize = new Vector2(0, 34);
        content.AddChild(_message);

        // Picking a tab always leaves the log view and shows that page.
        content.AddChild(BuildPageTabs(_tabs, i =>
        {
            _page = i;
            _showLog = false;
            Refresh();
        }));
        _gridPage = BuildGridPage();
        content.AddChild(_gridPage);
        // BuildLogPage copies the grid's minimum size, so the grid page must be built before it.
        _logPage = BuildLogPage();
        content.AddChild(_logPage);

        content.AddChild(BuildGoldRow());

        _logButton = new Button { Text = TKeys.Tr("GUILD_BANK_LOG"), CustomMinimumSize = new Vector2(0, 40), ToggleMode = true };
        DarkStyle.Button(_logButton, 13);
        ClickFlash.Attach(_logButton);
        _logButton.Pressed += () => { _showLog = !_showLog; Refresh(); };
        content.AddChild(_logButton);

        var hint = new Label { Text = TKeys.Tr("GUILD_BANK_HINT"), AutowrapMode = TextServer.AutowrapMode.WordSmart, HorizontalAlignment = HorizontalAlignment.Center, Modulate = new Color(1, 1, 1, 0.7f) };
        hint.AddThemeFontSizeOverride("font_size", 12);
        content.AddChild(hint);

        // These are static events, so _ExitTree removes the handlers again, or they would keep
        // pointing at this window after it leaves the tree.
        GuildBankClient.Changed += Refresh;
        GuildBankClient.Reported += ShowMessage;
        VisibilityChanged += OnVisibilityChanged;
        Refresh();
    }

    public override void _ExitTree()
    {
        GuildBankClient.Changed -= Refresh;
        GuildBankClient.Reported -= ShowMessage;
        // This also drops the open flag that OnVisibilityChanged keeps in step with visibility.
        GuildBankClient.IsOpen = false;
    }

    private Control BuildGridPage()
    {
        // A click withdraws the item in that cell. Drops are accepted only when the payload kind
        // is "inv" or "gbk", and OnDropped decides what the drop does.
        _grid = new ItemGrid(() => GuildBankClient.Grid, "gbk", 40f, 2f)
        {
            Clicked = cell => GuildBankClient.Withdraw(cell),
            Accepts = data => (string)data["kind"] == "inv" || (string)data["kind"] == "gbk",
            Dropped = OnDropped
        };
        return _grid;
    }

    private Control BuildLogPage()
    {
        // This uses the grid's minimum size, so switching between grid and log keeps the window
        // size. Horizontal scrolling is off, so long log lines wrap instead.
        var scroll = new ScrollContainer { CustomMinimumSize = _grid.CustomMinimumSize, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _logList = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _logList.AddThemeConstantOverride("separation", 4);
        scroll.AddChild(_logList);
        return scroll;
    }

    private Control BuildGoldRow()
    {
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 4);
        _goldLabel = DarkStyle.Label(string.Empty, 13, DarkStyle.Gold, HorizontalAlignment.Center);
        box.AddChild(_goldLabel);
        _amount = new LineEdit
        {
            PlaceholderText = TKeys.Tr("GUILD_BANK_AMOUNT_HINT"),
            CustomMinimumSize = new Vector2(0, 40),
            VirtualKeyboardType = LineEdit.VirtualKeyboardTypeEnum.Number,
            MaxLength = 12
        };
        _amount.TextChanged += text =>
        {
            // This keeps only ASCII digits, so typing "1.5k" leaves "15". The text is written back
            // only when something was removed, and the caret then moves to the end.
            string digits = new string(System.Array.FindAll(text.ToCharArray(), char.IsAsciiDigit));
            if (digits != text)
            {
                _amount.Text = digits;
                _amount.CaretColumn = digits.Length;
            }
        };
        box.AddChild(_amount);
        var buttons = new HBoxContainer();
        buttons.AddThemeConstantOverride("separation", 4);
        buttons.AddChild(GoldButton("GUILD_BANK_DEPOSIT", GuildBankClient.GoldIn));
        buttons.AddChild(GoldButton("GUILD_BANK_WITHDRAW", GuildBankClient.GoldOut));
        box.AddChild(buttons);
        return box;
    }

    private Button GoldButton(string key, System.Action<long> send)
    {
        var button = new Button { Text = TKeys.Tr(key), CustomMinimumSize = new Vector2(0, 44), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        DarkStyle.Button(button, 13);
        ClickFlash.Attach(button);
        button.Pressed += () =>
        {
            // Empty text fails to parse, and "0" parses but is rejected, so both show the amount
            // error. The field is cleared only after a valid amount has been sent.
            if (long.TryParse(_amount.Text, out long amount) && amount > 0)
            {
                send(amount);
                _amount.Text = string.Empty;
            }
            else
            {
                ShowMessage(TKeys.Tr("GUILD_BANK_ERR_AMOUNT"));
            }
        };
        return button;
    }

    private void OnVisibilityChanged()
    {
        GuildBankClient.IsOpen = Visible;
        if (Visible)
        {
            _page = 0;
            _showLog = false;
            _message.Text = string.Empty;
            GuildBankClient.Open();
            Refresh();
        }
    }

    private void OnDropped(Godot.Collections.Dictionary data, int cell)
    {
        // This is the slot index the drag came from. An inventory source is deposited into the
        // target cell, and a bank source is moved within the bank.
        int source = (int)data["index"];
        if ((string)data["kind"] == "inv") GuildBankClient.Deposit(source, cell);
        else GuildBankClient.Move(source, cell);
    }

    private void ShowMessage(string text) => _message.Text = text;

    public void ShowLogForDemo()
    {
        // This switches straight to the log view without going through the toggle button.
        _showLog = true;
        Refresh();
    }

    private void Refresh()
    {
        int unlocked = GuildBankClient.Grid.UnlockedPages;
        // The page is clamped when fewer pages are unlocked. For example, page 3 with 2 unlocked
        // pages becomes page 1.
        if (_page >= unlocked) _page = unlocked - 1;
        for (int i = 0; i < _tabs.Length; i++)
        {
            _tabs[i].Visible = i < unlocked;
            // The NoSignal calls change the button state without firing the handlers, so Refresh
            // does not start itself again.
            _tabs[i].SetPressedNoSignal(i == _page && !_showLog);
        }

        _gridPage.Visible = !_showLog;
        _logPage.Visible = _showLog;
        _logButton.SetPressedNoSignal(_showLog);
        // The grid is refreshed even while the log is showing, so it is already up to date when
        // the view switches back.
        _grid.Page = _page;
        _grid.Refresh();

        // N0 uses culture group separators and no decimals, so 1234567 shows as "1,234,567" in an
        // English culture.
        _goldLabel.Text = $"{TKeys.Tr("GUILD_BANK_GOLD")}: {GuildBankClient.Gold:N0}";
        if (_showLog) RebuildLog();
    }

    private void RebuildLog()
    {
        // QueueFree removes the old lines only at the end of the frame, after the new ones have
        // been added.
        foreach (Node child in _logList.GetChildren()) child.QueueFree();
        if (GuildBankClient.Log.Count == 0)
        {
            _logList.AddChild(DarkStyle.Label(TKeys.Tr("GUILD_BANK_LOG_EMPTY"), 12, null, HorizontalAlignment.Center));
            return;
        }

        foreach (var entry in GuildBankClient.Log)
        {
            var line = DarkStyle.Label(GuildBankClient.LogLine(entry), 12, null, HorizontalAlignment.Left);
            line.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            line.CustomMinimumSize = new Vector2(ContentWidth - 18, 0);
            _logList.AddChild(line);
        }
    }
}
