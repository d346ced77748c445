namespace Obverio.Shared.Items;

/// <summary>Static info about one monster kind. MaxHp and Attack are already scaled by the rank;
/// FileMaxHp and FileAttack keep the figures of the data file.</summary>
public record MonsterInfo(
    string Id, string NameKey, string ModelPath, float Height, float Speed, int Level,
    int MaxHp, int Attack, int Exp, bool Aggressive, float AggroRange, int GoldMin, int GoldMax,
    IReadOnlyList<DropEntry> Drops, Rgb? Tint, float RespawnSeconds,
    // Race the heroes' "vs_" bonuses aim at; attack type the players' "res_" bonuses resist.
    string Race = "", string AttackType = "",
    // Catalogue number of the monster (same number, same figure).
    int No = 0,
    // Reach of its hit; zero keeps the melee reach.
    float AttackRange = 0f,
    // Seconds the death burst sets a hero near it on fire; zero, and it does not burst.
    float BurnOnDeath = 0f,
    float Detail = 0f, bool Released = false, int Rank = MonsterRank.Min,
    int FileMaxHp = 0, int FileAttack = 0,
    // The slam: its range, seconds between slams, metres of knockback, damage in percent of
    // Attack and seconds of wind-up.
    float SlamRange = 0f, float SlamInterval = 0f, float SlamKnockback = 0f, int SlamDamage = 0,
    float SlamWindup = 1f)
{
    /// <summary>How far the monster hits from.</summary>
    public float Reach => AttackRange > 0f ? AttackRange : MonsterBrain.AttackRange;

    /// <summary>Whether it hits from farther than the melee reach.</summary>
    public bool IsRanged => Reach > MonsterBrain.AttackRange;

    /// <summary>The defense its rank gives it at its level.</summary>
    public int Defense => MonsterRank.Defense(Level, Rank);

    public bool IsBoss => Rank >= MonsterRank.Boss;

    public bool HasSlam => SlamRange > 0f;

    public bool BurstsOnDeath => BurnOnDeath > 0f;
}
