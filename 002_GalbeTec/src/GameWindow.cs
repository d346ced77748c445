using Godot;
using System.Collections.Generic;

public abstract partial class GameWindow : PanelContainer
{
    protected const float EdgeMargin = 24f;
    private const float ScreenMargin = 8f;
    private const float MinWindowScale = 0.55f;
    private const float MaxTouchScale = 1.45f;
    private Label _title;
    private bool _dragging;
    private Vector2 _dragOffset;

    private const float DockedTouchScale = 1.2f;
    private const float DockGap = 2f;
    private int _dockRank = -1;
    /// <summary>
    /// Rank 0 and the default of -1 are never docked. A non-docked touch window may reach 1.45,
    /// while any docked rank, rank 0 included, is capped at 1.2.
    /// </summary>
    private bool IsDocked => TouchUi.Active && _dockRank > 0;
    private float MaxScale => TouchUi.Active
        ? (_dockRank < 0 ? MaxTouchScale : DockedTouchScale)
        : 1f;
    private static readonly List<GameWindow> RightRow = new List<GameWindow>();

    // Bottom keep-out zone. On desktop floats keep 66px of clearance
    // for the bottom toolbar; on touch only the screen margin is kept.
    private static float BottomReserve => TouchUi.Active
        ? ScreenMargin
        : 66f;

    public void Toggle() => Visible = !Visible;

    // Desktop keeps the old side-anchored windows with fixed margins. On
    // touch, floating windows are click-to-toggle overlays: fixed small
    // margins can still put their far edge off-screen. Fit each one after
    // layout so every action remains reachable on a phone.
    protected void Place(Control.LayoutPreset preset, bool fromRight,
        float margin = EdgeMargin)
    {
        Visible = false;
        MouseFilter = MouseFilterEnum.Stop;
        AddThemeStyleboxOverride("panel", UiStyle.Panel());
        SetAnchorsPreset(preset);
        GrowHorizontal = fromRight ? GrowDirection.Begin : GrowDirection.End;
        GrowVertical = GrowDirection.Both;
        // Fitting runs on every show, so the window is measured again after each toggle.
        VisibilityChanged += OnVisibilityChanged;
        float o = fromRight ? -margin : margin;
        OffsetLeft = o; OffsetRight = o;
        OffsetTop = 0f; OffsetBottom = 0f;
    }

    private void OnVisibilityChanged()
    {
        if (Visible)
            FitAfterLayout();
    }

    private async void FitAfterLayout()
    {
        // Size/Custom Minimum Size changes do not always propagate on the
        // frame where Visible flips. Waiting two frames fits the toggled
        // size instead of the first-frame empty content size.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // The window may have been removed during the two-frame wait, and fitting it then would
        // have no parent or tree.
        if (IsInsideTree())
            FitToScreen();
    }

    private void FitToScreen()
    {
        // Nothing is fitted while hidden or before layout gives a non-zero size, which also keeps
        // the divisions below from dividing by zero.
        if (!Visible || Size.X < 1f || Size.Y < 1f) return;
        // On touch the parent's rect keeps the UI inside the design view.
        // Desktop windows keep the old root-viewport behaviour.
        Rect2 safe = GetParent() is Control parent && TouchUi.Active
            ? parent.GetGlobalRect()
            : new Rect2(Vector2.Zero, GetViewportRect().Size);
        Vector2 avail = safe.Size;

        // On touch, a docked window's usable right edge stops at the nearest visible lower-ranked
        // neighbour, so the window sits beside it and does not cover it.
        float dockRight = DockedRightEdge(safe.End.X - ScreenMargin);
        Vector2 available = new Vector2(
            dockRight - safe.Position.X - ScreenMargin,
            avail.Y - BottomReserve - ScreenMargin);
        // Each ratio is available space over the unscaled size. Example: 600 available for 1000
        // wide gives 0.6. The smaller of the two ratios wins, limited to between 0.55 and the
        // current mode's maximum.
        float fit = available.X / Size.X;
        float fitY = available.Y / Size.Y;
        float scale = Mathf.Clamp(Mathf.Min(fit, fitY),
            MinWindowScale, MaxScale);
        // Scaling around the centre keeps the window in place when it grows or shrinks. Its
        // on-screen centre is then worked out from the scaled half-size.
        PivotOffset = Size / 2f;
        Scale = Vector2.One * scale;

        Vector2 half = Size * scale / 2f;
        Vector2 center = GlobalPosition + half;
        Vector2 min = safe.Position + new Vector2(ScreenMargin, ScreenMargin) + half;
        Vector2 max = new Vector2(dockRight,
            safe.Position.Y + avail.Y - BottomReserve) - half;
        // A docked window is pushed as far right as its row allows, while a free one keeps its
        // centre. Using Max keeps the clamp range valid when the window is too large and max is
        // below min, and then the window sticks to min.
        float tx = Mathf.Clamp(IsDocked ? max.X : center.X, min.X,
            Mathf.Max(min.X, max.X));
        float ty = Mathf.Clamp(center.Y, min.Y, Mathf.Max(min.Y, max.Y));
        GlobalPosition += new Vector2(tx, ty) - center;
    }

