using Godot;

/// <summary>
/// Which 8-slot page of the quick bar is shown right now. Holding the
/// quick_page action shows the second page; releasing returns to the base page.
/// </summary>
public static class QuickPage
{
    /// <summary>
    /// Cached once: -1 means not pinned, so the input action decides on each read.
    /// </summary>
    private static int? _forced;

    /// <summary>0 = base page, 1 = held. OBVERIO_QUICKPAGE pins it for review.</summary>
    public static int Current =>
        (_forced ??= OS.IsDebugBuild() && DebugEnv.Get("OBVERIO_QUICKPAGE") == "2" ? 1 : -1) is var f && f >= 0
            ? f
            : (!GameInput.Blocked && !GameInput.EditorActive && Input.IsActionPressed("quick_page") ? 1 : 0);
}
