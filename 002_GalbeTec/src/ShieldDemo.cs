/*
 * Debug hook driven by environment variables. It parses a shield id and an optional bonus, then
 * after 1.2 seconds puts every listed shield in the bag and equips the chosen one. It also prints
 * how speed and defense changed, along with the tooltip text.
 */
using System.Linq;
using Godot;

/// <summary>Über eine Umgebungsvariable gestartet, um die Schilde im Spiel
/// anzusehen: legt sie in den Beutel und legt das gewählte nach kurzer Zeit an.</summary>
public static class ShieldDemo
{
    private static readonly string[] Ids =
    {
        "shield_wood", "shield_square", "shield_ruby", "shield_rune",
        "shield_frost", "shield_magic", "shield_sun", "shield_holy"
    };

    public static void RunIfRequested(Node3D hero)
    {
        string request = DebugEnv.Get("OBVERIO_SHOWSHIELD");
        if (string.IsNullOrEmpty(request)) return;

        string[] parts = request.Split(',');
        ItemInfo? info = ItemDatabase.Get(parts[0].Trim());
        // "shield_rune,3" gives bonus 3; a missing or unparsable second part gives 0.
        int plus = parts.Length > 1 && int.TryParse(parts[1], out int n) ? n : 0;
        // An unknown id stops here, before any timer is created.
        if (info is null) { GD.Print($"[SHIELD] unbekannt: {parts[0]}"); return; }

        hero.GetTree().CreateTimer(1.2).Timeout += () =>
        {
            // With OBVERIO_SHIELDBAG=1 the bag is emptied first, removing up to 999 of each known
            // item.
            if (DebugEnv.Get("OBVERIO_SHIELDBAG") == "1")
                foreach (string id in ItemDatabase.All.Select(i => i.Id).ToList())
                    GameSession.Inventory.RemoveItems(id, 999);

            int added = 0;
            foreach (string id in Ids)
            {
                // Only shields absent from the bag are added, and a shield is counted as new only
                // when Add returns 0.
                if (GameSession.Inventory.CountOf(id) == 0 && GameSession.Inventory.Add(id, 1) == 0) added++;
            }

            float before = GameSession.SpeedMultiplier;
            int defBefore = GameSession.Equipment.TotalDefense;
            GameSession.Equipment.Set(ItemSlot.Shield, info.Id, plus);
            GD.Print($"[SHIELD] {info.Id} +{plus}: Tempo {before:0.00} -> {GameSession.SpeedMultiplier:0.00}, " +
                     $"Verteidigung {defBefore} -> {GameSession.Equipment.TotalDefense}, {added} Schilde neu im Beutel");

            string tip = TipText.Item(info, 1, plus);
            GD.Print("[SHIELD] Tooltip: " + tip.Replace("\n", " | "));
            // A fresh Control under the scene root is handed to InstantTooltip.Show together with
            // the text.
            Control probe = new(); hero.GetTree().Root.AddChild(probe);
            InstantTooltip.Show(probe, tip);
        };
    }
}
