using Godot;

/// <summary>Portal mit Position und Ziel (Level, Portal und optional Koenigreich).</summary>
public sealed record PortalInfo(Vector2 Position, int TargetLevel, int TargetPortal, int TargetKingdom = -1);
