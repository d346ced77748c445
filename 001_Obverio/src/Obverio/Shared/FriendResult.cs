namespace Obverio.Shared;

/// Wynik operacji na liście znajomych.
public enum FriendResult
{
    /// <summary>
    /// Outcomes of friend-list operations.
    /// </summary>
    Sent, Added, Removed, Declined, NotOnline, Self, Already, Pending,
    Full, TheirFull, Busy, Rate, YouBlocked, Invalid, NotFound,
}
