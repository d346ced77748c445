namespace Obverio.Shared;

/// Wynik odrodzenia.
public enum RebirthResult { Ok, Disabled, TooLow, AlreadyReborn, QuestMissing, NoItem, NotReborn, NothingToRefund, Busy }
