namespace Obverio.Shared;

/// <summary>
/// One swing resolved between two players. Crit only applies on connecting hits.
/// <c>Reflected</c> means a melee hit was thrown back at the attacker; <c>Damage</c> then holds
/// the full blow. <c>SpLost</c> is the damage taken out of the defender's SP instead of HP;
/// <c>Damage</c> is what is left for HP after that.
/// </summary>
public readonly record struct PvpHitResult(int Damage, bool Crit, bool Dodged, bool Blocked, bool Reflected = false,
    int SpLost = 0);
