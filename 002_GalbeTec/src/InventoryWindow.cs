/*
 * Builds an inventory panel that shows one page of the session inventory at a time, and replaces
 * the item grid with a lock placeholder when the page is not unlocked. _Ready builds one of two
 * layouts: for mouse, page tabs sit above the grid; for touch, the grid sits beside a column
 * holding the tabs and a bar for the selected item. It then keeps Refresh subscribed to inventory
 * changes until _ExitTree. Drops on the grid are filtered by CanAccept and dispatched by Accept
 * according to the payload's kind string. On touch, tapping an empty cell sends the selected stack
 * through that same Accept path.
 */
using Godot;
using System;

/// <summary>
/// Fenêtre d'inventaire : quatre pages d'objets (une page non débloquée affiche
/// un cadenas), l'argent et l'accès au dépôt de la boutique.
/// Glisser-déposer depuis l'équipement, les raccourcis et les coffres ; activer
/// un objet l'utilise.
/// </summary>
public partial class InventoryWindow : DarkWindow
{
    /// <summary>
    /// Filled by BuildPageTabs or BuildTouchTabs before the first Refresh, which indexes every
    /// entry.
    /// </summary>
    private readonly Button[] _tabs = new Button[Inventory.Pages];
    private ItemGrid _grid;
    private Control _locked;
    /// <summary>
    /// Starts at 0 and may point at a locked page, in which case Refresh hides the grid.
    /// </summary>
    private int _page;
    private Label _gold;
    private TouchItemBar _touchBar;

    public override void _Ready()
    {
        var col = BuildDarkLayout(TKeys.Tr("INVENTORY_TITLE"), LayoutPreset.CenterRight, true);
        bool touch = TouchUi.Active;
        VBoxContainer area = col;
        if (touch)
            area = BuildTouchColumns(col);
        else
            col.AddChild(BuildPageTabs(_tabs, ShowPage));
        // In touch mode, cell size comes from the available height and taps go to the
        // select-then-use handler. Otherwise cells are 40 px and a click uses the slot at once.
        _grid = new ItemGrid(() => GameSession.Inventory, "inv", touch ? TouchSlotSize() : 40f)
        {
            Clicked = touch ? OnTouchTap : ItemActions.UseSlot,
            EmptyClicked = touch ? OnTouchEmpty : null,
            Accepts = CanAccept,
            Dropped = Accept,
            RightClicked = SpecialAction,
        };
        area.AddChild(_grid);
        // Gets the grid's minimum size so the panel keeps the same footprint when a locked page is
        // shown.
        _locked = BuildLockedPage(_grid.CustomMinimumSize);
        area.AddChild(_locked);

        _gold = DarkStyle.Label(string.Empty, touch ? 15 : 13, DarkStyle.Gold, HorizontalAlignment.Right);
        area.AddChild(_gold);
        var shopStorage = new Button { Text = TKeys.Tr("SHOPSTORAGE_TITLE"), CustomMinimumSize = new Vector2(0, touch ? TouchUi.Target : 36) };
        DarkStyle.Button(shopStorage, touch ? 15 : 13);
        ClickFlash.Attach(shopStorage);
        shopStorage.Pressed += ShopStorageWindow.Request;
        area.AddChild(shopStorage);

        // Must be removed again in _ExitTree. The initial Refresh fills the grid, tabs and gold
        // label.
        GameSession.Inventory.Changed += Refresh;
        DockInRightRow(0);
        Refresh();
    }

    public override void _ExitTree() => GameSession.Inventory.Changed -= Refresh;

    /// <summary>
    /// Clic droit : action propre à l'objet (compétence, gibier à tuer),
    /// sinon le menu premium de la case.
    /// </summary>
    private static void SpecialAction(int index)
    {
        // Short-circuits: the fishing kill is only tried if the skill action returns false. The
        // premium menu opens only when both return false.
        if (SkillLevelActions.Use(index) || FishingActions.Kill(index))
            return;
        PremiumActions.Show(false, default, index);
    }

