using System.Collections.Concurrent;

namespace Obverio.Shared;

/// <summary>
/// The pure half of account deletion. Every safety check is in here as a plain function
/// over plain facts; the caller supplies the facts and does the I/O.
/// </summary>
public record AccountDeleteFacts(bool IsStaff, bool Banned, bool CharacterInGuild,
                                 int PendingWrenchCredits, int OpenShopPurchases);

/// <summary>
/// Error codes are stable strings the caller can pass on; Blocker returns at most one of them.
/// </summary>
public static class AccountDeleteRules
{
    public const string ErrStaff = "staff_account", ErrBanned = "banned", ErrGuild = "in_guild",
        ErrWrenches = "wrench_pending", ErrShop = "shop_pending", ErrConfirm = "confirm_mismatch";

    /// <summary>Days between the deletion request and the purge. An hour is too short to
    /// undo a real mistake; a month leaves the ghost character exploitable for far too
    /// long.</summary>
    public const int GraceDays = 7;

    /// Why this account may NOT be deleted. Null when nothing blocks it. Wrench credits and
    /// shop purchases block it too: paid items, and currency that would otherwise just vanish.
    public static string? Blocker(AccountDeleteFacts f)
    {
        // Checks run in a fixed order and only the first hit is reported, so a staff account that
        // is also banned reports staff_account.
        if (f.IsStaff)              return ErrStaff;
        if (f.Banned)               return ErrBanned;
        if (f.CharacterInGuild)     return ErrGuild;
        // Only a positive count blocks; zero or a negative count lets deletion proceed.
        if (f.PendingWrenchCredits > 0) return ErrWrenches;
        if (f.OpenShopPurchases > 0)    return ErrShop;
        return null;
    }

    /// <summary>
    /// Example: a request at noon on day 1 becomes due at noon on day 8; no time-zone conversion is
    /// done, so both times must already be UTC.
    /// </summary>
    public static DateTime DueAt(DateTime requestedUtc) => requestedUtc.AddDays(GraceDays);
    /// <summary>
    /// A null request is never due, and the due instant itself counts as due.
    /// </summary>
    public static bool IsDue(DateTime? requestedUtc, DateTime nowUtc)
        => requestedUtc is { } r && nowUtc >= DueAt(r);

    /// <summary>The player must type their own account name to confirm. Case and outer
    /// whitespace forgiven — this is not a security boundary (the account and its session
    /// are), it stops a one-click deletion from a stray button press or a replayed request.</summary>
    public static bool ConfirmationMatches(string accountName, string typed)
        => !string.IsNullOrWhiteSpace(accountName)
           && string.Equals(accountName.Trim(), (typed ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
}
