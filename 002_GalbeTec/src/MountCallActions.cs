// Reiten – Ruf des Reittiers. Online entscheidet der Server und meldet hier nur
// den Befund; offline wird lokal gewuerfelt.
public static class MountCallActions
{
    /// <summary>
    /// Shared random source, handed to MountCallRules.Call only on the offline path.
    /// </summary>
    static readonly SystemRandom Rng = new();

    // Kaufstufe der Fertigkeit – maszgebend fuer die Chance.
    public static int Rank => GameSession.Profession("riding").Rank;

    // Menuetext: Name, Stufe, Chance, Preis.
    public static string Tooltip()
    {
        // Rank is read once, so the chance line and the rank label both use the same value.
        int rank = Rank;
        string chance = string.Format(TKeys.Tr("MOUNT_CALL_CHANCE"),
            MountCallRules.ChanceLabel(rank, Professions.MaxRank));
        // The price is formatted with digit grouping (N0) in the current culture before it goes
        // into the translated template.
        string cost = string.Format(TKeys.Tr("MOUNT_CALL_COST"), 5000L.ToString("N0"));
        return $"{TKeys.Tr("MOUNT_CALL_NAME")} {Professions.Label(rank)}\n{chance}\n{cost}\n{TKeys.Tr("MOUNT_CALL_HINT")}";
    }

    /// <summary>
    /// The checks run in a fixed order: a missing or dead rider, then riding, then transformed,
    /// then online forwarding, then the offline cooldown. The online path returns before the
    /// cooldown check, so the cooldown only applies offline.
    /// </summary>
    public static void Use()
    {
        Player rider = Player.Current;
        if (rider == null || rider.IsDead) return;

        if (rider.Riding) { GameSession.Chat.AddSystem(TKeys.Tr("MOUNT_ERR_RIDING")); return; }
        if (rider.Transformed) { TransformActions.Report("transform_no_mount", 0, 0); return; }

        if (Online.Active) { Online.Send(new MountCallMsg()); return; }
        ulong now = Godot.Time.GetTicksMsec();
        // _nextOffline starts at 0, so the first offline call always passes. GetTicksMsec counts
        // milliseconds since the engine started.
        if (now < _nextOffline) { Notice("mount_call_wait"); return; }

        MountBook mounts = GameSession.Mounts;
        // Selected is checked for length first, so CanRide is never asked about an empty
        // selection.
        bool glyphRide = mounts.Selected.Length > 0 &&
                         MountRules.CanRide(mounts, mounts.Selected) == MountResult.Ok;
        MountCallResult result = MountCallRules.Call(GameSession.Inventory, Rank, Professions.MaxRank,
                                                     glyphRide, Rng);
        // Only a real attempt (hit or miss) starts the cooldown, so NoGold or a missing mount can
        // be retried at once. For example, a miss at 10000 ms blocks calls until 13000 ms.
        if (result == MountCallResult.Ok || result == MountCallResult.Missed)
            _nextOffline = now + CallCooldownMsec;
        // Every result other than the three named ones is reported as no mount.
        Notice(result switch
        {
            MountCallResult.Ok => "mount_call_ok",
            MountCallResult.Missed => "mount_call_fail",
            MountCallResult.NoGold => "mount_call_no_gold",
            _ => "mount_call_no_mount"
        });
    }

    static ulong _nextOffline;
    const ulong CallCooldownMsec = 3000;

    // Meldung je Ausgang in den Chat; bei Erfolg ruft der Spieler das gewaehlte Reittier.
    public static bool Notice(string code)
    {
        switch (code)
        {
            case "mount_call_ok":
                // Success summons the selected mount whichever path produced the code. Without a
                // current player, only the chat line appears.
                if (Player.Current != null) Player.Current.CallMount(GameSession.Mounts.Selected);
                GameSession.Chat.AddSystem(TKeys.Tr("MOUNT_CALL_OK"));
                return true;
            case "mount_call_fail": GameSession.Chat.AddSystem(TKeys.Tr("MOUNT_CALL_FAIL")); return true;
            case "mount_call_no_gold": GameSession.Chat.AddSystem(TKeys.Tr("MOUNT_CALL_NO_GOLD")); return true;
            case "mount_call_no_mount": GameSession.Chat.AddSystem(TKeys.Tr("MOUNT_CALL_NO_MOUNT")); return true;
            case "mount_call_wait": GameSession.Chat.AddSystem(TKeys.Tr("MOUNT_CALL_WAIT")); return true;
            // Returns false for codes it does not handle, so a caller can tell unknown codes
            // apart.
            default: return false;
        }
    }
}