    /// <summary>Page fermée : cadenas + texte explicatif en tooltip.</summary>
    private static Control BuildLockedPage(Vector2 size)
    {
        var panel = new PanelContainer
        {
            CustomMinimumSize = size,
            TooltipText = TKeys.Tr("INV_LOCKED"),
        };
        panel.AddThemeStyleboxOverride("panel", new StyleBoxFlat { BgColor = new Color(0.03f, 0.03f, 0.035f, 1f) });
        var box = new VBoxContainer
        {
            Alignment = BoxContainer.AlignmentMode.Center,
            // Sinon le cadenas intercepte la bulle du conteneur
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        box.AddChild(new TextureRect
        {
            Texture = GD.Load<Texture2D>("res://assets/icons/ui_lock.svg"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(0, 64),
            Modulate = new Color(1, 1, 1, 0.55f),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        });
        var label = DarkStyle.Label(TKeys.Tr("INV_LOCKED"), 12, null, HorizontalAlignment.Center);
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        box.AddChild(label);
        panel.AddChild(box);
        return panel;
    }

    private void ShowPage(int page)
    {
        _page = page;
        Refresh();
    }

    private static bool CanAccept(Godot.Collections.Dictionary data)
    {
        var kind = (string)data["kind"];
        return kind == "inv" || kind == "equip" || kind == "quick"
            || kind == "sto" || kind == "gbk" || kind == "shs";
    }

    private static void Accept(Godot.Collections.Dictionary data, int index)
    {
        switch ((string)data["kind"])
        {
            // An inventory-to-inventory drop first tries a premium apply, then grilling. Only if
            // both return false is it a plain move, which is sent to the server when online
            // instead of being applied locally.
            case "inv":
                if (PremiumActions.Apply((int)data["index"], index)
                    || FishingActions.Grill((int)data["index"], index))
                    break;
                if (Online.Active)
                    Online.Send(new MoveItemMsg { From = (int)data["index"], To = index });
                else
                    GameSession.Inventory.Move((int)data["index"], index);
                break;
            case "equip":
                // If the id does not parse as an ItemSlot, nothing happens. The target cell is
                // ignored and unequipping decides where the item goes.
                if (Enum.TryParse((string)data["id"], out ItemSlot head))
                    ItemActions.Unequip(head);
                break;
            case "quick":
                // Dropping a shortcut here only clears that quick slot; the target cell is not
                // used.
                GameSession.QuickSlots.Set((int)data["index"], null);
                break;
            case "sto":
                // Withdraws from storage into the exact cell dropped on and reports the service's
                // result.
                StorageUi.Report(GameSession.StorageService.Withdraw((int)data["index"], index));
                break;
            case "shs":
                StorageUi.Report(ShopStorageService.Withdraw((int)data["index"], index));
                break;
            case "gbk":
                GuildBankClient.Withdraw((int)data["index"], index);
                break;
        }
    }

    private void Refresh()
    {
        KeepSelectionValid();
        // With UnlockedPages equal to 2, pages 0 and 1 show the grid and pages 2 and 3 show the
        // lock panel.
        bool unlocked = _page < GameSession.Inventory.UnlockedPages;
        _grid.Visible = unlocked;
        _locked.Visible = !unlocked;
        for (int i = 0; i < _tabs.Length; i++)
            _tabs[i].SetPressedNoSignal(i == _page);
        _grid.Page = _page;
        _grid.Refresh();
        // N0 groups thousands and drops decimals.
        _gold.Text = $"{TKeys.Tr("ITEM_GOLD")}: {GameSession.Inventory.Gold:N0}";
    }

    /// <summary>
    /// Subtracted from the available height before it is shared among the grid rows.
    /// </summary>
    private const float TouchChrome = 97f;

    /// <summary>
    /// Taille d'une case tactile : la hauteur du parent (ou de la fenêtre),
    /// moins l'habillage, répartie sur neuf rangées ; 40 px au minimum.
    /// </summary>
    private float TouchSlotSize()
    {
        float height = GetParent() is Control parent ? parent.Size.Y : GetViewportRect().Size.Y;
        // If Rows is 9 and the height is 700, the result is floor((700 − 97) / 9 − 2) = 65. If the
        // height is 400, the raw value of about 31.7 is raised to the 40 px floor.
        return Mathf.Floor(Mathf.Max(40f, (height - TouchChrome) / ItemGrid.Rows - 2f));
    }

    /// <summary>
    /// Disposition tactile : la grille à gauche, à droite les onglets de page
    /// et la barre de manipulation de l'objet sélectionné.
    /// </summary>
    private VBoxContainer BuildTouchColumns(VBoxContainer column)
    {
        var main = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Pass };
        main.AddThemeConstantOverride("separation", (int)TouchUi.Mm(1.5f));
        column.AddChild(main);

        var slots = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Pass };
        slots.AddThemeConstantOverride("separation", 5);
        main.AddChild(slots);

        var bar = new VBoxContainer
        {
            MouseFilter = Control.MouseFilterEnum.Pass,
            CustomMinimumSize = new Vector2(TouchUi.Mm(18), 0),
        };
        bar.AddThemeConstantOverride("separation", (int)TouchUi.Mm(1));
        main.AddChild(bar);
        bar.AddChild(BuildTouchTabs());
        _touchBar = new TouchItemBar(() => GameSession.Inventory, SpecialAction)
        {
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        bar.AddChild(_touchBar);
        // Hiding the window clears the selection so no stale cell stays highlighted when it
        // reopens.
        VisibilityChanged += () => { if (!Visible) Select(-1); };
        return slots;
    }

    private Control BuildTouchTabs()
    {
        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", DarkStyle.TabBand());
        var grid = new GridContainer { Columns = 2 };
        grid.AddThemeConstantOverride("h_separation", 2);
        grid.AddThemeConstantOverride("v_separation", 2);
        panel.AddChild(grid);
        for (int i = 0; i < _tabs.Length; i++)
        {
            // Copies the loop index so each Pressed lambda captures its own page rather than the
            // shared loop variable.
            int page = i;
            var tab = new Button
            {
                ToggleMode = true,
                FocusMode = Control.FocusModeEnum.None,
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            };
            DarkStyle.PageTab(tab, i);
            tab.CustomMinimumSize = new Vector2(0, TouchUi.Mm(8));
            tab.Pressed += () => ShowPage(page);
            _tabs[i] = tab;
            grid.AddChild(tab);
        }
        return panel;
    }

    /// <summary>Première sélection la met en évidence, la seconde applique l’action par défaut.</summary>
    private void OnTouchTap(int index)
    {
        // A second tap on the selected cell uses it. With no selection, Selected is -1, which
        // never equals a cell index.
        if (index == _grid.Selected)
            ItemActions.UseSlot(index);
        else
            Select(index);
    }

    /// <summary>Déplacement par sélection + case libre, comme le glisser-déposer.</summary>
    private void OnTouchEmpty(int cell)
    {
        int from = _grid.Selected;
        // Does nothing without a selection or when the selected cell has emptied; the pattern also
        // binds the stack for its item id.
        if (from < 0 || GameSession.Inventory[from] is not ItemStack stack)
            return;
        // Builds the same payload an inventory drag would, so the move goes through the "inv"
        // branch, including premium apply and grilling.
        Accept(IconSlot.Payload("inv", from, stack.ItemId), cell);
        Select(-1);
    }

    public void Select(int index)
    {
        // Can be called before _Ready has built the grid; it then has no effect.
        if (_grid == null)
            return;
        _grid.Selected = index;
        _touchBar?.SetSelected(index);
        _grid.Refresh();
    }

    private void KeepSelectionValid()
    {
        // Runs at the start of Refresh. If the selected cell was emptied, the selection is cleared
        // in both the grid and the touch bar, and the grid refresh that follows redraws it.
        if (_grid != null && _grid.Selected >= 0 && GameSession.Inventory[_grid.Selected] is null)
        {
            _grid.Selected = -1;
            _touchBar?.SetSelected(-1);
        }
    }
}
