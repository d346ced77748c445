/// <summary>Texte rund um das Bergbauen</summary>
public static class MiningUi
{
    /// Die Fehlercodes des Bergbaus als Text; null für fremde Codes.
    public static string Text(string code) => code switch
    {
        "mine_level" => $"{TKeys.Tr("MINE_LEVEL")} {Mining.MinLevel}",
        "mine_no_pickaxe" or "pick_none" => TKeys.Tr("MINE_NO_PICKAXE"),
        "mine_far" => TKeys.Tr("MINE_FAR"),
        "mine_gone" => TKeys.Tr("MINE_GONE"),
        "mine_busy" or "mine_transformed" or "mine_riding" => TKeys.Tr("MINE_BUSY"),
        "mine_cancelled" => TKeys.Tr("MINE_CANCELLED"),
        "pick_not_full" => TKeys.Tr("PICK_NOT_FULL"),
        "pick_max" => TKeys.Tr("PICK_MAX"),
        _ => null,
    };

    /// <summary>
    /// A code belongs to this class exactly when Text maps it, so adding a case to Text also makes
    /// IsOwnCode and Report accept it.
    /// </summary>
    public static bool IsOwnCode(string code) => Text(code) != null;

    public static void Report(string code)
    {
        string text = Text(code);
        // Unknown codes add nothing to the chat.
        if (text != null)
        {
            GameSession.Chat.AddSystem(text);
        }
    }

    public static string Name(string itemId)
    {
        ItemInfo info = ItemDatabase.Get(itemId);
        // Shows the raw item id when the database has no entry.
        return info == null ? itemId : TKeys.Tr(info.NameKey);
    }

    public static string PickLine(long charge)
    {
        int level = PickaxeMastery.Level(charge);
        string text = $"{TKeys.Tr("PICK_LEVEL")} +{level}";
        // Below Mining.MaxPickLevel the line adds the current points against the maximum for that
        // level; at the top level only the level is shown.
        return level < Mining.MaxPickLevel
            ? $"{text} · {TKeys.Tr("PICK_POINTS")} {PickaxeMastery.Points(charge):N0}/{PickaxeMastery.MaxPoints(level):N0}"
            : text;
    }

    /// Rang und Fundchance, auf einer Zeile
    public static string RankLine()
    {
        float chance = MiningRules.ChanceFor(GameSession.Mining, GameSession.Equipment);
        // The chance is printed with at most one decimal, e.g. 12.5% or 12%.
        return $"{TKeys.Tr("MINE_RANK")} {GameSession.Mining.Label} · {TKeys.Tr("MINE_CHANCE")} {chance:0.#}%";
    }

    public static string Duration(long seconds) => LeadershipActions.Duration(seconds);
}
