/*
 * Builds a storage window that shows a PIN page while the storage is locked and a four-tab item
 * grid once it is unlocked. Refresh alone decides which page, tab, grid, locked placeholder and
 * expand button are visible. It runs on storage Changed events, tab clicks and PIN steps, and
 * every half second from _Process while the window is visible and locked, so a lock countdown can
 * run out. Service results go to StorageUi.Report, and text raised by StorageUi.Reported is shown
 * in the message label.
 */
using Godot;
using System;
using System.Linq;

/// <summary>Окно «Хранилище»: PIN-страница и постраничная сетка предметов.</summary>
public partial class StorageWindow : DarkWindow
{
    private const float ContentWidth = 260f;

    /// <summary>
    /// One toggle per grid page, filled by BuildPageTabs; Refresh sets their pressed state with
    /// SetPressedNoSignal so it does not re-trigger the tab callback.
    /// </summary>
    private readonly Button[] _tabs = new Button[4];

    private Control? _pinPage;
    private Control? _gridPage;
    private Control? _lockedPage;
    private PinPad? _pad;
    private ItemGrid? _grid;
    private Label? _info;
    private Label? _message;
    private Button? _expand;

    private int _page = 0;
    /// <summary>Первый ввод PIN'а при создании.</summary>
    private string? _firstPin;
    /// <summary>
    /// Seconds until the next polling Refresh; it starts at 0, so the first locked frame refreshes
    /// at once.
    /// </summary>
    private float _refreshIn;
    /// <summary>Показано ли сейчас сообщение о блокировке.</summary>
    private bool _showingLock;

    // --- Построение -------------------------------------------------------------
    public override void _Ready()
    {
        var content = BuildDarkLayout(TKeys.Tr("STORAGE_TITLE"), LayoutPreset.CenterLeft);
        content.CustomMinimumSize = new Vector2(ContentWidth, 0f);

        _message = DarkStyle.Label(string.Empty, 13, DarkStyle.Gold, HorizontalAlignment.Center);
        _message.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _message.CustomMinimumSize = new Vector2(0f, 40f);
        content.AddChild(_message);

        _pinPage = BuildPinPage();
        content.AddChild(_pinPage);

        _gridPage = BuildGridPage();
        content.AddChild(_gridPage);

        // _ExitTree removes both handlers; otherwise events raised after the window leaves the
        // tree would still call into it.
        GameSession.Storage.Changed += Refresh;
        StorageUi.Reported += ShowMessage;
        VisibilityChanged += OnVisibilityChanged;

        // Initial pass so page visibility matches the storage state before any event arrives.
        Refresh();
    }

    public override void _ExitTree()
    {
        GameSession.Storage.Changed -= Refresh;
        StorageUi.Reported -= ShowMessage;
    }

    public override void _Process(double delta)
    {
        // Polling only matters while locked; when unlocked, updates come through Changed and tab
        // clicks.
        if (!Visible || GameSession.Storage.Unlocked)
            return;

        _refreshIn -= (float)delta;
        if (_refreshIn <= 0f)
        {
            // At 0.016 s per frame this refreshes about every 32 frames.
            _refreshIn = 0.5f;
            Refresh();
        }
    }