    // Right-side touch windows that share the top edge form one row,
    // lower ranks further right. Each visible window of lower rank
    // pushes a higher-ranked window to its left instead of under it;
    // a hidden window reserves nothing.
    protected void DockInRightRow(int rank)
    {
        _dockRank = rank;
        RightRow.Add(this);
        // The window is removed from the shared static row when it leaves the tree, so the row
        // never keeps a reference to a freed window.
        TreeExiting += () => RightRow.Remove(this);
    }

    private float DockedRightEdge(float right)
    {
        if (!IsDocked) return right;
        foreach (var other in RightRow)
        {
            // Only lower-ranked windows that are shown and in the tree take space. Windows of
            // equal or higher rank, and hidden ones, are ignored.
            if (other == this || other._dockRank >= _dockRank
                || !other.Visible || !other.IsInsideTree())
                continue;
            right = Mathf.Min(right,
                other.GetGlobalRect().Position.X - DockGap);
        }
        return right;
    }

    protected void SetTitle(string text)
    {
        if (_title != null) _title.Text = text;
    }

    protected Control BuildHeader(string titleKey)
    {
        var header = new HBoxContainer { MouseFilter = MouseFilterEnum.Stop };
        header.GuiInput += OnHeaderInput;

        _title = new Label
        {
            Text = TKeys.Tr(titleKey),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore
        };
        header.AddChild(_title);

        var close = new Button
        {
            Text = "×",
            CustomMinimumSize = TouchUi.Active
                ? new Vector2(TouchUi.Target, TouchUi.Target) : new Vector2(44, 44),
            FocusMode = FocusModeEnum.None
        };
        UiStyle.Slot(close);
        close.Pressed += Hide;
        header.AddChild(close);

        return header;
    }

    // Drag strip for framed windows: a centred title label plus a
    // transparent close button over the frame's painted close area.
    protected Control BuildFrameTitleBar(string title, Vector2 frameSize,
        Rect2 titleRect, Rect2 closeRect)
    {
        var bar = new Control
        {
            Position = Vector2.Zero,
            Size = new Vector2(frameSize.X, 44)
        };
        var titleLabel = new Label
        {
            Text = title,
            Position = titleRect.Position,
            Size = titleRect.Size,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore
        };
        titleLabel.AddThemeColorOverride("font_color", new Color("e7c98a"));
        titleLabel.AddThemeColorOverride("font_outline_color",
            new Color(0f, 0f, 0f, 0.8f));
        titleLabel.AddThemeConstantOverride("outline_size", 4);
        titleLabel.AddThemeFontSizeOverride("font_size", 17);
        bar.AddChild(titleLabel);
        MakeDraggable(bar);

        // The hit area is the painted close rect grown by 4 on each side and then enlarged by
        // TouchKit, so the tap target can be bigger than the artwork.
        Rect2 hitbox = TouchKit.Grow(closeRect.Grow(4f));
        var close = new Button
        {
            Flat = true,
            FocusMode = FocusModeEnum.None,
            Position = hitbox.Position,
            Size = hitbox.Size
        };
        close.AddThemeStyleboxOverride("normal", new StyleBoxEmpty());
        close.AddThemeStyleboxOverride("hover",
            new StyleBoxFlat { BgColor = new Color(1f, 1f, 1f, 0.12f) });
        close.AddThemeStyleboxOverride("pressed",
            new StyleBoxFlat { BgColor = new Color(1f, 1f, 1f, 0.25f) });
        close.Pressed += Hide;
        ClickFlash.Attach(close);
        bar.AddChild(close);

        return bar;
    }

    // Makes a Control act as the drag handle for this floating window.
    protected void MakeDraggable(Control handle)
    {
        handle.MouseFilter = MouseFilterEnum.Stop;
        handle.GuiInput += OnHeaderInput;
    }

    private void OnHeaderInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
        {
            _dragging = mb.Pressed;
            // The offset is recorded on both press and release, and motion only moves the window
            // while the left button is held.
            _dragOffset = GetGlobalMousePosition() - GlobalPosition;
        }
        else if (@event is InputEventMouseMotion && _dragging)
        {
            GlobalPosition = GetGlobalMousePosition() - _dragOffset;
        }
    }
}
