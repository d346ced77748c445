namespace Obverio.Shared;

/// Wynik przywołania wierzchowca.
public enum MountCallResult { Come, Failed, NoGold, NoMount }

/// Wynik operacji na wierzchowcu.
public enum MountResult { Ok, NotAMount, AlreadyUnlocked, NotUnlocked, NoTime, NotFull, NoRoom }
