/*
 * Maps party loot and drop result codes to localized text and returns null for any code it does
 * not know.
 */
using Obverio.Shared;

namespace Obverio.Client;

/// <summary>Texts for the party loot services: maps their codes to UI.</summary>
public static class LootUi
{
    /// <summary>
    /// "drop_empty" shows the same text as "drop_no_trade".
    /// </summary>
    public static string Text(string code)
        => code switch
        {
            "loot_not_yours" => TKeys.Tr("LOOT_NOT_YOURS"),
            "loot_for_owner" => TKeys.Tr("LOOT_FOR_OWNER"),
            "loot_owner_full" => TKeys.Tr("LOOT_OWNER_FULL"),
            "drop_no_trade" => TKeys.Tr("LOOT_DROP_NO_TRADE"),
            "drop_charged" => TKeys.Tr("LOOT_DROP_CHARGED"),
            "drop_empty" => TKeys.Tr("LOOT_DROP_NO_TRADE"),
            _ => null,
        };
}
