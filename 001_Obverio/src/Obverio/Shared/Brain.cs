using System.Numerics;

namespace Obverio.Shared;

/// Status nakładany przez potwora.
public enum MonsterStatus { Stun, Slow, Poison, Bleed }

/// Wynik ticka mózgu potwora.
public struct BrainTick
{
    /// <summary>
    /// Fields are all zero or false by default, meaning nothing happened in the tick.
    /// </summary>
    public bool Attacked;
    public int AttackDamage;
    public int StatusDamage;

    public bool StatusIsBleed;
    public bool StatusKilled;
    public bool Respawned;
}
