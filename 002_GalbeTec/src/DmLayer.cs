/*
 * Opens a DmWindow for each conversation name when DmClient raises Opened, reusing a live window
 * or creating one in the next slot; an environment flag schedules a demo that feeds fake messages.
 */
using System.Collections.Generic;
using Godot;

/// <summary>
/// Holds the open DM windows and opens one for a conversation when asked.
/// </summary>
public partial class DmLayer : Control
{
    /// <summary>
    /// Window positions used in turn, so the third new window gets slot 0 again and sits over the
    /// first.
    /// </summary>
    private const int Slots = 2;

    private readonly Dictionary<string, DmWindow> _windows = new Dictionary<string, DmWindow>();
    /// <summary>
    /// Counts windows created, not open ones, so slots cycle in creation order.
    /// </summary>
    private int _next;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Ignore keeps this full-screen layer itself from catching clicks.
        MouseFilter = MouseFilterEnum.Ignore;

        DmClient.Opened += OnOpened;

        if (DebugEnv.Get("OBVERIO_SHOWDM") == "1")
            GetTree().CreateTimer(1.2).Timeout += Demo;
    }

    public override void _ExitTree()
    {
        DmClient.Opened -= OnOpened;
    }

    private void OnOpened(DmClient.Conversation conversation, bool focus)
    {
        // A window freed since it was stored is replaced, not reused.
        if (!_windows.TryGetValue(conversation.Name, out DmWindow? window) || !GodotObject.IsInstanceValid(window))
        {
            window = new DmWindow(conversation, _next++ % Slots);
            _windows[conversation.Name] = window;
            AddChild(window);
        }

        window.Open(focus);
    }

    /// <summary>DEBUG: fakes a few messages and opens the window.</summary>
    private static void Demo()
    {
        DmClient.Handle(new DmMsg { From = "Carla", Text = "Hallo! Kommst du heute zum Gildenkrieg?", Kingdom = KingdomId.Yellow, HasKingdom = true });
        DmClient.Handle(new DmSentMsg { To = "Carla", Text = "Ja klar, ich bin in 5 Minuten da.", Delivered = true });
        DmClient.Handle(new DmMsg { From = "Carla", Text = "Super, wir treffen uns bei der Burg." });
        DmClient.Handle(new DmSentMsg { To = "Dirk", Text = "Bist du da?", Delivered = false });
        DmClient.Open("Dirk");
    }
}
