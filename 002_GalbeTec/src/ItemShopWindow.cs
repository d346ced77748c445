/*
 * Builds a dark-styled shop window that lists ItemShopClient catalog entries grouped into tabs,
 * with a two-click buy flow. Attach creates the window and toggles it from left clicks on an orb.
 * _Ready builds the fixed layout and subscribes to the client's Changed and Finished events, which
 * _ExitTree removes again. Each time the window becomes visible it clears the message and any
 * armed confirmation, calls ItemShopClient.Open and redraws. Refresh rebuilds tab buttons and rows
 * from scratch, while OnBuy and _Process share _confirmEntry and _confirmLeft: the first click
 * arms a 4-second confirmation and a second click on the same entry sends the purchase.
 */
using System.Collections.Generic;
using Godot;

public partial class ItemShopWindow : DarkWindow
{
    private const float ListWidth = 400f;
    private const float ListHeight = 330f;
    private const float IconSize = 48f;
    private const float ConfirmSeconds = 4f;

    private Label _balance;
    private HBoxContainer _tabs;
    private VBoxContainer _list;
    private Label _message;
    /// <summary>
    /// Id of the selected tab; it stays empty until a Refresh with at least one used tab picks the
    /// first of them.
    /// </summary>
    private string _tab = "";
    /// <summary>
    /// Id of the entry waiting for its second click, or -1 when nothing is armed; _confirmLeft
    /// below holds the seconds before it disarms.
    /// </summary>
    private int _confirmEntry = -1;
    private float _confirmLeft;

