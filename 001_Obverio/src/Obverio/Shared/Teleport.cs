namespace Obverio.Shared;

/// Wynik sprawdzenia teleportu.
public enum TeleportCheck { Ok, Closed, NoGold }
