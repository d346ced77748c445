namespace Obverio.Shared;

/// Kształt przeszkody na arenie.
public enum ArenaShape
{
    /// <summary>
    /// Obstacle kinds that may be placed on an arena.
    /// </summary>
    Pillar, Tree, Rock, Wall, Lava,
}
