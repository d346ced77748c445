namespace Obverio.Shared;

/// Faza pojedynku.
public enum DuelPhase { Request, Countdown, Fight }

/// Relacja dwóch graczy względem pojedynku.
public enum DuelRelation { None, Fighting, Countdown, Other }
