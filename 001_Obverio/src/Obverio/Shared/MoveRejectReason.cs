namespace Obverio.Shared;

/// Powód odrzucenia ruchu.
public enum MoveRejectReason { Speed, Outside, Blocked }
