/*
 * Maps a map level and kingdom to a translation key and from there to a display name. Levels 1, 2
 * and 18 depend on the kingdom, and any kingdom other than Red or Blue takes the yellow key. Guild
 * levels 10 to 14 get their key from TKeys.GuildMapName, and unlisted levels give an empty key.
 */
using Godot;

// Welche Karte wie heißt - eine einzige Quelle für alle Anzeigen.
public static class MapNames
{
    // Der Kartenziffer (GameSession.MapLevel) ihr Schlüssel
    public static string Key(int level, KingdomId kingdom) => level switch
    {
        1 => kingdom switch
        {
            KingdomId.Red => "KINGDOM_RED_NAME",
            KingdomId.Blue => "KINGDOM_BLUE_NAME",
            _ => "KINGDOM_YELLOW_NAME",
        },
        2 => kingdom switch
        {
            KingdomId.Red => "MAP_2_RED_NAME",
            KingdomId.Blue => "MAP_2_BLUE_NAME",
            _ => "MAP_2_YELLOW_NAME",
        },
        3 => "KINGDOM_NEUTRAL_NAME",
        4 => "MAP_4_NAME",
        5 => "MAP_5_NAME",
        6 => "MAP_6_NAME",
        7 => "MAP_7_NAME",
        8 => "MAP_8_NAME",
        9 => "MAP_9_NAME",
        >= 10 and <= 14 => TKeys.GuildMapName(level),
        15 => "MAP_SPIDERDEN_NAME",
        16 => "MAP_ORCVALLEY_NAME",
        17 => "MAP_FIRELAND_NAME",
        18 => kingdom switch
        {
            KingdomId.Red => "MAP_18_RED_NAME",
            KingdomId.Blue => "MAP_18_BLUE_NAME",
            _ => "MAP_18_YELLOW_NAME",
        },
        19 => "KINGDOM_BLACK_NAME",
        20 => "MAP_SPIDERDUNGEON_1_NAME",
        21 => "MAP_SPIDERDUNGEON_2_NAME",
        22 => "MAP_ICELAND_NAME",
        _ => "",
    };

    /// Der Karte ihr Name; "" für Karten, die keinen Schlüssel tragen.
    public static string For(int level, KingdomId kingdom)
    {
        // An empty key skips translation and yields an empty name.
        string key = Key(level, kingdom);
        return key.Length > 0 ? TKeys.Tr(key) : "";
    }

    // Die aktuelle Karte, benannt
    public static string Current => For(GameSession.MapLevel, GameSession.MapKingdom);

    // Das Tor: wohin es führt
    public static string PortalName(int targetLevel, KingdomId kingdom)
    {
        // An empty name counts as a sealed portal. Level 4 formats PORTAL_TO with the translated
        // MAP_4_NAME, while level 0 or anything above 22 gives PORTAL_SEALED.
        string label = For(targetLevel, kingdom);
        return label.Length > 0 ? string.Format(TKeys.Tr("PORTAL_TO"), label) : TKeys.Tr("PORTAL_SEALED");
    }
}
