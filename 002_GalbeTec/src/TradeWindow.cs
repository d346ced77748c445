/*
 * Builds the trade page and keeps it in step with TradeClient: every Changed event runs Refresh,
 * which shows or hides the window, fills in names, ready states and gold, and rebuilds both item
 * grids. Both columns come from one builder, and the partner's column is shifted by SideOffset.
 * Only my column gets a drop area, a gold editor and clickable cells. Hiding the window while a
 * trade is open cancels the trade. BuildSide must run before the first Refresh, because Refresh
 * writes to the Side fields.
 */
using System.Collections.Generic;
using Godot;

/// <summary>The trade page, side by side: my offer on the left and theirs on the
/// right, gold under each. I offer by dragging an item from the bag into my
/// column; clicking one there takes it back. My gold is a figure I can type;
/// theirs is read-only.</summary>
public partial class TradeWindow : PaintedWindow
{
    /// <summary>
    /// Tx, Ty and Ts turn compact layout numbers into the units the Text and Hot helpers take. For
    /// example, Tx(90) = 90 / 0.38 + 70 ≈ 306.8 and Ts(28) ≈ 73.7.
    /// </summary>
    private const float Zoom = 0.38f;

    private static readonly Vector2 Origin = new(70, 32);
    private static float Tx(float w) => w / Zoom + Origin.X;
    private static float Ty(float w) => w / Zoom + Origin.Y;
    private static float Ts(float w) => w / Zoom;

    /// <summary>Horizontal shift of the partner's column.</summary>
    private const float SideOffset = 356;

    /// <summary>
    /// The grid holds 28 slots. The pitch minus the cell size leaves gaps of 6.2 horizontally and 3
    /// vertically, and 7 × 44.2 = 309.4 by 4 × 41 = 164 is exactly the drop area.
    /// </summary>
    private const int Columns = 7, Rows = 4;
    private const float CellSize = 38, PitchX = 44.2f, PitchY = 41;

    private Button _confirm = null!;

    /// <summary>One side's column. The two are built identically, the right one
    /// just shifted.</summary>
    private sealed class Side
    {
        public Label Name = null!;
        public Label Status = null!;
        public Label Gold = null!;
        public LineEdit GoldEdit = null!;
        public Control Cells = null!;
    }
    private readonly Side _mine = new();
    private readonly Side _theirs = new();

    public override void _Ready()
    {
        Build("res://assets/ui/trade/window.png", Origin, new Vector2(1867, 1052), Zoom,
            Control.LayoutPreset.Center, false, 0f);

        Title(TKeys.Tr("TRADE_TITLE"), 835, 45, 330, 62, 15);

        // The close button only hides the window; the VisibilityChanged handler then cancels the
        // trade.
        Hot(Holder, 1872, 55, 56, 52, "", 14).Pressed += () => Hide();

        BuildSide(_mine, 0, mine: true);
        BuildSide(_theirs, SideOffset, mine: false);

        _confirm = Hot(Holder, Tx(90), Ty(321), Ts(169), Ts(28), TKeys.Tr("TRADE_CONFIRM"), 14);
        _confirm.Pressed += () => TradeClient.SetReady(!TradeClient.Mine.Ready);

        // The IsOpen check stops a Hide from Refresh after the trade has ended from firing a
        // second cancel.
        VisibilityChanged += () => { if (!Visible && TradeClient.IsOpen) TradeClient.Cancel(); };

        TradeClient.Changed += Refresh;
        Refresh();
    }

    /// <summary>
    /// TradeClient.Changed is static, so the handler must be removed before the window is freed.
    /// </summary>
    public override void _ExitTree() => TradeClient.Changed -= Refresh;

    private void BuildSide(Side side, float offset, bool mine)
    {
        // The icon, drop area, gold editor and cells are placed in raw Holder coordinates, not
        // through Tx/Ty/Ts.
        Holder.AddChild(new TextureRect
        {
            Texture = GD.Load<Texture2D>("res://assets/icons/person.svg"),
            Position = new Vector2(24 + offset, 40),
            Size = new Vector2(48, 48),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            Modulate = Cream,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        });

        side.Name = Text(Holder, "", Tx(88 + offset), Ty(38), Ts(242), Ts(22), 13, Cream);
        side.Status = Text(Holder, "", Tx(88 + offset), Ty(66), Ts(242), Ts(22), 12, Gold);
        Text(Holder, TKeys.Tr("ITEM_GOLD"), Tx(32 + offset), Ty(285), Ts(80), Ts(20), 11, Muted);
        side.Gold = Text(Holder, "", Tx(26 + offset), Ty(285), Ts(300), Ts(20), 12, Gold, HorizontalAlignment.Center);

        side.Cells = new Control { Position = Vector2.Zero, MouseFilter = Control.MouseFilterEnum.Ignore };

        if (mine)
        {
            // Dropping an item from the bag onto my column offers it.
            Holder.AddChild(new DropArea
            {
                Position = new Vector2(28, 107),
                Size = new Vector2(309.4f, 164),
                MouseFilter = Control.MouseFilterEnum.Pass,
                Accepts = data => TradeClient.IsOpen && (string)data["kind"] == "inv",
                Dropped = data => TradeClient.Offer((int)data["index"]),
            });

            side.GoldEdit = new LineEdit
            {
                Position = new Vector2(26, 283),
                Size = new Vector2(300, 24),
                Alignment = HorizontalAlignment.Center,
                VirtualKeyboardType = LineEdit.VirtualKeyboardTypeEnum.Number,
                Flat = true,
            };
            // The editor stays hidden until Refresh swaps it in for my Gold label.
            side.GoldEdit.Visible = false;
            side.GoldEdit.AddThemeFontSizeOverride("font_size", 12);
            side.GoldEdit.AddThemeColorOverride("font_color", Gold);
            side.GoldEdit.TextSubmitted += _ => CommitGold(side);
            // Enter and then losing focus can both commit; the second pass does nothing once the
            // amount equals Mine.Gold.
            side.GoldEdit.FocusExited += () => CommitGold(side);
            Holder.AddChild(side.GoldEdit);
        }
        Holder.AddChild(side.Cells);
    }

