/// <summary>
/// Reisen mit dem Teleporter und die Texte zu seinen Meldungen.
/// </summary>
public static class TeleporterActions
{
    /// <summary>
    /// Reist ein. Online das Ziel beim Server erfragen, offline selbst prüfen und direkt hinreisen.
    /// </summary>
    public static void Travel(int level)
    {
        // Online, the server decides; nothing is checked, charged or shown locally.
        if (Online.Active)
        {
            Online.Send(new TeleporterTravelMsg { Level = level });
            return;
        }

        // Checks kingdom, target level, gold and current map; both out values are discarded.
        var check = TeleporterRules.Check(GameSession.Kingdom, level, GameSession.Inventory.Gold,
            out _, out _, GameSession.MapLevel);
        if (check == TeleportCheck.Closed) { GameSession.Chat.AddSystem(TKeys.Tr("TELEPORTER_CLOSED")); return; }
        if (check == TeleportCheck.NoGold) { GameSession.Chat.AddSystem(TKeys.Tr("SHOP_NO_GOLD")); return; }

        // Gold is spent only after the check passed. If TrySpendGold still fails, the player gets
        // the same no-gold message and no travel.
        if (!GameSession.Inventory.TrySpendGold(TeleporterRules.Price))
        {
            GameSession.Chat.AddSystem(TKeys.Tr("SHOP_NO_GOLD"));
            return;
        }
        // The arrival point comes from the portal of the teleporter entry that matches the target
        // level and the current map.
        int portal = TeleporterRules.Find(level, GameSession.MapLevel).Portal;
        GameSession.Chat.AddSystem(TKeys.Tr("TELEPORTER_OK"));
        PortalTravel.TravelTo(level, MapShape.ArrivalPosition(GameSession.Kingdom, level, portal));
    }

    /// <summary>
    /// Unknown codes give null.
    /// </summary>
    public static string Text(string code) => code switch
    {
        "teleporter_ok" => TKeys.Tr("TELEPORTER_OK"),
        "teleporter_closed" => TKeys.Tr("TELEPORTER_CLOSED"),
        "teleporter_busy" => TKeys.Tr("TELEPORTER_BUSY"),
        "teleporter_combat" => TKeys.Tr("TELEPORTER_COMBAT"),
        _ => null,
    };
}
