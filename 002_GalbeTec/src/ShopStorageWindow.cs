/*
 * Gates the shop storage behind a PIN: while it is locked, a PIN pad either creates a PIN (typed
 * twice) or unlocks the storage, and once it is unlocked a four-tab item grid lets clicks withdraw
 * items and drags within the grid move them. Refresh alone decides which page shows and runs on
 * storage Changed events, tab clicks, PIN steps and, while the window is shown and still locked,
 * every half second. Showing the window resets its state, locks the storage and calls Open; hiding
 * it calls Close.
 */
using Godot;

public partial class ShopStorageWindow : DarkWindow
{
    /// <summary>
    /// Static, so Request works without an instance; it does nothing when no handler is attached.
    /// </summary>
    public static event System.Action Requested;
    public static void Request() => Requested?.Invoke();

    private const float ContentWidth = 260;

    /// <summary>
    /// One button per grid page, filled by BuildPageTabs; Refresh clamps _page to 3, so this length
    /// and that clamp must stay in step.
    /// </summary>
    private readonly Button[] _tabs = new Button[4];
    private Control _pinPage;
    private Control _gridPage;
    private PinPad _pad;
    private ItemGrid _grid;
    private Label _info;
    private Label _message;

    private int _page;
    // The PIN typed first when creating, while it is being confirmed by a
    // repeat. Empty while no creation is under way.
    private string _firstPin;
    /// <summary>
    /// Seconds until the next polled Refresh; it starts at 0, so the first shown, locked frame
    /// refreshes at once.
    /// </summary>
    private float _refreshIn;
    // Set while the lock warning is waiting out a fail throttle, so that the
    // field clears again once the wait runs out.
    private bool _showingLock;

    public override void _Ready()
    {
        var root = BuildDarkLayout(TKeys.Tr("SHOPSTORAGE_TITLE"),
            LayoutPreset.CenterLeft, false, 24f);
        root.CustomMinimumSize = new Vector2(ContentWidth, 0);

        _message = DarkStyle.Label(string.Empty, 13, DarkStyle.Gold, HorizontalAlignment.Center);
        _message.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _message.CustomMinimumSize = new Vector2(0, 40);
        root.AddChild(_message);

        _pinPage = BuildPinPage();
        root.AddChild(_pinPage);

        _gridPage = BuildGridPage();
        root.AddChild(_gridPage);

        // These are undone in _ExitTree; keep both lists matched, or static handlers keep calling
        // into a freed node.
        GameSession.ShopStorage.Changed += Refresh;
        StorageUi.Reported += ShowMessage;
        VisibilityChanged += OnVisibilityChanged;
        Refresh();
    }

    public override void _ExitTree()
    {
        GameSession.ShopStorage.Changed -= Refresh;
        StorageUi.Reported -= ShowMessage;
    }

    public override void _Process(double delta)
    {
        // Lock time runs out without any Changed event, so only polling re-enables the pad; once
        // unlocked, events suffice.
        if (!Visible || GameSession.ShopStorage.Unlocked)
            return;

        _refreshIn -= (float)delta;
        if (_refreshIn <= 0)
        {
            _refreshIn = 0.5f;
            Refresh();
        }
    }

    private Control BuildPinPage()
    {
        var box = new VBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        box.AddThemeConstantOverride("separation", 12);

        _info = new Label { HorizontalAlignment = HorizontalAlignment.Center,
                            AutowrapMode = TextServer.AutowrapMode.WordSmart };
        box.AddChild(_info);

        _pad = new PinPad();
        _pad.Submitted += OnPinSubmitted;
        box.AddChild(_pad);
        return box;
    }

