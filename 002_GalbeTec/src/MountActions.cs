/// <summary>
/// Reittier-Bedienung: online fordert der Client Änderungen an Sattel und
/// Käfig beim Server an, offline wirken sie direkt über MountRules.
/// </summary>
public static class MountActions
{
    /// <summary>Wählt ein Reittier; online entscheidet der Server.</summary>
    public static void Select(string id)
    {
        if (Online.Active)
        {
            Online.Send(new MountSelectMsg { Id = id });
            return;
        }
        GameSession.Mounts.Select(id);
    }

    /// <summary>Käfigt ein Reittier und liefert die Meldung für den Spieler.</summary>
    public static string Cage(string id)
    {
        if (Online.Active)
        {
            Online.Send(new MountCageMsg { Id = id });
            // Online, the server result arrives later, so there is no message to show yet.
            return string.Empty;
        }
        MountResult result = MountRules.Cage(GameSession.Mounts, GameSession.Inventory, id);
        // Only after a successful cage is a ridden mount sent away; other results leave the rider
        // alone.
        if (result == MountResult.Ok && Player.Current?.MountId == id)
            Player.Current.DismissMount();
        // Result values not listed here yield an empty message.
        return result switch
        {
            MountResult.Ok => TKeys.Tr("MOUNT_CAGED"),
            MountResult.NotFull => TKeys.Tr("MOUNT_CAGE_NOT_FULL"),
            MountResult.NoRoom => TKeys.Tr("INVENTORY_FULL"),
            _ => string.Empty,
        };
    }
}
