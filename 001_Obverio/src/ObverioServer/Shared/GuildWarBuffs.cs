using System;
using System.Collections.Generic;
using System.Linq;

namespace ObverioServer.Shared;

/// <summary>
/// One guild-skill bonus active on a player for a limited time.
/// </summary>
public sealed class GuildSkillBuff
{
    /// <summary>Which skill gave it.</summary>
    public string Skill { get; init; } = "";

    /// <summary>What the bonus affects: Attack/Defense/Intelligence/MaxHp/MoveSpeed.</summary>
    public string Kind { get; init; } = "";

    /// <summary>Bonus in percent.</summary>
    public double Percent { get; init; }

    /// <summary>How much is left, in seconds.</summary>
    public double Seconds { get; set; }
}

/// <summary>
/// Pure rules of guild skill bonuses — without I/O, so they can be unit-tested.
/// </summary>
public static class GuildWarBuffs
{
    /// <summary>
    /// Adds the bonus of a skill for the given points. A bonus from the same skill is replaced,
    /// rather than duplicated. It lasts the skill's DurationSeconds, at least 1 second.
    /// </summary>
    public static GuildSkillBuff Add(List<GuildSkillBuff> buffs, GuildSkillDef skill, int points)
    {
        // Replacing by skill id keeps at most one bonus per skill, and reusing a skill restarts
        // its full duration.
        buffs.RemoveAll(buff => buff.Skill == skill.Id);
        var buff = new GuildSkillBuff
        {
            Skill = skill.Id,
            Kind = skill.BonusKind,
            Percent = GuildSkillRules.BonusPercent(skill, points),
            Seconds = Math.Max(1, skill.DurationSeconds),
        };
        buffs.Add(buff);
        return buff;
    }

    /// <summary>Decreases the remaining duration of all bonuses and removes the expired ones.
    /// Returns whether any bonus expired.</summary>
    public static bool Tick(List<GuildSkillBuff> buffs, double seconds)
    {
        // Empty list: nothing to expire.
        if (buffs.Count == 0) return false;
        foreach (GuildSkillBuff buff in buffs) buff.Seconds -= seconds;
        // A bonus that reaches exactly 0 counts as expired.
        return buffs.RemoveAll(buff => buff.Seconds <= 0) > 0;
    }

    /// <summary>
    /// Sets the summed attack, defense, intelligence and HP bonuses on <see cref="CharacterStats"/>.
    /// </summary>
    public static void Apply(List<GuildSkillBuff> buffs, CharacterStats stats)
    {
        // Each sum is rounded to whole percent: 2.5 rounds to 2 under banker's rounding, 3.5 to 4.
        stats.SetGuildBoosts(
            (int)Math.Round(Sum(buffs, "Attack")),
            (int)Math.Round(Sum(buffs, "Defense")),
            (int)Math.Round(Sum(buffs, "Intelligence")),
            (int)Math.Round(Sum(buffs, "MaxHp")));
    }

    /// <summary>
    /// Speed factor from the MoveSpeed bonuses; 1 without bonuses.
    /// </summary>
    public static float MoveFactor(List<GuildSkillBuff> buffs)
    {
        // 20 percent MoveSpeed in total gives a factor of 1.2; bonuses of other kinds leave it at
        // 1.
        return buffs.Count == 0 ? 1f : 1f + (float)Sum(buffs, "MoveSpeed") / 100f;
    }

    /// <summary>
    /// Kinds match exactly, case included.
    /// </summary>
    private static double Sum(List<GuildSkillBuff> buffs, string kind) =>
        buffs.Where(buff => buff.Kind == kind).Sum(buff => buff.Percent);
}
