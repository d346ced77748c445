namespace Obverio.Shared;

/// <summary>Set/clear a member's leadership role.</summary>
public sealed class LeadRoleMsg : ClientMsg
{
    /// <summary>
    /// An empty Role stands for clearing the role.
    /// </summary>
    public int MemberId { get; set; }
    public string Role { get; set; } = "";
}

/// <summary>Own leadership read.</summary>
public sealed class LeadReadMsg : ServerMsg
{
    /// <summary>
    /// Left counts the reads still allowed before WaitSeconds applies.
    /// </summary>
    public int Left { get; set; }
    public long WaitSeconds { get; set; }   // time until another read is allowed
    public string Code { get; set; } = "";
    public int Rank { get; set; }
}

/// <summary>Leadership bonus values as sent over the wire.</summary>
public sealed class LeadBonusMsg : ServerMsg
{
    public float Attack { get; set; }
    public float MaxHp { get; set; }
    public float AttackSpeed { get; set; }
    public float Defense { get; set; }
    public float SkillSeconds { get; set; }
    public float HealChance { get; set; }

    /// <summary>
    /// Arguments go to the constructor by position, so their order must follow its parameters.
    /// </summary>
    public LeadershipBonus ToBonus() =>
        new LeadershipBonus(Attack, MaxHp, AttackSpeed, Defense, SkillSeconds, HealChance);

    /// <summary>
    /// Copies each field one to one, so a round trip through ToBonus keeps all six values.
    /// </summary>
    public static LeadBonusMsg From(LeadershipBonus b) => new LeadBonusMsg
    {
        Attack = b.Attack,
        MaxHp = b.MaxHp,
        AttackSpeed = b.AttackSpeed,
        Defense = b.Defense,
        SkillSeconds = b.SkillSeconds,
        HealChance = b.HealChance,
    };
}

/// <summary>Guild bank UI close.</summary>
public sealed class GuildBankCloseMsg : ClientMsg { }

/// <summary>Client → server.</summary>
public sealed class DropItemMsg : ClientMsg { public int Index { get; set; } }
