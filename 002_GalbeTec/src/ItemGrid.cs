using Godot;
using System;
using System.Collections.Generic;

/// <summary>
/// A 5x9 grid for one inventory page, drawn dark or textured. Every slot can be
/// dragged from and accepts drops through the callbacks below; an item is drawn
/// once as a picture spanning all of its cells.
/// </summary>
public partial class ItemGrid : Control
{
    public const int Columns = 5;
    public const int Rows = 9;

    /// <summary>The page shown: absolute slot = Page * 45 + local index.</summary>
    public int Page { get; set; }

    /// <summary>The stack drawn with a selection frame; -1 = none.</summary>
    public int Selected { get; set; } = -1;

    /// <summary>A covered slot was pressed; the argument is the stack index.</summary>
    public Action<int> Clicked { get; set; }

    /// <summary>What a drag may do here; null = nothing is accepted.</summary>
    public Func<Godot.Collections.Dictionary, bool> Accepts { get; set; }

    /// <summary>A drop was confirmed; the argument is the absolute slot.</summary>
    public Action<Godot.Collections.Dictionary, int> Dropped { get; set; }

    /// <summary>Right click on an occupied slot; the argument is the stack index.</summary>
    public Action<int> RightClicked { get; set; }

    /// <summary>An empty slot was pressed; the argument is the absolute slot.</summary>
    public Action<int> EmptyClicked { get; set; }

    private readonly Func<Inventory> _source;
    private readonly string _kind;
    private readonly float _size;
    private readonly float _gap;
    private readonly bool _dark;
    private readonly IconSlot[] _slots = new IconSlot[Columns * Rows];
    private readonly Godot.Control _pictures;
    // The picture covering each slot, so hovering any cell of a stack highlights it.
    private readonly Godot.Control[] _tileOf = new Godot.Control[Columns * Rows];
    private int _hovered = -1;

    public ItemGrid(Func<Inventory> source, string kind, float size = 40f, float gap = 2f, bool dark = true)
    {
        _source = source;
        _kind = kind;
        _size = size;
        _gap = gap;
        _dark = dark;
        MouseFilter = MouseFilterEnum.Pass;
        // Gaps only sit between cells: 5 cells of 40 with 4 gaps of 2 give 208 wide, 9 cells give
        // 376 high.
        CustomMinimumSize = new Godot.Vector2(Columns * size + (Columns - 1) * gap,
            Rows * size + (Rows - 1) * gap);

        var grid = new GridContainer { Columns = Columns };
        grid.AddThemeConstantOverride("h_separation", (int)gap);
        grid.AddThemeConstantOverride("v_separation", (int)gap);
        for (int i = 0; i < _slots.Length; i++)
        {
            // Copied per iteration so each closure keeps its own index instead of the loop
            // variable.
            int offset = i;
            var slot = new IconSlot(size);
            slot.DragProvider = () =>
            {
                var inv = _source();
                // Slots index the shown page only; the inventory works on absolute slots, so every
                // callback adds Page * 45 at call time and follows a page change without
                // rebuilding.
                int owner = inv.OwnerOf(Page * (Columns * Rows) + offset);
                // A cell of a multi-cell item drags the whole stack: OwnerOf gives the stack's
                // first slot, so dragging any of its cells yields the same payload, and an empty
                // cell yields no drag.
                return owner < 0 ? null : IconSlot.Payload(_kind, owner, inv[owner].ItemId);
            };
            // With no Accepts callback set, every drop is refused.
            slot.DropFilter = data => Accepts != null && Accepts(data);
            slot.DropHandler = data => Dropped?.Invoke(data, Page * (Columns * Rows) + offset);
            if (dark) DarkStyle.Slot(slot); else UiStyle.TexSlot(slot);
            slot.RightClicked = () =>
            {
                int owner = _source().OwnerOf(Page * (Columns * Rows) + offset);
                if (owner >= 0) RightClicked?.Invoke(owner);
            };
            slot.MouseEntered += () => SetHovered(offset, true);
            slot.MouseExited += () => SetHovered(offset, false);
            slot.Pressed += () =>
            {
                int abs = Page * (Columns * Rows) + offset;
                int owner = _source().OwnerOf(abs);
                if (owner >= 0) Clicked?.Invoke(owner); else EmptyClicked?.Invoke(abs);
            };
            _slots[i] = slot;
            grid.AddChild(slot);
        }
        AddChild(grid);
        // Pictures sit above the slots but ignore the mouse, so presses, drags and hovers still
        // reach the slot underneath.
        _pictures = new Godot.Control { MouseFilter = MouseFilterEnum.Ignore };
        AddChild(_pictures);
    }

