/*
 * Gives gamepad users focus-based navigation over a set of GameWindow panels, which are fetched
 * through a delegate on every call. Update sets GameInput.PadMenuOpen when a pad is in use and any
 * window is visible. While that flag is set and nothing visible holds focus, it makes the buttons
 * in the first visible window focusable and focuses that window's first enabled, visible button.
 * Once the flag clears, _focused makes the teardown run only once.
 */
using Godot;

public sealed class PadMenu
{
    private readonly System.Func<GameWindow[]> _windows;
    private readonly System.Func<Viewport> _viewport;
    private bool _focused;

    public PadMenu(System.Func<GameWindow[]> windows, System.Func<Viewport> viewport)
    {
        _windows = windows;
        _viewport = viewport;
    }

    public void Update()
    {
        var windows = _windows();
        bool open = false;
        foreach (var w in windows) open |= w.Visible;
        GameInput.PadMenuOpen = GameInput.UsingPad && open;

        if (GameInput.PadMenuOpen)
        {
            var focus = _viewport().GuiGetFocusOwner();
            // A focus owner that is no longer visible, such as a button in a closed window, is
            // treated like no focus at all.
            if (focus == null || !focus.IsVisibleInTree())
            {
                foreach (var w in windows)
                {
                    if (!w.Visible) continue;
                    SetFocusable(w, Control.FocusModeEnum.All);
                    _focused = true;
                    FirstButton(w)?.GrabFocus();
                    return;
                }
            }
        }
        else if (_focused)
        {
            foreach (var w in windows) SetFocusable(w, Control.FocusModeEnum.None);
            _viewport().GuiReleaseFocus();
            _focused = false;
        }
    }

    private static void SetFocusable(Node root, Control.FocusModeEnum mode)
    {
        if (root is BaseButton button) button.FocusMode = mode;
        foreach (Node child in root.GetChildren()) SetFocusable(child, mode);
    }

    private static BaseButton FirstButton(Node root)
    {
        // The search is depth-first in child order, so the earliest usable button in the tree
        // wins.
        if (root is BaseButton button && !button.Disabled && button.IsVisibleInTree()) return button;
        foreach (Node child in root.GetChildren())
        {
            var found = FirstButton(child);
            if (found != null) return found;
        }
        return null;
    }
}
