namespace Obverio.Shared;

public sealed class ServerMonster
{
    public int Id { get; init; }
    public MonsterBrain Brain { get; init; } = null!;
    public int TargetPlayer { get; set; }
    public int TargetPioneer { get; set; }
    /// <summary>
    /// Never below 0.5: a height of 1 gives 0.5, a height of 4 gives 1.2.
    /// </summary>
    public float HitRadius => Math.Max(0.5f, Brain.Info.Height * 0.3f);
    public DamageLedger Damage { get; } = new();
    public int PackId { get; init; }
    // A summoned monster and how long it has been around.
    public bool Summoned { get; init; }
    public float SummonedAge { get; set; }
    public float DeadFor { get; set; }
    // The monster this one escorts.
    public ServerMonster? EscortOf { get; set; }
    // The slam attack's cooldown and its remaining telegraph.
    public float SlamCooldown { get; set; }
    public float SlamLeft { get; set; }
}