    /// <summary>Rebuilds the slots and the pictures; a picture spans all cells of its item.</summary>
    public void Refresh()
    {
        // QueueFree frees old pictures only at frame end; they are also dropped from _tileOf
        // below, so hover never reaches a freed node.
        foreach (var c in _pictures.GetChildren()) c.QueueFree();
        var inv = _source();
        float span = _size + _gap;
        var tileAt = new Dictionary<int, Godot.Control>();
        for (int i = 0; i < _slots.Length; i++)
        {
            int abs = Page * (Columns * Rows) + i;
            int owner = inv.OwnerOf(abs);
            var st = owner < 0 ? null : inv[owner];
            var info = ItemDatabase.Get(st?.ItemId);
            // Cleared first so an emptied or moved stack leaves no stale picture behind for
            // hovering.
            _tileOf[i] = null;
            if (info == null)
            {
                _slots[i].SetEmpty(null, string.Empty);
                SetCoveredStyle(i, false);
                continue;
            }
            var tex = ItemIcon.Load(info);
            var tint = UiStyle.ItemTint(info);
            _slots[i].SetCovered(tex, tint, string.Empty,
                TipText.Item(info, st.Count, st.Plus, st.Bonuses) + PremiumTip.Extra(st));
            SetCoveredStyle(i, true);
            // A cell is the first of its item only when its owner is itself; every other covered
            // cell only points at that picture.
            if (owner != abs)
            {
                // A later cell of a larger item: its picture was drawn at the item's first cell.
                _tileOf[i] = tileAt.TryGetValue(owner, out var tile) ? tile : null;
                continue;
            }
            // Example with size 40, gap 2: span 42; index 7 is column 2, row 1, giving (84, 42);
            // an item 2 cells wide and 3 high covers 82 by 124, the inner gaps included.
            var area = new Godot.Rect2(i % Columns * span, i / Columns * span,
                info.CellsWide * span - _gap, info.Cells * span - _gap);
            string suffix = PremiumTip.Label(st);
            // A premium label wins; otherwise a count above one shows, then a positive plus level,
            // else nothing.
            if (suffix == null) suffix = st.Count > 1 ? st.Count.ToString() : st.Plus > 0 ? $"+{st.Plus}" : string.Empty;
            var picture = ItemTile.Build(area, tex, tint, suffix, SocketRules.RolledCount(st.Bonuses), false, _dark);
            _pictures.AddChild(picture);
            tileAt[owner] = picture;
            // An active slot skill gets a red frame.
            if (st.Active && info.Use == ItemUse.ToggleBoost)
                _pictures.AddChild(ActiveFrame(area));
            // Selected is compared with the stack index, so the frame is drawn once, around the
            // whole item.
            if (owner == Selected) _pictures.AddChild(SelectionFrame(area));
            _tileOf[i] = picture;
        }
        // Hover is restored after a rebuild, since the pointer may not move again to fire
        // MouseEntered.
        if (_hovered >= 0) ItemTile.SetHover(_tileOf[_hovered], true);
    }

    // The red frame of an active slot skill; unlike the selection frame it
    // keeps no fill, so a picture stays readable underneath.
    private static Godot.Control ActiveFrame(Godot.Rect2 area)
    {
        var style = new StyleBoxFlat { DrawCenter = false, BorderColor = new Color("ff3b30") };
        style.SetBorderWidthAll(3);
        style.SetCornerRadiusAll(3);
        Godot.Control frame = new Panel();
        frame.Position = area.Position;
        frame.Size = area.Size;
        frame.MouseFilter = MouseFilterEnum.Ignore;
        frame.AddThemeStyleboxOverride("panel", style);
        return frame;
    }

    private static Godot.Control SelectionFrame(Godot.Rect2 area)
    {
        var style = new StyleBoxFlat { DrawCenter = true, BgColor = new Color(1f, 0.85f, 0.4f, 0.16f), BorderColor = new Color("ffd24a") };
        style.SetBorderWidthAll(3);
        style.SetCornerRadiusAll(3);
        Godot.Control frame = new Panel();
        frame.Position = area.Position;
        frame.Size = area.Size;
        frame.MouseFilter = MouseFilterEnum.Ignore;
        frame.AddThemeStyleboxOverride("panel", style);
        return frame;
    }

    private void SetCoveredStyle(int index, bool covered)
    {
        if (_dark) DarkStyle.SlotCovered(_slots[index], covered);
    }

    // Hovering any slot of a stack tints the whole picture, not just one cell.
    private void SetHovered(int index, bool hovered)
    {
        // A late exit from one slot must not clear a hover that has already moved to another slot.
        _hovered = hovered ? index : _hovered == index ? -1 : _hovered;
        // _tileOf may hold null for an empty cell; it is passed on as it is.
        ItemTile.SetHover(_tileOf[index], hovered);
    }
}
