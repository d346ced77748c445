/// <summary>
/// Positional records for a grid room and the corridor between two rooms.
/// </summary>
public readonly record struct DungeonRoom(int Col, int Row, float X, float Z, float Half, bool Boss);

public readonly record struct DungeonCorridor(int FromRoom, int ToRoom, float MinX, float MinZ, float MaxX, float MaxZ);
