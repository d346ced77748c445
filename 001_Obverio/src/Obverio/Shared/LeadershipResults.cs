namespace Obverio.Shared;

/// Wynik przydzielenia roli przywódczej.
public enum LeadAssignResult { Ok, Removed, NotLeader, NotMember, Self, UnknownRole, Locked, Taken, NoBranch }

/// Wynik czytania księgi przywództwa.
public enum LeadReadResult
{
    /// <summary>
    /// Same layout as the other book-read results.
    /// </summary>
    Advanced, Progress, Failed,
    NotBook, WrongBook, MaxRank, Waiting, NoExp,
}
