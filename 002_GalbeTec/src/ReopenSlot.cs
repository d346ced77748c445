namespace GodotBridge
{
    /// <summary>Dock ranks of the right-hand window row (see GameWindow.DockInRightRow):
    /// inventory 0 and equipment 1 give their own ranks; the shop docks next to them.</summary>
    public static class ReopenSlot
    {
        public const int Shop = 2;
    }
}
