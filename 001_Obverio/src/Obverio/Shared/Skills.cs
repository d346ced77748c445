namespace Obverio.Shared;

/// Wartość umiejętności zależna od rangi.
public enum SkillRankValue
{
    /// <summary>
    /// Values that scale with skill rank.
    /// </summary>
    Attack, Defense, AttackSpeed, MoveSpeed, Vulnerability, StunChance, Seconds, Cooldown, SpCost,
}

/// Kształt obszaru umiejętności.
public enum SkillShape { Circle, Line, Cone, Buff }