    /// <summary>Adds the window under <paramref name="root"/>; a click on the orb opens and
    /// closes it.</summary>
    public static ItemShopWindow Attach(Node root, Control orb)
    {
        var window = new ItemShopWindow();
        root.AddChild(window);
        // Only a left button press toggles the window; releases and other buttons are ignored.
        orb.GuiInput += @event =>
        {
            if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left })
                window.Toggle();
        };
        return window;
    }

    public override void _Ready()
    {
        VBoxContainer column = BuildDarkLayout(TKeys.Tr("ITEMSHOP_TITLE"));
        GrowHorizontal = GrowDirection.Both;
        column.CustomMinimumSize = new Vector2(ListWidth, 0f);

        _balance = DarkStyle.Label(string.Empty, 15, DarkStyle.Gold, HorizontalAlignment.Center);
        column.AddChild(_balance);

        _tabs = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        _tabs.AddThemeConstantOverride("separation", 4);
        // The tab strip scrolls only sideways, so a long row of tabs can still be reached; the
        // 44-pixel height leaves room for the 40-pixel tab buttons.
        ScrollContainer tabScroll = new ScrollContainer
        {
            VerticalScrollMode = ScrollContainer.ScrollMode.Disabled,
            CustomMinimumSize = new Vector2(0f, 44f),
        };
        tabScroll.AddChild(_tabs);
        column.AddChild(tabScroll);

        ScrollContainer scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            CustomMinimumSize = new Vector2(ListWidth, ListHeight),
        };
        _list = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _list.AddThemeConstantOverride("separation", 4);
        scroll.AddChild(_list);
        column.AddChild(scroll);

        _message = DarkStyle.Label(string.Empty, 12, DarkStyle.Gold,
            HorizontalAlignment.Center);
        _message.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _message.CustomMinimumSize = new Vector2(ListWidth, 0f);
        column.AddChild(_message);

        // Refresh runs on every client change but returns early while the window is hidden.
        ItemShopClient.Changed += Refresh;
        ItemShopClient.Finished += OnFinished;
        // Hiding does nothing here. Becoming visible drops the old result message and any armed
        // confirmation, so a reopened window starts fresh, then asks the client to open and
        // redraws.
        VisibilityChanged += () =>
        {
            if (!Visible)
            {
                return;
            }
            _message.Text = string.Empty;
            _confirmEntry = -1;
            ItemShopClient.Open();
            Refresh();
        };
    }

    public override void _ExitTree()
    {
        // The client's events are static, so without these removals they would keep calling into a
        // window that has left the tree.
        ItemShopClient.Changed -= Refresh;
        ItemShopClient.Finished -= OnFinished;
    }

    public override void _Process(double delta)
    {
        // There is nothing to count down unless a confirmation is armed.
        if (_confirmEntry < 0)
        {
            return;
        }
        _confirmLeft -= (float)delta;
        // At a delta of about 0.016 s, the 4-second window lapses after roughly 250 frames; the
        // redraw then turns the confirm button back into a buy button.
        if (_confirmLeft <= 0f)
        {
            _confirmEntry = -1;
            Refresh();
        }
    }

    private void OnFinished(string text, bool ok)
    {
        _message.Text = text ?? string.Empty;
        // A success keeps gold text and a failure switches to a reddish color. The override stays
        // in place until the next result replaces it.
        _message.AddThemeColorOverride("font_color", ok ? DarkStyle.Gold : new Color("ff7a6a"));
        Sfx.Play(ok ? "upgrade_ok" : "upgrade_fail", 0.8f);
    }

    private void Refresh()
    {
        // _list is null before _Ready. Redrawing is skipped while hidden, because the visibility
        // handler refreshes on open anyway.
        if (_list == null || !Visible)
        {
            return;
        }

        long balance = ItemShopClient.Balance;
        // A negative balance shows as "-". Otherwise N0 formats it with the current culture's
        // group separators, e.g. 12345 as 12,345.
        _balance.Text = string.Format(TKeys.Tr("ITEMSHOP_BALANCE"), balance >= 0 ? balance.ToString("N0") : "-");

        ItemShopCatalog catalog = ItemShopClient.Catalog;

        // Tabs nur zeigen wenn sie mindestens einen Artikel haben.
        List<ItemShopTab> usedTabs = new List<ItemShopTab>();
        foreach (ItemShopTab tab in catalog.Tabs)
        {
            if (catalog.Entries.Exists(e => e.Tab == tab.Id))
            {
                usedTabs.Add(tab);
            }
        }
        // If the selected tab has no entries or was never set, selection falls back to the first
        // used tab. With no used tabs, _tab is left unchanged.
        if (usedTabs.Count > 0 && !usedTabs.Exists(t => t.Id == _tab))
        {
            _tab = usedTabs[0].Id;
        }

        Clear(_tabs);
        foreach (ItemShopTab tab in usedTabs)
        {
            string tabId = tab.Id;
            Button b = new Button
            {
                Text = TKeys.Tr(tab.Name),
                ToggleMode = true,
                FocusMode = Control.FocusModeEnum.None,
                CustomMinimumSize = new Vector2(0f, 40f),
            };
            DarkStyle.Button(b, 13);
            // Marks the active tab as pressed without raising its toggle signal.
            b.SetPressedNoSignal(tabId == _tab);
            // Switching tabs also drops any armed confirmation, so a confirm label never carries
            // over to another tab.
            b.Pressed += () => { _tab = tabId; _confirmEntry = -1; Refresh(); };
            _tabs.AddChild(b);
        }

        Clear(_list);
        // While the client is loading, only a loading note replaces the rows; the tabs are still
        // drawn from the current catalog.
        if (ItemShopClient.Loading)
        {
            _list.AddChild(Info(TKeys.Tr("ITEMSHOP_LOADING")));
            return;
        }
        int shown = 0;
        foreach (ItemShopEntry entry in catalog.Entries)
        {
            if (entry.Tab != _tab)
            {
                continue;
            }
            // Entries whose item is not found are skipped and not counted, so a tab holding only
            // such entries shows the empty note.
            ItemInfo item = ItemDatabase.Get(entry.ItemId);
            if (item == null)
            {
                continue;
            }
            _list.AddChild(BuildRow(entry, item, balance));
            shown++;
        }
        if (shown == 0)
        {
            _list.AddChild(Info(TKeys.Tr("ITEMSHOP_EMPTY")));
        }
    }

    private Control BuildRow(ItemShopEntry entry, ItemInfo info, long balance)
    {
        PanelContainer panel = new PanelContainer();
        StyleBoxFlat style = new StyleBoxFlat
        {
            BgColor = new Color(0.10f, 0.09f, 0.08f, 0.9f), BorderColor = DarkStyle.Border,
        };
        style.SetBorderWidthAll(1);
        style.SetCornerRadiusAll(3);
        style.SetContentMarginAll(6f);
        panel.AddThemeStyleboxOverride("panel", style);

        HBoxContainer row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        panel.AddChild(row);

        TextureRect icon = new TextureRect
        {
            Texture = ItemIcon.Load(info), Modulate = ItemIcon.Tint(info),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(IconSize, IconSize),
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        row.AddChild(icon);

        VBoxContainer infos = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        infos.AddThemeConstantOverride("separation", 2);
        // A count above one is appended, e.g. Count 5 gives "Name x5".
        string title = TKeys.Tr(info.NameKey) + (entry.Count > 1 ? $" x{entry.Count}" : string.Empty);
        infos.AddChild(DarkStyle.Label(title, 14, DarkStyle.TitleText));
        if (entry.Description.Length > 0)
        {
            Label desc = DarkStyle.Label(TKeys.Tr(entry.Description), 11, DarkStyle.Text);
            desc.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            desc.CustomMinimumSize = new Vector2(200f, 0f);
            infos.AddChild(desc);
        }
        row.AddChild(infos);

        VBoxContainer buyCol = new VBoxContainer { SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        buyCol.AddThemeConstantOverride("separation", 2);
        // The price is rendered through the same format string as the balance header.
        buyCol.AddChild(DarkStyle.Label(string.Format(TKeys.Tr("ITEMSHOP_BALANCE"), entry.Price.ToString("N0")),
            12, DarkStyle.Gold, HorizontalAlignment.Center));
        bool confirm = _confirmEntry == entry.Id;
        // Buying is blocked while a purchase is pending, or when a non-negative balance is below
        // the price. For example, balance 50 with price 80 disables the button, while balance -1
        // does not.
        Button buy = new Button
        {
            Text = TKeys.Tr(confirm ? "ITEMSHOP_CONFIRM" : "ITEMSHOP_BUY"),
            FocusMode = Control.FocusModeEnum.None,
            CustomMinimumSize = new Vector2(110f, IconSize),
            Disabled = ItemShopClient.Pending.Length > 0 || (balance >= 0 && balance < entry.Price),
        };
        DarkStyle.Button(buy, 12);
        ClickFlash.Attach(buy);
        // Each row's handler passes that row's entry Id to OnBuy.
        buy.Pressed += () => OnBuy(entry.Id);
        buyCol.AddChild(buy);
        row.AddChild(buyCol);

        return panel;
    }

    private void OnBuy(int entryId)
    {
        // A first click, or a click on a different row, arms this entry and restarts the 4-second
        // countdown.
        if (_confirmEntry != entryId)
        {
            _confirmEntry = entryId;
            _confirmLeft = ConfirmSeconds;
            Refresh();
            return;
        }
        // A second click on the armed row disarms it, clears the previous message, asks the client
        // to buy and then redraws.
        _confirmEntry = -1;
        _message.Text = string.Empty;
        ItemShopClient.Buy(entryId);
        Refresh();
    }

    private static Label Info(string text)
    {
        // Centered placeholder, 80 pixels tall, used for the loading and empty states.
        Label l = DarkStyle.Label(text, 13, DarkStyle.Text, HorizontalAlignment.Center);
        l.CustomMinimumSize = new Vector2(0f, 80f);
        l.VerticalAlignment = VerticalAlignment.Center;
        return l;
    }

    private static void Clear(Node node)
    {
        foreach (Node child in node.GetChildren())
        {
            // Removing the child before QueueFree takes it out of the container at once, so new
            // rows never sit beside old ones until the deferred free happens.
            node.RemoveChild(child);
            child.QueueFree();
        }
    }
}
