using Godot;

/// <summary>
/// Prüfhilfe für Touch.md. Fährt ohne angeschlossenes Handy Finger durch und
/// meldet, wie die Oberfläche gerade aussieht. Nur wenn eine Variable gesetzt
/// ist, Debug-Build genügt nicht (Demo.md).
/// Rechner-Prüfkommandos: OBVERIO_TOUCHMENU öffnet das Menü, OBVERIO_TOUCHSELECT das
/// Inventar und wählt das erste belegte Feld aus; OBVERIO_TOUCHTEST spielt den Fingertest.
/// </summary>
public static class TouchDemo
{
    /// <summary>
    /// Eingebunden, sobald die Szene steht. Alle Prüfkommandos brauchen die
    /// Touchanzeige und einen Debug-Build.
    /// </summary>
    public static void RunIfRequested(Node host, TouchMenu menu, Control opener,
        TouchActionPad pad, System.Action showInventory, System.Action<int> select)
    {
        // Both a debug build and an active touch UI are needed; without either, the environment
        // variables are ignored.
        if (!OS.IsDebugBuild() || !TouchUi.Active)
        {
            return;
        }
        SceneTree tree = host.GetTree();
        if (DebugEnv.Get("OBVERIO_TOUCHMENU") == "1")
        {
            // The one second delay gives the scene time to finish building before the menu opens.
            tree.CreateTimer(1.0).Timeout += menu.Open;
        }
        if (DebugEnv.Get("OBVERIO_TOUCHSELECT") == "1")
        {
            tree.CreateTimer(1.0).Timeout += () =>
            {
                showInventory();
                Inventory inv = GameSession.Inventory;
                // Only the first 45 slots are checked; the first filled slot is selected and the
                // loop stops.
                for (int i = 0; i < Inventory.PageSize; i++)
                {
                    if (inv[i] != null)
                    {
                        select(i);
                        GD.Print($"[TouchTest] Inventar offen, ausgewählt: Feld {i} ({inv[i].ItemId})");
                        break;
                    }
                }
            };
        }
        if (DebugEnv.Get("OBVERIO_TOUCHTEST") == "1")
        {
            // Starts half a second after the other commands, so an opened menu or inventory is
            // already in place.
            tree.CreateTimer(1.5).Timeout += () => Run(tree, menu, opener, pad);
        }
    }

    // OBVERIO_TOUCHTEST=1 spielt ohne Handy durch: Stick nach vorn, zweiter Finger hält
    // den Hieb, Antippen öffnet das Menü, daneben tippen schließt es wieder.
    static async void Run(SceneTree tree, TouchMenu menu, Control openerButton, TouchActionPad pad)
    {
        // Bildschirm- und Knopfgrößen ins Protokoll.
        Window viewport = tree.Root;
        Vector2 viewportSize = viewport.GetVisibleRect().Size;
        GD.Print($"[TouchTest] Bildschirm {viewportSize}, {TouchUi.PxPerMm:0.00} px/mm, Ziel {TouchUi.Target:0} px = {TouchUi.Target / TouchUi.PxPerMm:0.0} mm");
        // Sizes are logged in millimetres so the button size can be compared with the target size.
        foreach ((string name, Rect2 rect) in pad.ButtonRects())
        {
            Vector2 center = rect.GetCenter();
            GD.Print($"[TouchTest] {name}: Mitte {center.X:0}/{center.Y:0}, {rect.Size.X / TouchUi.PxPerMm:0.0} mm");
        }

        // Stick: Finger links unten halten und vorn ziehen.
        Vector2 stick = new(viewportSize.X * 0.15f, viewportSize.Y * 0.7f);
        Touch(viewport, 0, stick, true);
        // Eight millimetres up is less than the nine millimetre stick radius, so move_forward gets
        // strength of about 0.89.
        Drag(viewport, 0, stick + new Vector2(0, -TouchUi.Mm(8f)));
        // Waits a frame so the injected events are processed before the next step.
        await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame);

        // Zweiter Finger auf den ersten Knopf.
        Vector2 attack = pad.ButtonRects()[0].Item2.GetCenter();
        Touch(viewport, 1, attack, true);
        await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        GD.Print($"[TouchTest] Stick hält vorwärts: {Input.IsActionPressed("move_forward")}, Hieb gedrückt (zweiter Finger): {Input.IsActionPressed("attack")}");
        Touch(viewport, 1, attack, false);
        Touch(viewport, 0, stick, false);
        await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        GD.Print($"[TouchTest] Losgelassen: vorwärts {Input.IsActionPressed("move_forward")}, Hieb {Input.IsActionPressed("attack")}");

        // Antippen des Menüknopfs öffnet das Menü.
        Vector2 opener = openerButton.GetGlobalRect().GetCenter();
        Touch(viewport, 0, opener, true);
        await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        Touch(viewport, 0, opener, false);
        // Several frames pass so the menu can finish opening before its state is read.
        for (int i = 0; i < 5; i++)
        {
            await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        }
        GD.Print($"[TouchTest] Menü nach Antippen offen: {menu.IsOpen}, Inventar offen: {IsOpen(tree, "InventoryWindow")}");

        // Daneben tippen schließt es wieder.
        Vector2 outside = new(TouchUi.Mm(4f), viewportSize.Y - TouchUi.Mm(4f));
        Touch(viewport, 0, outside, true);
        await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        Touch(viewport, 0, outside, false);
        await tree.ToSignal(tree, SceneTree.SignalName.ProcessFrame);
        GD.Print($"[TouchTest] Daneben getippt, Menü offen: {menu.IsOpen}");
    }

    static bool IsOpen(SceneTree tree, string type)
    {
        // owned: false finds nodes created at runtime too; the first visible node of that type
        // counts as open.
        foreach (Node node in tree.Root.FindChildren("*", type, owned: false))
        {
            if (node is CanvasItem item && item.Visible)
            {
                return true;
            }
        }
        return false;
    }

    // Kommt über den Eingabekanal wie ein echter Finger, nur ohne Bildschirm.
    static void Touch(Viewport viewport, int index, Vector2 position, bool pressed)
        => Input.ParseInputEvent(new InputEventScreenTouch { Index = index, Position = position, Pressed = pressed });

    static void Drag(Viewport viewport, int index, Vector2 position)
        => Input.ParseInputEvent(new InputEventScreenDrag { Index = index, Position = position, Relative = new Vector2(0, -1) });
}
