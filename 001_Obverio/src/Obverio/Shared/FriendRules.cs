namespace Obverio.Shared;

/// <summary>Rules for names and limits used by the friend directory: a name is lowercased and
/// trimmed to find someone, capped in length, and clean of control characters. A friendship is
/// one per unordered pair.</summary>
public static class FriendRules
{
    /// <summary>The most friends one character may have.</summary>
    public const int MaxFriends = 50;

    /// <summary>How long a friend request waits before it lapses on its own.</summary>
    public const float RequestSeconds = 60f;

    /// <summary>The most requests that may wait on one player at once.</summary>
    public const int MaxIncoming = 5;

    /// <summary>The most requests one character may send in a minute, to stop request spam at a stranger.</summary>
    public const int RatePerMinute = 6;

    /// <summary>The shortest gap between two requests to the same person, again against spam.</summary>
    public const int RepeatSeconds = 30;

    /// <summary>The longest name accepted on a directory lookup.</summary>
    public const int MaxNameLength = 32;

    /// <summary>
    /// Names are matched trimmed and lowercased with the invariant culture, so "  Ann" and "ann"
    /// are one person.
    /// </summary>
    public static string Key(string name) => (name ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// Length is measured after trimming, so surrounding spaces do not count toward MaxNameLength.
    /// </summary>
    public static bool ValidName(string name)
    {
        var trimmed = (name ?? "").Trim();
        if (trimmed.Length == 0 || trimmed.Length > MaxNameLength) return false;
        foreach (var c in trimmed) if (char.IsControl(c)) return false;
        return true;
    }

    /// <summary>The stored order of a pair: ordinal by the people's keys, so a pair is always one
    /// dictionary key whatever order the two were added in.</summary>
    public static (string, string) Order(string first, string second) =>
        string.CompareOrdinal(first, second) <= 0 ? (first, second) : (second, first);
}

/// <summary>The wire code for each <see cref="FriendResult"/>.</summary>
public static class FriendResultCodes
{
    /// <summary>
    /// Any result not listed, including Invalid, goes out as "invalid".
    /// </summary>
    public static string Code(FriendResult result) => result switch
    {
        FriendResult.Sent => "sent",
        FriendResult.Added => "added",
        FriendResult.Removed => "removed",
        FriendResult.Declined => "declined",
        FriendResult.NotOnline => "not_online",
        FriendResult.Self => "self",
        FriendResult.Already => "already",
        FriendResult.Pending => "pending",
        FriendResult.Full => "full",
        FriendResult.TheirFull => "their_full",
        FriendResult.Busy => "busy",
        FriendResult.Rate => "rate",
        FriendResult.YouBlocked => "you_blocked",
        FriendResult.NotFound => "not_found",
        _ => "invalid",
    };
}

/// <summary>One friendship. A friend may be offline, so the names and kingdoms are kept here too.</summary>
public sealed class FriendPair
{
    public string AKey { get; set; } = "";
    public string AName { get; set; } = "";
    public KingdomId AKingdom { get; set; }
    public string BKey { get; set; } = "";
    public string BName { get; set; } = "";
    public KingdomId BKingdom { get; set; }
    public long Since { get; set; }

    /// <summary>
    /// A shallow copy is enough because every member is a string, a value or an enum.
    /// </summary>
    public FriendPair Copy() => (FriendPair)MemberwiseClone();

    /// <summary>The other side of the pair, whoever asks.</summary>
    public (string Key, string Name, KingdomId Kingdom) Other(string key) =>
        key == AKey ? (BKey, BName, BKingdom) : (AKey, AName, AKingdom);
}