    private Control BuildPinPage()
    {
        var page = new VBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        page.AddThemeConstantOverride("separation", 12);

        _info = new Label { HorizontalAlignment = HorizontalAlignment.Center, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        page.AddChild(_info);

        _pad = new PinPad();
        _pad.Submitted += OnPinSubmitted;
        page.AddChild(_pad);

        return page;
    }

    private Control BuildGridPage()
    {
        var page = new VBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        page.AddThemeConstantOverride("separation", 6);

        page.AddChild(BuildPageTabs(_tabs, index => { _page = index; Refresh(); }));

        // The grid reads GameSession.Storage.Grid through the delegate on each refresh; "sto" is
        // the kind that Accepts and OnDropped treat as a move within storage.
        _grid = new ItemGrid(() => GameSession.Storage.Grid, "sto", 40f, 2f)
        {
            Clicked = cell => StorageUi.Report(GameSession.StorageService.Withdraw(cell)),
            Accepts = data =>
            {
                // Only drags of kind "inv" or "sto" may drop here; any other kind is rejected
                // before OnDropped runs.
                var kind = (string)data["kind"];
                return kind == "inv" || kind == "sto";
            },
            Dropped = OnDropped,
        };
        page.AddChild(_grid);

        // Sized like the grid so switching between unlocked and locked pages keeps the layout
        // steady.
        _lockedPage = new PanelContainer { CustomMinimumSize = _grid.CustomMinimumSize };
        var locked = new VBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        var lockIcon = new TextureRect
        {
            Texture = GD.Load<Texture2D>("res://assets/icons/ui_lock.svg"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(0f, 96f),
            Modulate = new Color(1, 1, 1, 0.7f),
        };
        locked.AddChild(lockIcon);
        locked.AddChild(new Label
        {
            Text = TKeys.Tr("STORAGE_PAGE_LOCKED"),
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        });
        _lockedPage.AddChild(locked);
        page.AddChild(_lockedPage);

        _expand = new Button
        {
            Text = TKeys.Tr("STORAGE_EXPAND_BUTTON"),
            CustomMinimumSize = new Vector2(0f, 40f),
            TooltipText = TKeys.Tr("STORAGE_EXPAND_TIP"),
        };
        DarkStyle.Button(_expand, 13);
        ClickFlash.Attach(_expand);
        _expand.Pressed += () => StorageUi.Report(GameSession.StorageService.Expand());
        page.AddChild(_expand);

        var hint = new Label
        {
            Text = TKeys.Tr("STORAGE_HINT"),
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            HorizontalAlignment = HorizontalAlignment.Center,
            Modulate = new Color(1, 1, 1, 0.7f),
        };
        hint.AddThemeFontSizeOverride("font_size", 12);
        page.AddChild(hint);

        return page;
    }

    // --- События ---------------------------------------------------------------
    private void OnVisibilityChanged()
    {
        if (Visible)
        {
            // Each time the window is shown, the pending first PIN, page and message are cleared,
            // StorageRules.Lock runs before StorageService.Open, and Refresh then shows the page
            // matching the result.
            _firstPin = null;
            _page = 0;
            _message!.Text = string.Empty;
            _pad!.Reset();
            StorageRules.Lock(GameSession.Storage);
            GameSession.StorageService.Open();
            Refresh();
        }
        else
        {
            GameSession.StorageService.Close();
        }
    }

    private void OnDropped(Godot.Collections.Dictionary data, int cell)
    {
        var index = (int)data["index"];
        // "inv" deposits inventory slot index into cell and "sto" moves between storage cells; an
        // unknown kind gives null, which is still passed to Report.
        var result = (string)data["kind"] switch
        {
            "inv" => GameSession.StorageService.Deposit(index, cell),
            "sto" => GameSession.StorageService.Move(index, cell),
            _ => null,
        };
        StorageUi.Report(result);
    }

    private void OnPinSubmitted(string pin)
    {
        // An existing storage sends the PIN straight to Unlock. Otherwise creation needs the PIN
        // twice: the first entry is held in _firstPin and the second must equal it.
        if (GameSession.Storage.Exists)
        {
            StorageUi.Report(GameSession.StorageService.Unlock(pin));
        }
        else if (_firstPin == null)
        {
            _firstPin = pin;
            _message!.Text = string.Empty;
            Refresh();
        }
        else if (_firstPin != pin)
        {
            // For example 1234 then 1243 lands here: the held PIN is dropped, so the prompt
            // returns to the new-PIN text.
            _firstPin = null;
            _message!.Text = TKeys.Tr("STORAGE_PIN_MISMATCH");
            Refresh();
        }
        else
        {
            _firstPin = null;
            StorageUi.Report(GameSession.StorageService.Create(pin));
        }
    }

    private void ShowMessage(string text) => _message!.Text = text;

    // --- Обновление ------------------------------------------------------------
    private void Refresh()
    {
        var storage = GameSession.Storage;
        var unlocked = storage.Unlocked;
        _pinPage!.Visible = !unlocked;
        _gridPage!.Visible = unlocked;

        if (!unlocked)
        {
            RefreshPinPage(storage);
            return;
        }

        var unlockedPages = storage.Grid.UnlockedPages;
        // Clamped to the last tab index. For example, with UnlockedPages 2 and page 2,
        // pageUnlocked is false, so the locked placeholder shows, and the expand button stays
        // visible because 2 < 4.
        _page = Math.Min(_page, 3);
        for (var i = 0; i < _tabs.Length; i++)
            _tabs[i].SetPressedNoSignal(i == _page);
        var pageUnlocked = _page < unlockedPages;
        _grid!.Visible = pageUnlocked;
        _lockedPage!.Visible = !pageUnlocked;
        _expand!.Visible = unlockedPages < 4;
        _grid.Page = _page;
        _grid.Refresh();
    }

    private void RefreshPinPage(StorageData storage)
    {
        if (!storage.Exists)
        {
            _info!.Text = string.Format(TKeys.Tr("STORAGE_CREATE_INFO"), 1000L);
            // The prompt switches to the repeat text once a first PIN is held.
            _pad!.Prompt = TKeys.Tr(_firstPin == null ? "STORAGE_PIN_NEW" : "STORAGE_PIN_REPEAT");
            _pad.Enabled = true;
            return;
        }

        _info!.Text = string.Empty;
        _pad!.Prompt = TKeys.Tr("STORAGE_PIN_ENTER");
        // The lock is judged from the storage view at the current Unix time; a positive
        // LockSeconds disables the pad.
        var locked = storage.ToView(DateTimeOffset.UtcNow.ToUnixTimeSeconds()).LockSeconds > 0;
        _pad.Enabled = !locked;
        if (locked)
        {
            _message!.Text = StorageUi.LockedText(storage);
            // The flag makes the window clear only the lock text it set itself, so messages from
            // Report are not wiped on every poll.
            _showingLock = true;
        }
        else if (_showingLock)
        {
            _message!.Text = string.Empty;
            _showingLock = false;
        }
    }
}
