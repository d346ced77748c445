using Godot;

/// <summary>Ergebnisse von Angeln und Rutenkunde. Online meldet der Server die Codes,
/// offline rechnet die Sitzung dieselben Regeln; beide melden hier.</summary>
public static class FishingUi
{
    public static string Text(string code)
    {
        // Both missing-rod codes share one text. A null or unknown code gives null, which
        // IsOwnCode and Report use to treat the code as foreign.
        switch (code)
        {
            case "fish_no_rod":
            case "rod_none": return TKeys.Tr("FISH_NO_ROD");
            case "fish_no_bait": return TKeys.Tr("FISH_NO_BAIT");
            case "fish_busy": return TKeys.Tr("FISH_BUSY");
            case "fish_no_water": return TKeys.Tr("FISH_NOWATER");
            case "mount_no_fishing": return TKeys.Tr("MOUNT_NO_FISHING");
            case "fish_killed": return TKeys.Tr("FISH_KILLED");
            case "fish_kill_escaped": return TKeys.Tr("FISH_KILL_ESCAPED");
            case "fish_kill_bait": return TKeys.Tr("FISH_KILL_BAIT");
            case "fish_grilled": return TKeys.Tr("FISH_GRILLED");
            case "fish_grill_how": return TKeys.Tr("FISH_GRILL_HOW");
            case "fish_fire_out": return TKeys.Tr("FISH_FIRE_OUT");
            case "fish_fire_placed": return TKeys.Tr("FISH_FIRE_PLACED");
            case "fish_fire_already": return TKeys.Tr("FISH_FIRE_ALREADY");
            case "fish_fire_far": return TKeys.Tr("FISH_FIRE_FAR");
            case "fish_book": return TKeys.Tr("FISH_BOOK_PASSIVE");
            case "rod_not_full": return TKeys.Tr("ROD_NOT_FULL");
            case "rod_max": return TKeys.Tr("ROD_MAX");
            default: return null;
        }
    }

    /// <summary>Gehoert der Code zum Angeln?</summary>
    public static bool IsOwnCode(string code)
    {
        return Text(code) != null;
    }

    /// <summary>Meldet einen Code im Chat; unbekannte Codes bleiben stumm.</summary>
    public static void Report(string code)
    {
        string message = Text(code);
        if (message != null) GameSession.Chat.AddSystem(message);
    }

    /// <summary>Anzeigename eines Gegenstands, gemeinsamer Weg online und offline.</summary>
    public static string Name(string itemId)
    {
        ItemInfo info = ItemDatabase.Get(itemId);
        // Unknown items fall back to showing their raw id instead of failing.
        return info == null ? itemId : TKeys.Tr(info.NameKey);
    }

    /// <summary>Eine Zeile fuer die Rutenliste: Stufe und Punkte.</summary>
    public static string RodLine(string itemId, long charge)
    {
        // Level is derived from both the rod id and its charge, and the points are shown against
        // that level's maximum, e.g. "40/100".
        int level = RodMastery.Level(itemId, charge);
        return $"{TKeys.Tr("ROD_LEVEL")} {level} · {TKeys.Tr("ROD_POINTS")} {RodMastery.Points(charge)}/{RodMastery.MaxPoints(level)}";
    }
}
