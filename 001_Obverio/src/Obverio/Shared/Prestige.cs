namespace Obverio.Shared;

/// Próg prestiżu.
public enum PrestigeTier { Copper, Silver, Gold, Platinum }

/// Wynik odbioru nagrody prestiżu.
public enum PrestigeResult { Ok, Off, Unknown, WrongClass, NotDone, AlreadyClaimed, BagFull, Disabled }

/// Wynik przyznania prestiżu.
public enum PrestigeGrantResult { Ok, AlreadyHas, Unknown, NotReleased }
