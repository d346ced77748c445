namespace Obverio.Shared;

/// <summary>
/// Wynik czytania księgi zawodu.
/// </summary>
public enum ProfessionReadResult
{
    /// <summary>
    /// Same ordering as the other book-read results.
    /// </summary>
    Advanced, Progress, Failed,
    NotBook, WrongBook, MaxRank, Waiting, NoExp,
}
