namespace Obverio.Shared;

/// Wynik użycia karty bestiariusza.
public enum BestiaryResult
{
    /// <summary>
    /// Possible outcomes of using a bestiary card.
    /// </summary>
    Ok, Off, NotACard, UnknownMonster, RankTooHigh, NotUnlocked, UsedUp, Busy,
}
