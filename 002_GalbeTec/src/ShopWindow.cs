/*
 * Runs a shop panel that lays out the current shop's stock on a fixed 5-by-8 cell board, split
 * across as many pages as needed, with a tab for each page. Clicking an item buys it. Dropping an
 * inventory item onto the board or onto an item sells it. Buy and sell buttons switch the mode,
 * which updates GameSession.ShopOpen and the hint text. Refresh runs on every inventory change to
 * show the gold total and dim unaffordable items. BuildItems needs _board and _tabRow to exist
 * first, so _Ready creates them before it calls BuildItems.
 */
using Obverio.Shared;
using Godot;
using GodotBridge;

/// <summary>The shopkeeper and his wares in one panel.</summary>
public partial class ShopWindow : DarkWindow
{
    const int Columns = 5, Rows = 8;
    const float RightMargin = 528f;
    /// <summary>
    /// Each cell takes the slot size plus a 2-pixel gap. Spans use n * Pitch - 2 to drop the
    /// trailing gap, so if SlotSize were 40 the board would be 5 * 42 - 2 = 208 wide.
    /// </summary>
    static float Pitch => DarkStyle.SlotSize + 2;

    /// <summary>
    /// The page number stored with each item is what ShowPage uses to decide which slots are
    /// visible.
    /// </summary>
    readonly List<(ItemInfo info, IconSlot slot, int page)> _items = new();
    readonly List<Button> _tabs = new();
    int _page;
    int _pages = 1;
    HBoxContainer _tabRow = null!;

    DropArea _board = null!;
    Label _gold = null!;
    Label _info = null!;
    Button _buyButton = null!;
    Button _sellButton = null!;

    bool _sell;
    string _shopId = string.Empty;
    string Hint => _sell ? TKeys.Tr("SHOP_SELL_HINT") : TKeys.Tr("SHOP_HINT");

    public override void _Ready()
    {
        var box = BuildDarkLayout(TKeys.Tr("NPC_MERCHANT"), Control.LayoutPreset.CenterRight, true,
            RightMargin);
        DockInRightRow(ReopenSlot.Shop);

        var tabPanel = new PanelContainer();
        tabPanel.AddThemeStyleboxOverride("panel", DarkStyle.TabBand());
        _tabRow = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        _tabRow.AddThemeConstantOverride("separation", 0);
        tabPanel.AddChild(_tabRow);
        box.AddChild(tabPanel);

        // Item slots get the same filter and handler as the board, so a drop sells whether it
        // lands on empty board space or on a ware.
        _board = new DropArea
        {
            CustomMinimumSize = new Vector2(Columns * Pitch - 2, Rows * Pitch - 2),
            MouseFilter = Control.MouseFilterEnum.Pass,
            Accepts = CanSell,
            Dropped = SellDropped
        };
        box.AddChild(_board);
        // The empty backdrop panels are added before any item slot, so the later-added items draw
        // on top of them.
        AddEmptySlots();

        _info = DarkStyle.Label(string.Empty, 12, align: HorizontalAlignment.Center);
        _info.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _info.CustomMinimumSize = new Vector2(Columns * Pitch, 34);
        box.AddChild(_info);

        var modes = new HBoxContainer();
        modes.AddThemeConstantOverride("separation", 2);
        _buyButton = MakeButton(TKeys.Tr("SHOP_BUY"));
        _sellButton = MakeButton(TKeys.Tr("SHOP_SELL"));
        _buyButton.Pressed += () => SetSell(false);
        _sellButton.Pressed += () => SetSell(true);
        modes.AddChild(_buyButton);
        modes.AddChild(_sellButton);
        box.AddChild(modes);

        _gold = DarkStyle.Label(string.Empty, 13, DarkStyle.Gold, HorizontalAlignment.Right);
        box.AddChild(_gold);

        BuildItems();
        // Hiding the panel forces buy mode, so ShopOpen is true only while the panel is visible
        // and in sell mode.
        VisibilityChanged += () =>
        {
            if (!Visible) SetSell(false);
            GameSession.ShopOpen = Visible && _sell;
        };
        // The matching unsubscribe is in _ExitTree, which keeps a freed panel from receiving
        // inventory events.
        GameSession.Inventory.Changed += Refresh;
        SetSell(false);
    }

    public override void _ExitTree()
    {
        GameSession.ShopOpen = false;
        GameSession.Inventory.Changed -= Refresh;
    }

