namespace Obverio.Shared;

/// <summary>
/// Wynik czytania księgi języka.
/// </summary>
public enum LangReadResult
{
    /// <summary>
    /// Language-book results; unlike the other book results, this list puts the outcome values
    /// after the refusals.
    /// </summary>
    NotBook, Own, MaxRank, Waiting, NoExp, Failed, Progress, Advanced,
    NeedPro, NeedRank,
}
