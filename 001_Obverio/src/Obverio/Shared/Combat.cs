using System.Text.Json.Serialization;

namespace Obverio.Shared;

/// <summary>Ergebnis eines Schlags: Schaden und ob er kritisch war.</summary>
public readonly record struct HitResult(int Damage, bool Crit);

/// <summary>
/// Seconds is the duration and DamagePerSecond the damage dealt each second while the status lasts.
/// </summary>
public readonly record struct StatusEffect(MonsterStatus Status, float Seconds, float DamagePerSecond);
