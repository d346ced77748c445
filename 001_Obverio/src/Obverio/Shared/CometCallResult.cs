namespace Obverio.Shared;

/// Wynik przywołania komety.
public enum CometCallResult { Ok, NotCall, NoKind, Map, SafeZone, Wait, PlayerLimit, MapFull, NoRoom }