    private Control BuildGridPage()
    {
        var box = new VBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        box.AddThemeConstantOverride("separation", 6);

        box.AddChild(BuildPageTabs(_tabs, i => { _page = i; Refresh(); }));

        _grid = new ItemGrid(() => GameSession.ShopStorage.Grid, "shs", 40, 2)
        {
            Clicked = cell => StorageUi.Report(ShopStorageService.Withdraw(cell, -1)),
            // Reordered only when dragging within the storage.
            Accepts = data => (string)data["kind"] == "shs",
            Dropped = (data, cell) =>
                StorageUi.Report(ShopStorageService.Move((int)data["index"], cell)),
        };
        box.AddChild(_grid);

        var hint = new Label { Text = TKeys.Tr("SHOPSTORAGE_HINT"),
                               AutowrapMode = TextServer.AutowrapMode.WordSmart,
                               HorizontalAlignment = HorizontalAlignment.Center,
                               Modulate = new Color(1, 1, 1, 0.7f) };
        hint.AddThemeFontSizeOverride("font_size", 12);
        box.AddChild(hint);
        return box;
    }

    private void OnVisibilityChanged()
    {
        if (Visible)
        {
            // Lock comes before Open, so each showing starts on the PIN page even if the storage
            // was left unlocked.
            StorageUi.ShopMode = true;
            _firstPin = null;
            _page = 0;
            _message.Text = string.Empty;
            _pad.Reset();
            StorageRules.Lock(GameSession.ShopStorage);
            ShopStorageService.Open();
            Refresh();
        }
        else
        {
            StorageUi.ShopMode = false;
            ShopStorageService.Close();
        }
    }

    private void OnPinSubmitted(string pin)
    {
        var storage = GameSession.ShopStorage;
        if (storage.Exists)
        {
            StorageUi.Report(ShopStorageService.Unlock(pin));
            return;
        }
        // Creation takes two entries: the first is stored, the second compared. For example, 1234
        // then 1243 gives a mismatch, clears the first and returns the prompt to a new PIN.
        if (_firstPin == null)
        {
            _firstPin = pin;
            _message.Text = string.Empty;
            Refresh();
            return;
        }
        if (_firstPin != pin)
        {
            _firstPin = null;
            _message.Text = TKeys.Tr("STORAGE_PIN_MISMATCH");
            Refresh();
            return;
        }
        // Cleared before Create, so a failed create starts again from the first entry.
        _firstPin = null;
        StorageUi.Report(ShopStorageService.Create(pin));
    }

    private void ShowMessage(string text)
    {
        // Reports that arrive while hidden are dropped, not queued for later.
        if (Visible)
            _message.Text = text;
    }

    private void Refresh()
    {
        var storage = GameSession.ShopStorage;
        bool unlocked = storage.Unlocked;
        _pinPage.Visible = !unlocked;
        _gridPage.Visible = unlocked;
        if (!unlocked)
        {
            RefreshPinPage(storage);
            return;
        }

        // Only the upper bound is clamped; _page is only ever set to 0 or a tab index.
        _page = Mathf.Min(_page, 3);
        for (int i = 0; i < _tabs.Length; i++)
            _tabs[i].SetPressedNoSignal(i == _page);

        _grid.Page = _page;
        _grid.Refresh();
    }

    private void RefreshPinPage(StorageData storage)
    {
        if (!storage.Exists)
        {
            _info.Text = TKeys.Tr("SHOPSTORAGE_CREATE_INFO");
            _pad.Prompt = TKeys.Tr(_firstPin == null ? "STORAGE_PIN_NEW" : "STORAGE_PIN_REPEAT");
            _pad.Enabled = true;
            return;
        }

        _info.Text = string.Empty;
        _pad.Prompt = TKeys.Tr("STORAGE_PIN_ENTER");
        // The view is taken at the current Unix time in seconds; any remaining LockSeconds means
        // entries are throttled.
        bool locked = storage.ToView(System.DateTimeOffset.UtcNow.ToUnixTimeSeconds()).LockSeconds > 0;
        _pad.Enabled = !locked;
        if (locked)
        {
            _message.Text = StorageUi.LockedText(storage);
            _showingLock = true;
        }
        else if (_showingLock)
        {
            _message.Text = string.Empty;
            _showingLock = false;
        }
    }
}
