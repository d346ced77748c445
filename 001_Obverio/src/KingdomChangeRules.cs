using System;

/// <summary>Kingdom change items, pure checks.</summary>
public static class KingdomChangeRules
{
    /// <summary>
    /// Matched case-insensitively against the target text, so the regular item can never name the
    /// black kingdom.
    /// </summary>
    public const string Black = "Black";

    /// <summary>New characters may be created only in the three regular kingdoms.</summary>
    public static bool CanCreateIn(KingdomId kingdom) =>
        kingdom is KingdomId.Red or KingdomId.Yellow or KingdomId.Blue;

    /// <summary>Where a character lands after joining <paramref name="kingdom"/>: level, x, z.</summary>
    public static (int Level, float X, float Z) Arrival(KingdomId kingdom) =>
        kingdom == KingdomId.Black
            ? (BlackKingdomSite.Level, BlackKingdomSite.SpawnX, BlackKingdomSite.SpawnZ)
            : (1, MapLevels.TownStart.Item1, MapLevels.TownStart.Item2);

    /// <summary>
    /// Checks a change with <paramref name="item"/>. The special item always leads to
    /// the black kingdom; the regular one takes a named kingdom other than the black one.
    /// </summary>
    public static KingdomChangeResult Check(ItemInfo item, KingdomId current, string target,
        bool inGuild, bool inParty, out KingdomId newKingdom)
    {
        newKingdom = current;
        if (item?.Use is not (ItemUse.KingdomChange or ItemUse.KingdomChangeSpecial))
            return KingdomChangeResult.NotItem;

        KingdomId wanted;
        // Enum.TryParse also accepts numeric text. IsDefined rejects numbers outside the enum.
        if (item.Use == ItemUse.KingdomChangeSpecial)
            wanted = KingdomId.Black;
        else if (!Enum.TryParse(target, true, out wanted) || !Enum.IsDefined(wanted)
                 || wanted == KingdomId.Black
                 || string.Equals(target, Black, StringComparison.OrdinalIgnoreCase))
            return KingdomChangeResult.Unknown;

        // Same is reported before guild or party membership is checked.
        if (wanted == current) return KingdomChangeResult.Same;
        if (inGuild) return KingdomChangeResult.InGuild;
        if (inParty) return KingdomChangeResult.InParty;

        newKingdom = wanted;
        return KingdomChangeResult.Ok;
    }

    /// <summary>
    /// NotItem shares the unknown-kingdom code. Ok maps to an empty string.
    /// </summary>
    public static string Code(KingdomChangeResult result) => result switch
    {
        KingdomChangeResult.Same => "kingdom_same",
        KingdomChangeResult.InGuild => "kingdom_in_guild",
        KingdomChangeResult.InParty => "kingdom_in_party",
        KingdomChangeResult.Unknown => "kingdom_unknown",
        KingdomChangeResult.NotItem => "kingdom_unknown",
        _ => ""
    };
}
