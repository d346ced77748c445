namespace Obverio.Shared;

/// Wynik wojny.
public enum WarOutcome { A, B, Draw, Cancelled }

/// Powód, dla którego walka między graczami jest dozwolona.
public enum PvpReason { None, Duel, Kingdom, War }

/// Rodzaj wojny.
public enum WarKind { Field, Arena, Flags, Shield, Annihilation, TimeAttack }

/// Rodzaj celu na polu wojny.
public enum WarObjectiveType { Flag, Shield, Cannon, HailCannon, Tower }

/// Faza wojny.
public enum WarPhase { Request, Announce, Join, Running }
