/*
 * Turns typed map names or level numbers into levels. Normalize folds text to plain lowercase
 * letters and digits. Resolve compares the result with every alias in MapAliases, preferring
 * aliases of the asking kingdom or of all kingdoms, then checks the level against the portal rules
 * in MapLevels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Obverio.Shared;

public static class MapPort
{
    public static string Normalize(string? text)
    {
        var sb = new StringBuilder();
        // Umlauts become two letters before FormD splits the other accents off, so "Wächterinsel"
        // and "Waechterinsel" both fold to "waechterinsel".
        var folded = (text ?? "").Trim().ToLowerInvariant()
            .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss")
            .Normalize(NormalizationForm.FormD);
        foreach (var ch in folded)
        {
            // Accents split off by FormD are dropped, and spaces and punctuation are skipped too,
            // so "Val Doré" becomes "valdore".
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>Löst Kartenname oder Levelnummer auf. Aliase des eigenen Kingdoms haben Vorrang vor fremden.</summary>
    public static PortMapResult Resolve(string? text, KingdomId own, bool prefix, out int level)
    {
        level = 0;
        var q = Normalize(text);
        // A prefix search needs at least two characters so that it does not match nearly every
        // alias.
        if (q.Length == 0 || prefix && q.Length < 2) return PortMapResult.None;
        // Only one or two digits count as a level number, so "07" gives 7. Three digits fall
        // through to the alias search.
        if (!prefix && int.TryParse(q, out var numeric) && q.Length <= 2)
        {
            if (numeric is < MapLevels.Min or > MapLevels.Max) return PortMapResult.None;
            level = numeric;
            return MapLevels.PortalTargetAllowed(numeric) ? PortMapResult.Ok : PortMapResult.NotPortable;
        }

        var matches = new HashSet<int>();
        var foreign = new HashSet<int>();
        foreach (var (lv, kingdom, names) in MapAliases.All)
            foreach (var raw in names)
            {
                var alias = Normalize(raw);
                if (prefix ? alias.StartsWith(q, StringComparison.Ordinal) : alias == q)
                {
                    (kingdom == -1 || kingdom == (int)own ? matches : foreign).Add(lv);
                    break;
                }
            }
        // A HashSet is used, so several aliases of one level still resolve to that level.
        if (matches.Count == 1) { foreach (var lv in matches) level = lv; return MapLevels.PortalTargetAllowed(level) ? PortMapResult.Ok : PortMapResult.NotPortable; }
        if (matches.Count > 1) return PortMapResult.Ambiguous;
        // Foreign is reported only when the own kingdom has no match at all.
        return foreign.Count > 0 ? PortMapResult.Foreign : PortMapResult.None;
    }

    public static bool SameRoomKingdom(KingdomId a, KingdomId b, int level)
        => MapLevels.RoomKingdom(a, level) == MapLevels.RoomKingdom(b, level);

}

public static class MapCoords
{
    /// <summary>Ganzzahlige Koordinatenanzeige.</summary>
    public static string Format(float x, float z) => $"{(int)MathF.Round(x)} / {(int)MathF.Round(z)}";
}

public enum PortMapResult { None, Ok, Ambiguous, Foreign, NotPortable }
