/*
 * Holds a player's active skill buffs and monster statuses as mutable lists. BuffRules adds buffs,
 * counts down their Seconds and removes expired ones, while Apply keeps at most one status per
 * kind by merging new applications. Clear resets both lists and the stun immunity.
 */
namespace Obverio.Shared;

/// <summary>Ein eingeschalteter Skill-Buff mit Restzeit.</summary>
public sealed class ActiveBuff
{
    public string Skill { get; init; } = "";
    public BuffKind Kind { get; init; }
    public float Amount { get; init; }
    /// <summary>
    /// Settable because BuffRules.Tick subtracts elapsed time and removes the buff at zero or
    /// below.
    /// </summary>
    public float Seconds { get; set; }
    public SkillBuffValues Values { get; init; }
}

/// <summary>Ein laufender Monster-Status am Spieler.</summary>
public sealed class ActiveStatus
{
    public MonsterStatus Status { get; init; }
    public float Seconds { get; set; }
    public float DamagePerSecond { get; set; }
    /// <summary>Quelle des Status.</summary>
    public int Source { get; set; }
    public float Carry { get; set; }
}

/// <summary>Laufende Buffs und Status eines Spielers. Leer = keine.</summary>
public sealed class PlayerEffects
{
    public List<ActiveBuff> Buffs { get; } = new();
    public List<ActiveStatus> Statuses { get; } = new();
    public float StunImmunity { get; set; }

    public bool HasBuff(BuffKind kind) => Buffs.Any(buff => buff.Kind == kind);
    public bool Has(MonsterStatus status) => Statuses.Any(s => s.Status == status);
    public bool IsStunned => Has(MonsterStatus.Stun);
    public bool IsSlowed => Has(MonsterStatus.Slow);
    /// <summary>
    /// Stun immunity is not considered here, only the two lists.
    /// </summary>
    public bool IsEmpty => Buffs.Count == 0 && Statuses.Count == 0;

    public void Clear()
    {
        Buffs.Clear();
        Statuses.Clear();
        StunImmunity = 0;
    }

    /// <summary>Entfernt die Status einer Quelle; source 0 = alle. True, wenn etwas entfernt wurde.</summary>
    public bool ClearStatuses(int source = 0)
        => Statuses.RemoveAll(s => source == 0 || s.Source == source) > 0;

    /// <summary>Setzt einen Status oder verstaerkt den vorhandenen gleicher Art.</summary>
    public void Apply(MonsterStatus status, float seconds, float damagePerSecond, int source)
    {
        // Only the first status of the same kind is looked at, since Apply never adds a second
        // one.
        var current = Statuses.Find(s => s.Status == status);
        if (current == null)
            Statuses.Add(new ActiveStatus { Status = status, Seconds = seconds, DamagePerSecond = damagePerSecond, Source = source });
        else if (seconds >= current.Seconds || damagePerSecond > current.DamagePerSecond)
        {
            // Duration and damage each keep the larger value: 3 s at 10 dps merged with 5 s at 4
            // dps gives 5 s at 10 dps; 2 s at 4 dps changes nothing.
            current.Seconds = Math.Max(current.Seconds, seconds);
            current.DamagePerSecond = Math.Max(current.DamagePerSecond, damagePerSecond);
            // The source switches to the newer caster whenever the status is refreshed.
            current.Source = source;
        }
    }
}
