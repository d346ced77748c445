using System.Text;

/// <summary>
/// Sockel und Gems im Gegenstandstooltipp: siehe, wie viele Plätze ein Stück
/// hat, was eingefasst ist und was welcher Stein bringt – im Beutel wie im
/// Schmied, gleich in jeder Sprache.
/// </summary>
public static class SocketTip
{
    /// <summary>"STAT_MAX_HP +5" für einen Gem-Eintrag.</summary>
    public static string GemEffect(ItemInfo gem)
    {
        (string Id, string Key, bool Percent) b = gem?.Gem == null ? default
            : System.Linq.Enumerable.FirstOrDefault(ItemBonusDatabase.All, d => d.Item1 == gem.Gem);
        // Unknown gem ids give an empty string, which Append uses to leave off the bracketed
        // effect.
        return b.Id == null ? string.Empty
            : $"{TKeys.Tr(b.Key)} +{gem.UseAmount}{(b.Percent ? "%" : string.Empty)}";
    }

    /// <summary>Hängt den Sockel-Block an einen Subtext an.</summary>
    public static void Append(StringBuilder text, ItemInfo info,
        System.Collections.Generic.IReadOnlyList<ItemBonus> bonuses)
    {
        // Zero or negative socket counts add nothing, not even the title line.
        int total = SocketRules.Total(info, bonuses);
        if (total <= 0)
        {
            return;
        }
        var placed = SocketRules.Gems(info, bonuses);
        text.Append($"\n{string.Format(TKeys.Tr("SOCKET_TITLE"), placed.Count, total)}");
        // One line per socket: filled slots first, the rest as empty, so the list always has
        // exactly total lines.
        for (int i = 0; i < total; i++)
        {
            if (i < placed.Count)
            {
                // A gem id missing from the database falls through and shows as an empty socket.
                ItemInfo gem = ItemDatabase.Get(placed[i]);
                if (gem != null)
                {
                    string effect = GemEffect(gem);
                    text.Append($"\n  - {TKeys.Tr(gem.NameKey)}"
                        + $"{(effect.Length > 0 ? " (" + effect + ")" : string.Empty)}");
                    continue;
                }
            }
            text.Append($"\n  - {TKeys.Tr("SOCKET_EMPTY")}");
        }
    }
}
