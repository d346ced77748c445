namespace Obverio.Shared;

/// <summary>One authored spot: a standing point, a trigger radius, and its kind.</summary>
public readonly record struct AdventureSpot(float X, float Z, float Radius, string Kind);
/// <summary>
/// A portal spot has only a position; unlike AdventureSpot it has no radius or kind.
/// </summary>
public readonly record struct AdventurePortalSpot(float X, float Z);
