/*
 * In debug builds, when OBVERIO_SHOWGUILDBANK is set, it opens the guild bank window after 0.6 s
 * and feeds it a sample view through GuildBankClient.ApplyDemo. The variable's value chooses what
 * the view holds: "empty" gives an empty bank, "log" also switches to the log view, and any other
 * value gives the full sample.
 */
using System;
using System.Collections.Generic;
using Godot;

// Debug-Vorschau des Gildenbank-Fensters mit Beispieldaten (OBVERIO_SHOWGUILDBANK).
public static class GuildBankDemo
{
    public static void RunIfRequested(Node host, GuildBankWindow window)
    {
        string mode = DebugEnv.Get("OBVERIO_SHOWGUILDBANK");
        // Release builds ignore the variable completely.
        if (!OS.IsDebugBuild() || mode.Length == 0) return;
        host.GetTree().CreateTimer(0.6, processAlways: true).Timeout += () =>
        {
            window.Show();
            GuildBankClient.ApplyDemo(BuildView(mode));
            // Only the "log" mode switches the window to the log view.
            if (mode == "log") window.ShowLogForDemo();
            GD.Print($"[GUILDBANK] Beispiel ({mode}): Gold {GuildBankClient.Gold}, Protokoll {GuildBankClient.Log.Count}");
        };
    }

    static GuildBankView BuildView(string mode)
    {
        var view = new GuildBankView
        {
            Pages = 2,
            MaxGold = GuildBankConfig.MaxGold,
        };
        // "empty" keeps only two pages and the maximum gold, with no gold, items or log; every
        // other mode gets the full sample below.
        if (mode == "empty") return view;

        view.Gold = 1_250_000;
        var items = new (int slot, string id, int count, int plus)[]
        {
            (0, "sword_moon", 1, 3),
            (2, "potion_hp", 48, 0),
            (3, "armor_red_plate", 1, 5),
            (4, "armor_tiger_plate", 1, 0),
            (10, "sword_plain", 1, 0),
            (12, "potion_sp", 20, 0),
            (13, "boots_plate", 1, 2),
            (14, "shield_wood", 1, 0),
        };
        foreach (var (slot, id, count, plus) in items)
            if (ItemDatabase.Get(id) != null) view.Items.Add(new StackSave { Slot = slot, ItemId = id, Count = count, Plus = plus });

        // Log times are set relative to now: 60 s, 10 min, about 67 min and 2.5 h ago.
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        view.Log = new List<GuildBankLogEntry>
        {
            new() { At = now - 60, Who = "Anna", Kind = "deposit", ItemId = "armor_red_plate", Count = 1, Plus = 5 },
            new() { At = now - 600, Who = "Bernd", Kind = "gold_in", Gold = 250000 },
            new() { At = now - 4000, Who = "Clara", Kind = "withdraw", ItemId = "potion_hp", Count = 12 },
            new() { At = now - 9000, Who = "Anna", Kind = "gold_out", Gold = 40000 },
        };
        return view;
    }
}
