/*
 * In debug builds with the environment variable set, opens the storage window after a short delay;
 * modes "pin" and "demo" also fill inventory and storage, and "pin" locks the storage afterwards.
 */
using Godot;

/// <summary>
/// Sichtprüfung für das Lager: füllt es mit Ware – und für den Aufbewahrer
/// mit einem Schlüsselwort. Außerhalb von Debug-Builds geschieht nichts.
/// eval "OBVERIO_SHOWSTORAGE=pin"
/// </summary>
public static class StorageDemo
{
    public static void RunIfRequested(Node host, StorageWindow window)
    {
        string mode = DebugEnv.Get("OBVERIO_SHOWSTORAGE");
        if (!OS.IsDebugBuild() || mode.Length == 0)
        {
            return;
        }
        // processAlways lets the timer fire even while the scene tree is paused.
        host.GetTree().CreateTimer(0.6, processAlways: true).Timeout += () =>
        {
            window.Show();
            if (mode == "pin" || mode == "demo")
            {
                Fill(lockAgain: mode == "pin");
            }
        };
    }

    private static void Fill(bool lockAgain)
    {
        Inventory inventory = GameSession.Inventory;
        IStorageService storage = GameSession.StorageService;
        inventory.AddGold(5000);
        inventory.Add("storage_expand", 1);
        string warming = storage.Create("1234");
        // A non-null result from Create is printed and ends the fill before any item is moved.
        if (warming != null)
        {
            GD.Print("[STORAGE] Erstellen: " + warming);
            return;
        }
        inventory.AddExact("axe_battle", 2);
        inventory.AddExact("sword_curved", 0);
        inventory.Add("potion_sp", 12);
        foreach (string item in new[] { "axe_battle", "sword_curved", "armor_red_plate", "potion_hp" })
        {
            // Items missing from the inventory give a negative index and are skipped.
            int from = inventory.Find(item);
            if (from >= 0)
            {
                storage.Deposit(from);
            }
        }
        // Printed after the deposits, so the line shows the unlocked pages and the gold that
        // remain.
        GD.Print($"[STORAGE] Lager angelegt: Seiten {GameSession.Storage.Grid.UnlockedPages}, " +
            $"Gold im Beutel {inventory.Gold}");
        if (lockAgain)
        {
            StorageRules.Lock(GameSession.Storage);
        }
    }
}
