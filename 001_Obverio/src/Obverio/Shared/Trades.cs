namespace Obverio.Shared;

/// Wynik użycia kuli przemiany.
public enum TransformResult { Ok, NotOrb, UnknownMonster, LevelTooHigh, AlreadyActive }

/// Wynik czytania księgi przemiany.
public enum TransformReadResult
{
    /// <summary>
    /// The first three are outcomes of a read; the rest say why the book could not be read.
    /// </summary>
    Advanced, Progress, Failed,
    NotBook, WrongBook, MaxRank, Waiting, NoExp,
}

/// Wynik zatwierdzenia wymiany między dwoma graczami.
public enum TradeCommitResult { Ok, Changed, NoGold, GoldCap, FullA, FullB }
