/// <summary>
/// Terrain placements for sprites: meadow, river bank or hills; Meadow is default.
/// </summary>
public enum SpritePlacement
{
    Meadow,
    RiverBank,
    Hills
}
