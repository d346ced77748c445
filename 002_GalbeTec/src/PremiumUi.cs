/*
 * Turns the server's result codes for chests, effect items, sockets, refinement, jars, enchanting
 * and links into translated chat text. Text handles the "chest_opened:" form itself. Every other
 * code goes to EffectText first, then to BaseText. Both map fixed codes to translation keys and
 * return null for anything they don't know. Report posts a message only when it is non-null, so an
 * unknown code shows nothing. ShowChest posts a chest result on its own and plays a coin sound.
 */
using Obverio.Shared;
using Godot;

/// <summary>
/// Chest/effect messages as readable text (the server speaks in codes).
/// </summary>
public static class PremiumUi
{
    public static string Text(string code)
    {
        // Concrete item, e.g. chest_opened:superior_yin_yang:1.
        if (code != null && code.StartsWith("chest_opened:"))
        {
            var parts = code.Split(':');
            // The item database is only asked when a count part is present.
            // "chest_opened:superior_yin_yang:1" gives the item's translated name.
            // "chest_opened:superior_yin_yang" keeps the raw id, and "chest_opened:" alone gives
            // an empty name.
            var name = parts.Length > 2 && ItemDatabase.Get(parts[1]) is { } gear
                ? TKeys.Tr(gear.NameKey) : parts.Length > 1 ? parts[1] : string.Empty;
            // Without a third part the count shown is "1".
            return string.Format(TKeys.Tr("EFFECT_CHEST_OPENED"), name, parts.Length > 2 ? parts[2] : "1");
        }
        // A null code skips the chest branch and falls to the discard arm of both switches. It
        // yields null, so Report posts nothing.
        return EffectText(code) ?? BaseText(code);
    }

    /// <summary>
    /// Several codes share one key, for example both guild codes map to EFFECT_NEED_NO_GUILD.
    /// Adding a code needs only a new arm here or in BaseText.
    /// </summary>
    private static string EffectText(string code) => code switch
    {
        "tool_drag" => TKeys.Tr("ENCHANT_DRAG"),
        "chest_key_drag" => TKeys.Tr("EFFECT_TOOL_DRAG_KEY"),
        "forge_not_gear" => TKeys.Tr("EFFECT_FORGE_NOT_GEAR"),
        "chest_needs_key" => TKeys.Tr("EFFECT_CHEST_NEEDS_KEY"),
        "chest_wrong_target" => TKeys.Tr("EFFECT_CHEST_WRONG_TARGET"),
        "chest_empty" => TKeys.Tr("EFFECT_CHEST_EMPTY"),
        "war_horn_ok" => TKeys.Tr("EFFECT_WAR_HORN_OK"),
        "war_horn_none" => TKeys.Tr("EFFECT_WAR_HORN_NONE"),
        "first_aid_how" => TKeys.Tr("EFFECT_FIRST_AID_HOW"),
        "teleport_saved" => TKeys.Tr("EFFECT_TELEPORT_SAVED"),
        "teleport_not_here" => TKeys.Tr("EFFECT_TELEPORT_NOT_HERE"),
        "teleport_invalid" or "teleport_not_scroll" => TKeys.Tr("EFFECT_TELEPORT_INVALID"),
        "teleport_combat" or "teleport_busy" => TKeys.Tr("EFFECT_TELEPORT_BUSY"),
        "kingdom_same" => TKeys.Tr("EFFECT_KINGDOM_SAME"),
        "kingdom_black_missing" => TKeys.Tr("EFFECT_KINGDOM_BLACK_MISSING"),
        "rename_in_guild" or "kingdom_in_guild" => TKeys.Tr("EFFECT_NEED_NO_GUILD"),
        "rename_in_party" or "kingdom_in_party" => TKeys.Tr("EFFECT_NEED_NO_PARTY"),
        "rename_ok" => TKeys.Tr("EFFECT_RENAME_OK"),
        "rename_same" => TKeys.Tr("EFFECT_RENAME_SAME"),
        "rename_has_friends" => TKeys.Tr("EFFECT_RENAME_HAS_FRIENDS"),
        "name_invalid" => TKeys.Tr("EFFECT_NAME_INVALID"),
        "name_taken" => TKeys.Tr("LOGIN_NAME_TAKEN"),
        // Gem sockets.
        "socket_ok" => TKeys.Tr("SOCKET_OK"),
        "socket_not_gear" => TKeys.Tr("SOCKET_NOT_GEAR"),
        "socket_wrong" => TKeys.Tr("SOCKET_WRONG"),
        "socket_none_free" => TKeys.Tr("SOCKET_NONE_FREE"),
        // Refinement.
        "refine_ok" => TKeys.Tr("REFINE_OK"),
        "refine_not_allowed" => TKeys.Tr("REFINE_NOT_ALLOWED"),
        "refine_max" => TKeys.Tr("REFINE_MAX"),
        _ => null,
    };

    private static string BaseText(string code) => code switch
    {
        "boost_active" => TKeys.Tr("BOOST_ACTIVE"),
        "jar_on" => TKeys.Tr("JAR_ON"),
        "jar_off" => TKeys.Tr("JAR_OFF"),
        "jar_drained" => TKeys.Tr("JAR_DRAINED"),
        "jar_max_level" => TKeys.Tr("JAR_MAX_LEVEL"),
        "enchant_ok" => TKeys.Tr("ENCHANT_OK"),
        "enchant_not_gear" => TKeys.Tr("ENCHANT_NOT_GEAR"),
        "enchant_no_bonuses" => TKeys.Tr("ENCHANT_NO_BONUSES"),
        "enchant_full" => TKeys.Tr("ENCHANT_FULL"),
        "enchant_drag" => TKeys.Tr("ENCHANT_DRAG"),
        "link_how" => TKeys.Tr("LINK_HOW"),
        "link_no_lens" => TKeys.Tr("LINK_NO_LENS"),
        "link_not_gear" => TKeys.Tr("LINK_NOT_GEAR"),
        "chest_pending" => TKeys.Tr("CHEST_TOO_MANY"),
        _ => null,
    };

    /// <summary>Shows the outcome of a chest open.</summary>
    public static void ShowChest(int amount, bool pending)
    {
        GameSession.Chat.AddSystem(pending ? TKeys.Tr("CHEST_PENDING") : $"{TKeys.Tr("CHEST_OK")}: +{amount}");
        // A pending chest posts only the pending line and stays silent. The amount is ignored in
        // that case.
        if (!pending) Sfx.Play("coin", 1.0f, 0.06f);
    }

    public static void Report(string code)
    {
        var message = Text(code);
        // Any code neither table knows is dropped without a chat line.
        if (message != null) GameSession.Chat.AddSystem(message);
    }
}
