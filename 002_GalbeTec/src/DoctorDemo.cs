using System;
using Godot;

/// <summary>
/// DEBUG: spielt im Spiel einen kompletten Heilerlauf durch. Nur mit OBVERIO_SHOWDOCTOR.
///   OBVERIO_SHOWDOCTOR=1     Heiler-Fenster mit 25 Beuteln oeffnen
///   OBVERIO_SHOWDOCTOR=wait  Heiler schon bezahlt, jetzt wartend
///   OBVERIO_SHOWDOCTOR=done  Ziel schon erreicht
///   OBVERIO_SHOWDOCTOR=play  spielt ihn durch
/// </summary>
public static class DoctorDemo
{
    public static void RunIfRequested(Node host, DoctorWindow window)
    {
        string mode = DebugEnv.Get("OBVERIO_SHOWDOCTOR");
        // Does nothing in release builds or when the variable is empty.
        if (!OS.IsDebugBuild() || mode.Length == 0) return;

        host.GetTree().CreateTimer(0.8).Timeout += () =>
        {
            Inventory inv = GameSession.Inventory;
            inv.Add(DoctorConfig.Item, 25);
            // Play mode needs many reset items because every step while busy uses one; the other
            // modes only need a few.
            inv.Add(DoctorConfig.ResetItem, mode == "play" ? 30 : 2);

            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            switch (mode)
            {
                // Waiting mode has 3 items given and 18000 s, which is five hours, left.
                case "wait": GameSession.Doctor.Set(3, now + 18000, false); break;
                case "done": GameSession.Doctor.Set(DoctorConfig.ItemCount, now, true); break;
            }

            window.Open();
            if (mode == "play") Play(host);
        };
    }

    /// <summary>Verjuengt oder sammelt Schritt fuer Schritt, bis das Ziel erreicht ist.</summary>
    private static void Play(Node host)
    {
        int step = 0;

        void Next()
        {
            // i is the index of this step for the log; step is already moved on, so the limit
            // check counts this step too.
            int i = step++;
            DoctorInfo info = DoctorActions.Info();
            // Stops after 60 steps even if the goal is never reached, so the timer chain always
            // ends.
            if (info.Done || step > 60)
            {
                GD.Print($"[DOCTOR] Ende nach {step - 1} Schritten: {info.Count} / {info.Needed} fertig {info.Done}, Angriff-Bonus {GameSession.Stats.BoostAttack} %");
                return;
            }

            if (info.Seconds > 0)
            {
                // still arbeitend: wieder verjuengen, damit es vorangeht
                DoctorActions.Reset();
            }
            else
            {
                // frei und noch nicht am Ziel: etwas sammeln
                DoctorActions.Give();
            }

            DoctorInfo after = DoctorActions.Info();
            GD.Print($"[DOCTOR] Schritt {i + 1}: {after.Count} / {after.Needed}, Wartezeit {after.Seconds} s, Beutel {GameSession.Inventory.CountOf(DoctorConfig.Item)} / Rezepte {GameSession.Inventory.CountOf(DoctorConfig.ResetItem)}");
            // Each step schedules the next one only after it finishes, so steps never overlap.
            host.GetTree().CreateTimer(0.1).Timeout += Next;
        }

        host.GetTree().CreateTimer(0.5).Timeout += Next;
    }
}
