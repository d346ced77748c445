using System.Collections.Generic;
using System.Linq;

namespace ObverioServer.Shared;

/// <summary>One guild skill: what it boosts, by how much per point, and what a use costs.</summary>
public sealed class GuildSkillDef
{
    public string Id { get; set; } = "";
    public string NameKey { get; set; } = "";
    /// <summary>Translation key of the effect text; it takes the bonus percent as {0}.</summary>
    public string EffectKey { get; set; } = "";
    /// <summary>Attack/Defense/Intelligence/MaxHp/MoveSpeed (see <see cref="GuildWarBuffs"/>).</summary>
    public string BonusKind { get; set; } = "";
    public double PercentPerPoint { get; set; }
    public int DurationSeconds { get; set; }
    public int ManaCost { get; set; }
    public int CooldownSeconds { get; set; }
}

/// <summary>
/// The guild_skills.json file: guild levels, points, mana and the skills.
/// </summary>
public sealed class GuildSkillFile
{
    public int MaxLevel { get; set; } = 20;
    /// <summary>Bank gold per level reached: reaching level 3 costs three times this.</summary>
    public long LevelCost { get; set; } = 1_000_000;
    public int MaxPointsPerSkill { get; set; } = 10;
    public long GoldPerMana { get; set; } = 10;
    public long ManaMax { get; set; } = 1000;
    public List<GuildSkillDef> Skills { get; set; } = new();
}

public static class GuildSkillConfig
{
    private static GuildSkillFile? _data;
    private static GuildSkillFile Data => _data ??= DataFiles.Read<GuildSkillFile>("guild_skills.json");

    public static int MaxLevel => Data.MaxLevel;
    public static long LevelCost(int level) => Data.LevelCost * level;
    public static int MaxPointsPerSkill => Data.MaxPointsPerSkill;
    public static long GoldPerMana => Data.GoldPerMana;
    public static long ManaMax => Data.ManaMax;
    public static IReadOnlyList<GuildSkillDef> Skills => Data.Skills;
    /// <summary>Ids match exactly, case included; null for an unknown id.</summary>
    public static GuildSkillDef? Find(string skillId) => Data.Skills.FirstOrDefault(skill => skill.Id == skillId);
}
