using Godot;

/// <summary>Über eine Umgebungsvariable gestartet, um Stiefel im Spiel anzusehen:
/// legt die gewählten nach kurzer Zeit an und meldet das Tempo vorher und nachher.</summary>
public static class BootsDemo
{
    public static void RunIfRequested(Node3D hero)
    {
        string request = DebugEnv.Get("OBVERIO_SHOWBOOTS");
        if (string.IsNullOrEmpty(request)) return;

        // Format is "id" or "id,plus"; a plus that does not parse falls back to 0.
        string[] parts = request.Split(',');
        ItemInfo? info = ItemDatabase.Get(parts[0].Trim());
        int plus = parts.Length > 1 && int.TryParse(parts[1], out int n) ? n : 0;
        if (info is null) { GD.Print($"[BOOTS] unbekannt: {parts[0]}"); return; }

        // Waits 1.2 s so the session, inventory and UI exist before they are changed.
        hero.GetTree().CreateTimer(1.2).Timeout += () =>
        {
            float before = GameSession.SpeedMultiplier;
            GameSession.Equipment.Set(ItemSlot.Boots, info.Id, plus);
            GD.Print($"[BOOTS] {info.Id} +{plus}: Tempo {before:0.00} -> {GameSession.SpeedMultiplier:0.00}");
        };
    }
}
