using System;

namespace Obverio.Shared.Combat;

/// <summary>
/// Rang aller Monster: ein Rang zwischen 1 und 6 bestimmt, wie stark sie sind.
/// Der Stufenfaktor (<see cref="Monster.MonsterInfo.MonsterFactor"/>) bleibt unverändert.
/// </summary>
public static class MonsterRank
{
    /// <summary>Niedrigster Rang (×1,00).</summary>
    public const int Min = 1;

    /// <summary>Höchster Rang, den man aufsteigen kann.</summary>
    public const int Max = 6;

    /// <summary>Rang des Bosses.</summary>
    public const int Boss = 6;

    /// <summary>Auf den erlaubten Bereich begrenzen.</summary>
    public static int Clamp(int rank) => Math.Clamp(rank, Min, Max);

    /// <summary>Lebensfaktor des Rangs: +<see cref="CombatConfig.RankHpShare"/> je Stufe.</summary>
    public static float HpFactor(int rank)
        => 1f + CombatConfig.RankHpShare * (Clamp(rank) - Min);

    /// <summary>Angriffsfaktor des Rangs: +<see cref="CombatConfig.RankAttackShare"/> je Stufe.</summary>
    public static float AttackFactor(int rank)
        => 1f + CombatConfig.RankAttackShare * (Clamp(rank) - Min);

    /// <summary>Leben des Monsters auf diesem Rang — nie weniger als 1.</summary>
    public static int Hp(int baseHp, int rank)
        => Math.Max(1, (int)MathF.Round(Math.Max(1, baseHp) * HpFactor(rank)));

    /// <summary>Angriff des Monsters auf diesem Rang — nie weniger als 0.</summary>
    public static int Attack(int baseAttack, int rank)
        => Math.Max(0, (int)MathF.Round(Math.Max(0, baseAttack) * AttackFactor(rank)));

    /// <summary>
    /// Abwehr, die ein höher rangiges Monster dem Schaden nimmt: je Rangstufe und
    /// Monsterstufe <see cref="CombatConfig.RankDefensePerLevel"/> Punkte.
    /// </summary>
    public static int Defense(int level, int rank)
        => Math.Max(0, (int)MathF.Round(Math.Max(1, level) * CombatConfig.RankDefensePerLevel * (Clamp(rank) - Min)));

    /// <summary>
    /// Schaden nach Abwehr: <paramref name="damage"/> minus
    /// <paramref name="defense"/>, aber mindestens 1.
    /// </summary>
    public static int AfterDefense(int damage, int defense)
        => Math.Max(1, damage - Math.Max(0, defense));
}
