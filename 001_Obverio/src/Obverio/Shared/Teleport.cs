namespace Obverio.Shared;

/// Wynik dopasowania mapy docelowej.
public enum PortMapResult { None, Map, Ambiguous, OtherKingdom, Blocked }

/// Wynik sprawdzenia teleportu.
public enum TeleportCheck { Ok, Closed, NoGold }
