namespace Obverio.Shared;

/// Tryb zachowania pioniera.
public enum PioneerMode { Idle, Walk, Run, Attack, Horn }