    private static void CommitGold(Side side)
    {
        // Dots and spaces are dropped as grouping marks, so "1.500" and "1 500" both become 1500,
        // and empty text counts as 0.
        string digits = new string(side.GoldEdit.Text.Replace(".", "").Replace(" ", "").ToCharArray()).Trim();
        if (!TradeClient.IsOpen) return;
        // Text that won't parse, or is negative, is reset to the current offered gold instead of
        // being sent.
        if (!long.TryParse(digits.Length == 0 ? "0" : digits, out long amount) || amount < 0)
        {
            side.GoldEdit.Text = TradeClient.Mine.Gold.ToString();
            return;
        }
        if (amount != TradeClient.Mine.Gold) TradeClient.SetGold(amount);
    }

    private void Refresh()
    {
        // TradeDemo.Running keeps the window open after the trade has closed.
        if (TradeClient.IsOpen && !Visible) Show();
        else if (!TradeClient.IsOpen && Visible && !TradeDemo.Running) Hide();

        // Only the visibility logic can run until _Ready has built the controls.
        if (_confirm == null) return;

        string mine = string.IsNullOrEmpty(GameSession.CharacterName) ? TKeys.Tr("TEST_HERO") : GameSession.CharacterName;
        _mine.Name.Text = mine;
        _theirs.Name.Text = string.IsNullOrEmpty(TradeClient.Partner) ? TKeys.Tr("TRADE_PARTNER") : TradeClient.Partner;

        _mine.Status.Text = StatusText(TradeClient.Mine.Ready);
        _theirs.Status.Text = StatusText(TradeClient.Theirs.Ready);

        _mine.Gold.Visible = false;
        _mine.GoldEdit.Visible = true;
        // The text is not overwritten while it has focus, so a refresh can't clobber typing in
        // progress.
        if (!_mine.GoldEdit.HasFocus()) _mine.GoldEdit.Text = TradeClient.Mine.Gold.ToString();
        _theirs.Gold.Text = TradeClient.Theirs.Gold.ToString("N0");

        _confirm.Text = TradeClient.Mine.Ready ? TKeys.Tr("TRADE_UNREADY") : TKeys.Tr("TRADE_CONFIRM");

        FillCells(_mine, TradeClient.Mine.Items, mine: true);
        FillCells(_theirs, TradeClient.Theirs.Items, mine: false);
    }

    private static string StatusText(bool ready) => ready ? TKeys.Tr("TRADE_READY") : TKeys.Tr("TRADE_WAITING");

    /// <summary>Lay an offer out across the 7x4 grid. The offer is a flat list;
    /// slot n of it sits in column n%7 row n/7, so an item added later keeps taking
    /// the next free cell rather than leaving a hole.</summary>
    private void FillCells(Side side, List<StackSave> items, bool mine)
    {
        // QueueFree removes the old icons at the end of the frame; each change rebuilds the whole
        // grid.
        foreach (Node child in side.Cells.GetChildren()) child.QueueFree();

        float shift = mine ? 0 : SideOffset;

        // Entries beyond the 28th are not drawn.
        for (int n = 0; n < items.Count && n < Columns * Rows; n++)
        {
            StackSave entry = items[n];
            var stack = entry.ToStack();
            ItemInfo? it = ItemDatabase.Get(stack.ItemId);
            // An unknown item id leaves its cell empty, because n still advances.
            if (it == null) continue;

            var icon = new IconSlot(CellSize)
            {
                Position = new Vector2(28 + shift + (n % Columns) * PitchX + 3, 107 + (n / Columns) * PitchY + 1),
                Size = new Vector2(CellSize, CellSize),
            };
            icon.UsePlainStyle();
            icon.SetContent(ItemIcon.Load(it), UiStyle.ItemTint(it), stack.Count,
                TipText.Item(it, stack.Count, stack.Plus, stack.Bonuses), stack.Plus);

            if (mine)
            {
                // The captured value is the entry's Slot, not the grid index n, so Withdraw gets
                // TradeClient's own slot id.
                int i = entry.Slot;
                icon.Pressed += () => TradeClient.Withdraw(i);
            }
            side.Cells.AddChild(icon);
        }
    }
}
