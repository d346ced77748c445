namespace ObverioShared;

/// <summary>One quick entry: a kind paired with an id.</summary>
public record QuickEntry(QuickKind Kind, string Id);
