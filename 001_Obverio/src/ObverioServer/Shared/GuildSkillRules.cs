using System;
using System.Collections.Generic;

namespace ObverioServer.Shared;

/// <summary>
/// Pure rules of guild skills — without I/O, so they're unit-testable. The server works on top
/// of it: it knows the bank and the players, and writes down events.
/// </summary>
public static class GuildSkillRules
{
    /// <summary>Raise the guild skill level by 1, paid from the guild bank.</summary>
    public static GuildSkillResult LevelUp(GuildSkillState state, GuildBankData bank, out long cost)
    {
        cost = 0;
        // At the maximum level no cost is computed, so cost stays 0 on this result.
        if (state.Level >= GuildSkillConfig.MaxLevel) return GuildSkillResult.MaxLevel;
        // The price is that of the level being reached, not the current one.
        cost = GuildSkillConfig.LevelCost(state.Level + 1);
        // On a shortfall nothing is changed, but cost still reports the price that was asked.
        if (bank.Gold < cost) return GuildSkillResult.NoGold;
        bank.Gold -= cost;
        state.Level++;
        return GuildSkillResult.Ok;
    }

    /// <summary>Puts 1 free point into the chosen skill.</summary>
    public static GuildSkillResult SetPoint(GuildSkillState state, string skillId)
    {
        // Unknown ids are refused before the free-point check, so a bad id never reports NoPoints.
        if (GuildSkillConfig.Find(skillId) is null) return GuildSkillResult.Unknown;
        if (state.PointsFree <= 0) return GuildSkillResult.NoPoints;
        if (state.PointsOf(skillId) >= GuildSkillConfig.MaxPointsPerSkill) return GuildSkillResult.MaxPoints;
        // The counter is only raised here; how PointsFree relates to the spent points is left to
        // the state.
        state.Points[skillId] = state.PointsOf(skillId) + 1;
        return GuildSkillResult.Ok;
    }

    /// <summary>Filling the guild mana from the bank. Up to <paramref name="amount"/> of mana is
    /// filled, limited by the free room, paying the per-mana price for each unit actually filled.</summary>
    public static GuildSkillResult FillMana(GuildSkillState state, GuildBankData bank,
        long amount, out long filled, out long cost)
    {
        filled = 0;
        cost = 0;
        // Zero or negative amounts are rejected before anything is read from the state.
        if (amount <= 0) return GuildSkillResult.BadAmount;
        long room = state.ManaMax - state.Mana;
        if (room <= 0) return GuildSkillResult.ManaFull;
        // Only the free room is filled and paid for: with room 30 and amount 50, 30 is filled.
        filled = Math.Min(amount, room);
        // Cost follows the filled amount, not the requested one: 30 filled at GoldPerMana 2 costs
        // 60.
        cost = filled * GuildSkillConfig.GoldPerMana;
        if (bank.Gold < cost)
        {
            // Both outs are reset so a caller never sees a fill that did not happen; there is no
            // partial fill for the gold available.
            filled = 0;
            cost = 0;
            return GuildSkillResult.NoGold;
        }
        bank.Gold -= cost;
        state.Mana += filled;
        return GuildSkillResult.Ok;
    }

    /// <summary>Using a skill by a member: mana and cooldown.
    /// <paramref name="readyAt"/> — when the skill is ready again (Unix-sec); the caller stores it.</summary>
    public static GuildSkillResult Use(GuildSkillState state, string skillId, long now,
        IDictionary<string, long> readyAt, bool inWar = false)
    {
        // The checks run in a fixed order, so only the first failing one is reported; nothing
        // changes until all pass.
        GuildSkillDef? def = GuildSkillConfig.Find(skillId);
        if (def is null) return GuildSkillResult.Unknown;
        if (state.PointsOf(skillId) <= 0) return GuildSkillResult.NotLearned;
        if (!GuildWarState.IsActive(inWar)) return GuildSkillResult.NoWar;
        // A skill with no entry in readyAt has never been used and is ready; it is ready again
        // exactly at the stored second.
        if (readyAt.TryGetValue(skillId, out long ready) && now < ready) return GuildSkillResult.Cooldown;
        if (state.Mana < def.ManaCost) return GuildSkillResult.NoMana;
        state.Mana -= def.ManaCost;
        // Mana is spent and the cooldown set only together, after every check has passed.
        readyAt[skillId] = now + def.CooldownSeconds;
        return GuildSkillResult.Ok;
    }

    /// <summary>Guild bonus of the skill for the given points, in percent.</summary>
    public static double BonusPercent(GuildSkillDef skill, int points) =>
        skill.PercentPerPoint * points;

    /// <summary>A skill with the maximum number of points.</summary>
    public static bool IsMaster(int points) => points >= GuildSkillConfig.MaxPointsPerSkill;

    /// <summary>A translatable error key for an error code, <c>null</c> for success.</summary>
    public static string? ErrorCode(GuildSkillResult result) => result switch
    {
        GuildSkillResult.Ok => null,
        GuildSkillResult.NotInGuild => "guild_not_in",
        GuildSkillResult.NoRight => "guild_no_right",
        GuildSkillResult.NotLeader => "guild_not_leader",
        GuildSkillResult.Far => "guild_not_at_guard",
        GuildSkillResult.MaxLevel => "guild_skill_max_level",
        GuildSkillResult.NoGold => "guild_skill_no_gold",
        GuildSkillResult.NoPoints => "guild_skill_no_points",
        GuildSkillResult.MaxPoints => "guild_skill_max_points",
        GuildSkillResult.Unknown => "guild_skill_unknown",
        GuildSkillResult.ManaFull => "guild_skill_mana_full",
        GuildSkillResult.BadAmount => "guild_skill_bad_amount",
        GuildSkillResult.NoMana => "guild_skill_no_mana",
        GuildSkillResult.Cooldown => "guild_skill_cooldown",
        GuildSkillResult.NoWar => "guild_skill_no_war",
        _ => "guild_skill_not_learned",
    };
}
