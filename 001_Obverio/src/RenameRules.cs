/*
 * Checks whether a rename item may be used and turns each result into a message code. Check
 * returns the first failing test, in order: item kind, name validity, sameness, guild, party, then
 * friends.
 */
using System;

/// <summary>Rename items, pure checks.</summary>
public static class RenameRules
{
    public static RenameResult Check(ItemInfo item, string current, string wanted,
        bool inGuild, bool inParty, int friends)
    {
        if (item is not { Use: ItemUse.Rename }) return RenameResult.NotItem;
        if (!NameRules.ValidCharacterName(wanted)) return RenameResult.Invalid;
        // The comparison is ordinal, so a change of letter case alone, such as "anna" to "Anna",
        // is not Same.
        if (string.Equals(current, wanted, StringComparison.Ordinal)) return RenameResult.Same;
        if (inGuild) return RenameResult.InGuild;
        if (inParty) return RenameResult.InParty;
        // Only a positive friend count blocks; zero or a negative count yields Ok.
        return friends > 0 ? RenameResult.HasFriends : RenameResult.Ok;
    }

    /// <summary>
    /// Ok, and any result without a listed code, maps to the empty string.
    /// </summary>
    public static string Code(RenameResult result) => result switch
    {
        RenameResult.Invalid => "name_invalid",
        RenameResult.Same => "rename_same",
        RenameResult.Taken => "name_taken",
        RenameResult.InGuild => "rename_in_guild",
        RenameResult.InParty => "rename_in_party",
        RenameResult.HasFriends => "rename_has_friends",
        RenameResult.NotItem => "rename_invalid_item",
        _ => ""
    };
}