    public void SetShop(NpcKind kind)
    {
        var shopId = kind switch
        {
            NpcKind.Blacksmith => "smith",
            NpcKind.Angler => "angler",
            _ => string.Empty
        };
        GameSession.ShopId = shopId;
        // GameSession.ShopId is updated even when the rebuild is skipped. A shop with empty stock
        // never has items, so it is rebuilt on every call.
        if (shopId == _shopId && _items.Count > 0) return;
        _shopId = shopId;
        var titleKey = kind switch
        {
            NpcKind.Blacksmith => "NPC_BLACKSMITH",
            NpcKind.Angler => "NPC_ANGLER",
            _ => "NPC_MERCHANT"
        };
        SetDarkTitle(TKeys.Tr(titleKey));
        // The page is reset before the rebuild, so a newly chosen shop opens on its first page.
        _page = 0;
        BuildItems();
        Refresh();
    }

    static Button MakeButton(string text)
    {
        var button = new Button
        {
            Text = text,
            ToggleMode = true,
            FocusMode = Control.FocusModeEnum.None,
            CustomMinimumSize = new Vector2(0, 34),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        DarkStyle.Button(button);
        return button;
    }

    void AddEmptySlots()
    {
        for (var row = 0; row < Rows; row++)
        {
            for (var column = 0; column < Columns; column++)
            {
                var slot = new Panel
                {
                    Position = new Vector2(column * Pitch, row * Pitch),
                    Size = new Vector2(DarkStyle.SlotSize, DarkStyle.SlotSize),
                    MouseFilter = Control.MouseFilterEnum.Ignore
                };
                slot.AddThemeStyleboxOverride("panel", DarkStyle.EmptySlot());
                _board.AddChild(slot);
            }
        }
    }

    void BuildItems()
    {
        foreach (var (_, slot, _) in _items) slot.QueueFree();
        _items.Clear();
        var pages = new List<bool[,]>();
        foreach (var id in ShopRules.Stock(_shopId))
        {
            if (ItemDatabase.Get(id) is { } info) Place(info, pages);
        }
        // There is at least one page even with no stock, so the tab count and ShowPage(0) stay
        // valid.
        _pages = Math.Max(1, pages.Count);
        BuildTabs();
        // This keeps the current page when it still exists after the rebuild, otherwise it falls
        // back to the last page.
        ShowPage(Math.Min(_page, _pages - 1));
    }

    void Place(ItemInfo info, List<bool[,]> occupied)
    {
        // Clamping keeps every item within one empty page, which guarantees that the page loop
        // below ends.
        var wide = Math.Clamp(info.CellsWide, 1, Columns);
        var tall = Math.Clamp(info.Cells, 1, Rows);
        // Placement is first-fit across pages, adding a fresh page only when no existing page has
        // room. For example, a 2x3 item with no free 2x3 area on page 0 opens page 1.
        for (var page = 0; ; page++)
        {
            if (page == occupied.Count) occupied.Add(new bool[Columns, Rows]);
            if (!TryFind(occupied[page], wide, tall, out var column, out var row)) continue;
            for (var dx = 0; dx < wide; dx++)
                for (var dy = 0; dy < tall; dy++)
                    occupied[page][column + dx, row + dy] = true;
            AddItemSlot(info, page, column, row, wide, tall);
            return;
        }
    }

    void AddItemSlot(ItemInfo info, int page, int column, int row, int wide, int tall)
    {
        // A 2x3 item spans 2 * Pitch - 2 by 3 * Pitch - 2, covering the gaps between its own
        // cells.
        var size = new Vector2(wide * Pitch - 2, tall * Pitch - 2);
        var slot = new IconSlot(DarkStyle.SlotSize)
        {
            Position = new Vector2(column * Pitch, row * Pitch),
            CustomMinimumSize = size,
            Size = size,
            DropFilter = CanSell,
            DropHandler = SellDropped
        };
        DarkStyle.Slot(slot);
        var icon = ItemIcon.Load(info);
        slot.SetCovered(icon, UiStyle.ItemTint(info), string.Empty, TipText.Item(info));
        var tile = ItemTile.Build(new Rect2(Vector2.Zero, size), icon, UiStyle.ItemTint(info), string.Empty, 0);
        slot.AddChild(tile);
        slot.AddChild(PriceLabel(info.ShopCost, info.BuyAmount, size));
        slot.MouseEntered += () => ItemTile.SetHover(tile, true);
        slot.MouseExited += () => ItemTile.SetHover(tile, false);
        // Shows, for example, "5x <name>" then "1,200 <gold>" on the next line. The amount prefix
        // appears only when BuyAmount is above 1.
        slot.MouseEntered += () => _info.Text = $"{(info.BuyAmount > 1 ? $"{info.BuyAmount}x " : string.Empty)}{TKeys.Tr(info.NameKey)}\n{info.ShopCost:N0} {TKeys.Tr("ITEM_GOLD")}";
        slot.MouseExited += () => _info.Text = Hint;
        // In sell mode Refresh disables every slot, which stops this press from buying.
        slot.Pressed += () => ItemActions.Buy(info.Id);
        _board.AddChild(slot);
        _items.Add((info, slot, page));
    }

    static Label PriceLabel(long price, int amount, Vector2 size)
    {
        // Gives "5x 120" for bundles and plain "120" for single items.
        var label = DarkStyle.Label(amount > 1 ? $"{amount}x {price}" : price.ToString(), 9,
            DarkStyle.Gold, HorizontalAlignment.Center);
        label.Position = new Vector2(0, size.Y - 12);
        label.Size = new Vector2(size.X, 12);
        label.AddThemeColorOverride("font_outline_color", Colors.Black);
        label.AddThemeConstantOverride("outline_size", 3);
        return label;
    }

    /// <summary>
    /// Scans rows top to bottom and columns left to right, returning the first origin where the
    /// whole rectangle is free. The loop bounds keep the rectangle inside the grid.
    /// </summary>
    static bool TryFind(bool[,] occupied, int wide, int tall, out int column, out int row)
    {
        for (row = 0; row + tall <= Rows; row++)
            for (column = 0; column + wide <= Columns; column++)
            {
                var free = true;
                for (var dx = 0; dx < wide && free; dx++)
                    for (var dy = 0; dy < tall && free; dy++)
                        free = !occupied[column + dx, row + dy];
                if (free) return true;
            }
        // The out values are zeroed on failure only because C# requires them to be assigned.
        column = row = 0;
        return false;
    }

    void BuildTabs()
    {
        foreach (var tab in _tabs) tab.QueueFree();
        _tabs.Clear();
        // The tab band is shown only when there is more than one page.
        _tabRow.GetParent<Control>().Visible = _pages > 1;
        for (var page = 0; page < _pages; page++)
        {
            // All iterations share the loop variable, so without this copy every tab would show
            // the page after the last one.
            var index = page;
            var tab = new Button
            {
                ToggleMode = true,
                FocusMode = Control.FocusModeEnum.None,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
            };
            DarkStyle.PageTab(tab, page);
            tab.Pressed += () => ShowPage(index);
            _tabs.Add(tab);
            _tabRow.AddChild(tab);
        }
    }

    void ShowPage(int page)
    {
        _page = page;
        // Setting the state without a signal keeps the tab's Pressed handler from calling ShowPage
        // again.
        for (var i = 0; i < _tabs.Count; i++) _tabs[i].SetPressedNoSignal(i == page);
        foreach (var (_, slot, itemPage) in _items) slot.Visible = itemPage == page;
    }

    /// <summary>
    /// Only drags whose "kind" is "inv" are accepted. The dropped "index" is passed to
    /// ItemActions.Sell.
    /// </summary>
    static bool CanSell(Godot.Collections.Dictionary data) => (string)data["kind"] == "inv";
    static void SellDropped(Godot.Collections.Dictionary data) => ItemActions.Sell((int)data["index"]);

    void SetSell(bool sell)
    {
        _sell = sell;
        // This mirrors the VisibilityChanged handler so that switching mode while open takes
        // effect at once.
        GameSession.ShopOpen = Visible && sell;
        _buyButton.SetPressedNoSignal(!sell);
        _sellButton.SetPressedNoSignal(sell);
        _info.Text = Hint;
        Refresh();
    }

    void Refresh()
    {
        _gold.Text = $"{TKeys.Tr("ITEM_GOLD")}: {GameSession.Inventory.Gold:N0}";
        foreach (var (info, slot, _) in _items)
        {
            // Unaffordable items stay clickable and are only faded to 45% alpha.
            var afford = GameSession.Inventory.Gold >= info.ShopCost;
            slot.Modulate = afford ? Colors.White : new Color(1, 1, 1, 0.45f);
            slot.Disabled = _sell;
        }
    }
}
