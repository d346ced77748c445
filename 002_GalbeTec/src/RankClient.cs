using System.Linq;
using Obverio.Shared;
using Godot;

/// <summary>
/// The client's side of the rank tiers: which tier a character shows - the
/// points tier first, a held title otherwise - its name in the player's
/// language and its colour.
/// </summary>
public static class RankClient
{
    /// <summary>The translated name of <paramref name="id"/>'s tier, or "".</summary>
    public static string NameOf(string id)
    {
        // Null rows in the config are skipped, and an empty id never matches.
        var tier = string.IsNullOrEmpty(id) ? null
            : RankConfig.Rows.FirstOrDefault(r => r != null && r.Id == id);
        // A tier without a NameKey shows as "" instead of a raw key.
        return tier != null && !string.IsNullOrEmpty(tier.NameKey) ? TKeys.Tr(tier.NameKey) : "";
    }

    /// <summary>The tier's colour, or "" when it has none.</summary>
    public static string ColorOf(string id)
        => RankConfig.Rows.FirstOrDefault(r => r != null && r.Id == id)?.Color ?? "";

    /// <summary>
    /// The tier a character shows: the points tier, otherwise the extra tier
    /// of the held rank. "" when neither exists.
    /// </summary>
    public static string IdFor(CharacterStats stats)
        => RankRules.TierOf(stats.RankPoints)?.Id ?? RankConfig.Extra(stats.RankId)?.Id ?? "";

    /// <summary>
    /// The points tier's name in the player's language, "" when there is none.
    /// </summary>
    public static string TierNameFor(CharacterStats stats)
    {
        var tier = RankRules.TierOf(stats.RankPoints);
        return tier == null ? "" : NameOf(tier.Id);
    }

    /// <summary>
    /// The character's own balance and tier, for the tooltip.
    /// </summary>
    public static string Tooltip(CharacterStats stats)
    {
        var tier = TierNameFor(stats);
        // Without a points tier the neutral label is used, even when an extra tier is held.
        return string.Format(TKeys.Tr("RANK_TOOLTIP"), tier is { Length: > 0 } ? tier : TKeys.Tr("RANK_NEUTRAL"), stats.RankPoints);
    }

    /// <summary>
    /// The plaque's header: the prestige line, then the rank line, each
    /// followed by a line break. "" when neither has anything to show.
    /// </summary>
    public static string PlaqueLines(string prestigeLine, string rankLine)
    {
        var text = "";
        if (!string.IsNullOrEmpty(prestigeLine)) text += prestigeLine + "\n";
        if (!string.IsNullOrEmpty(rankLine)) text += rankLine + "\n";
        return text;
    }

    /// <summary>
    /// These two codes are also their translation keys once upper-cased, e.g. "rank_loss" becomes
    /// RANK_LOSS.
    /// </summary>
    public static string ErrorText(string code) => code is "rank_loss" or "rank_protected" ? TKeys.Tr(code.ToUpperInvariant()) : null;
}
