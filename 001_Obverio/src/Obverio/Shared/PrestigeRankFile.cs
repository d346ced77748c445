using System.Text.Json.Serialization;

namespace Obverio.Shared;

/// One translated showroom-name caption.
public sealed class PrestigeNameDto
{
    public string Lang { get; set; } = "";
    public string Text { get; set; } = "";
}

/// A prestige rank as authored in prestige_ranks.json: the row
/// id (also the sub-line the panel shows under the line art), the
/// fail-languages name key with an embedded German display name,
/// the translated names, and the identity color the title
/// line is tinted with.  Enabled is the admin's release toggle - a disabled
/// rank cannot be granted.
public sealed class PrestigeRankDto
{
    /// Display order: Title id, 10 - 100.
    public int Sort { get; set; }

    public string Id { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string NameKey { get; set; } = "";
    public string Color { get; set; } = "#ffffff";
    public string Tier { get; set; } = "Copper";
    public List<PrestigeNameDto> Names { get; set; } = [];
}

/// The whole prestige_ranks.json.
public sealed class PrestigeRankFile
{
    public List<PrestigeRankDto> Ranks { get; set; } = [];
}

/// Prestige ranking - aka `title`: the catalog and its
/// rules.  Loaded on demand from `prestige_ranks.json`, exactly
/// like professions.json and potions.json.  Client + server
/// call this exactly alike.
public static class PrestigeRanks
{
    static List<PrestigeRankDto>? _all;
    static Dictionary<string, PrestigeRankDto>? _byId;

    static void Load()
    {
        if (_all != null)
        {
            return;
        }

        Set(DataFiles.Read<PrestigeRankFile>("prestige_ranks.json").Ranks);
    }

    /// Install a rank list (default load or a headless test fixture):
    /// blank ids dropped, sorted by `Sort` (ties by id), looked up by
    /// trimmed id.
    static void Set(List<PrestigeRankDto>? ranks)
    {
        // Ids that are blank or only whitespace are dropped before sorting.
        _all = (ranks ?? [])
            .Where(r => !string.IsNullOrWhiteSpace(r.Id))
            .OrderBy(r => r.Sort)
            .ThenBy(r => r.Id, StringComparer.Ordinal)
            .ToList();
        _byId = new Dictionary<string, PrestigeRankDto>(StringComparer.Ordinal);
        foreach (var rank in _all)
        {
            // Lookup uses the trimmed id. When two trimmed ids collide, the one earlier in display
            // order wins.
            _byId.TryAdd(rank.Id.Trim(), rank);
        }
    }
    /// <summary>
    /// Only _all is cleared. The next Load rebuilds both, because Set replaces _byId as well.
    /// </summary>
    public static void Reload() => _all = null;

    /// Replace the catalog (tests and the admin PMAP push through the
    /// client payload).
    public static void Override(IEnumerable<PrestigeRankDto> ranks) => Set(ranks.ToList());

    /// Every ranking in display order (client: the picker list and the
    /// showroom page set; admin: save regeneration).
    public static IReadOnlyList<PrestigeRankDto> All { get { Load(); return _all!; } }

    /// Exact id, trimmed.  Null for a missing or blank id.
    public static PrestigeRankDto? Find(string? id)
    {
        Load();
        // Trims before lookup, so " a " finds "a". An id of only whitespace trims to empty and
        // finds nothing unless an empty key exists, which Set never adds.
        return string.IsNullOrEmpty(id) || !_byId!.TryGetValue(id.Trim(), out var rank)
            ? null
            : rank;
    }

    /// True when the ranking is known and admin-enabled.
    public static bool IsReleased(string? id) => Find(id) is { Enabled: true };

    /// The ranking's prestige level: its character tier.
    /// Defaults to copper for an unrecognized string.
    public static PrestigeTier TierOf(PrestigeRankDto? rank) =>
        DataFiles.ParseEnum(rank?.Tier, PrestigeTier.Copper);

    /// The ranking's own translated name: the caller's language
    /// first, then English, then German - null when the catalog row has no
    /// usable name.
    public static string? NameFromData(PrestigeRankDto? rank, string language)
    {
        if (rank == null)
        {
            return null;
        }

        // Languages are tried in order: the caller's, then English, then German. Entries with
        // blank text are skipped, and an empty language is passed over.
        foreach (var code in new[] { language, "en", "de" })
        {
            if (string.IsNullOrEmpty(code))
            {
                continue;
            }

            var name = rank.Names.FirstOrDefault(n =>
                string.Equals(n.Lang, code, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(n.Text));
            if (name != null)
            {
                return name.Text.Trim();
            }
        }

        return null;
    }
}

/// Prestige ranking show/grant logic on the shared live
/// `CharacterStats`, so the headless parity runner drives the same rulings
/// the server applies.
public static class PrestigeRankRules
{
    /// The ranking id is unknown to the catalog.
    public const string CodeUnknown = "prestige_unknown";

    /// The character does not own the ranking yet.
    public const string CodeNotOwned = "prestige_not_owned";

    /// A prestige switch is already in flight for that character.
    public const string CodeBusy = "prestige_busy";

    /// Unlock-rank handoff: refuse unknown and disabled
    /// ids, otherwise mark the rank owned through the character's stats.
    public static PrestigeGrantResult Grant(CharacterStats stats, string? rankId)
    {
        var rank = PrestigeRanks.Find(rankId);
        if (rank == null)
        {
            return PrestigeGrantResult.Unknown;
        }

        if (!rank.Enabled)
        {
            return PrestigeGrantResult.NotReleased;
        }

        // Stores the trimmed id, the same form Find looks up. When AddPrestigeRank returns false,
        // the character owns the rank already.
        return stats.AddPrestigeRank(rank.Id.Trim())
            ? PrestigeGrantResult.Ok
            : PrestigeGrantResult.AlreadyHas;
    }

    /// Shows the ranking; null on success, the not-owned code otherwise.
    public static string? Select(CharacterStats stats, string? rankId) =>
        stats.ShowPrestigeRank(rankId) ? null : CodeNotOwned;
}
