/*
 * Decides which PvP afflictions a hit applies and counts them down over time. Roll filters the
 * candidates from CombatRules.RollHitStatuses against the target's stun immunity and capped resist
 * bonus, then gives each surviving candidate its PvP duration. Tick works on the statuses in
 * PlayerEffects: it lowers stun immunity, appends whole-number damage ticks to the caller's list,
 * and removes expired statuses.
 */
namespace ObverioShared;

/// <summary>Rules that apply PvP-only equipment afflictions.</summary>
public static class PvpStatusRules
{
    /// <summary>Resistance stat that mitigates a status application.</summary>
    public static string ResistBonus(MonsterStatus status) => status switch
    {
        MonsterStatus.Stun => "res_stun",
        MonsterStatus.Slow => "res_slow",
        MonsterStatus.Poison => "poison_resist",
        _ => "bleed_resist",
    };

    /// <summary>Duration of each PvP status.</summary>
    public static float SecondsFor(MonsterStatus status) => status switch
    {
        MonsterStatus.Stun => PvpConfig.StunSeconds,
        MonsterStatus.Slow => PvpConfig.SlowSeconds,
        MonsterStatus.Poison => PvpConfig.PoisonSeconds,
        _ => PvpConfig.BleedSeconds,
    };

    /// <summary>Rolls affliction procs on a successful PvP hit.</summary>
    public static List<StatusEffect> Roll(
        int attackerAttack, Equipment attackerEquipment, Equipment targetEquipment, PlayerEffects targetEffects, IRandom rng)
    {
        List<StatusEffect> applied = new(2);
        foreach (StatusEffect candidate in CombatRules.RollHitStatuses(
            attackerAttack,
            attackerEquipment.BonusTotal("stun_chance"),
            attackerEquipment.BonusTotal("slow_chance"),
            attackerEquipment.BonusTotal("poison_chance"),
            attackerEquipment.BonusTotal("bleed_attack"),
            rng))
        {
            // Stuns are dropped while immunity remains; Tick grants that immunity when a stun
            // expires.
            if (candidate.Status == MonsterStatus.Stun && targetEffects.StunImmunity > 0f)
                continue;
            // A successful resist roll discards the candidate, and the cap stops stacked resist
            // gear from rising above the configured ceiling.
            float resist = Math.Min(PvpConfig.StatusResistCap, targetEquipment.BonusTotal(ResistBonus(candidate.Status)));
            if (CombatRules.Chance(resist, rng))
                continue;
            // The rolled duration is replaced with the fixed PvP duration for that status.
            applied.Add(candidate with { Seconds = SecondsFor(candidate.Status) });
        }

        return applied;
    }

    /// <summary>Advances PvP status timers, appending (attacker, damage) ticks; true if set changed.</summary>
    public static bool Tick(PlayerEffects effects, float dt, List<(int Source, int Damage)> damage)
    {
        effects.StunImmunity = Math.Max(0f, effects.StunImmunity - dt);
        bool changed = false;
        // Walks backwards so RemoveAt on expired entries does not shift entries still to be
        // visited.
        for (int i = effects.Statuses.Count - 1; i >= 0; i--)
        {
            ActiveStatus status = effects.Statuses[i];
            if (status.DamagePerSecond > 0f)
            {
                // Damage is limited to the time left, so a status never charges past its expiry;
                // fractions carry over, e.g. 3 per second over 0.5s gives 1.5, emits 1 and keeps
                // 0.5.
                status.Carry += status.DamagePerSecond * Math.Min(dt, Math.Max(0f, status.Seconds));
                int amount = (int)status.Carry;
                if (amount > 0)
                {
                    status.Carry -= amount;
                    damage.Add((status.Source, amount));
                }
            }

            status.Seconds -= dt;
            if (status.Seconds <= 0f)
            {
                // Expiry of a stun starts immunity, so a chain of hits cannot stun the player
                // again straight away.
                if (status.Status == MonsterStatus.Stun)
                    effects.StunImmunity = PvpConfig.StunImmunitySeconds;
                effects.Statuses.RemoveAt(i);
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>Movement/cast speed factor from the afflictions.</summary>
    public static float SpeedFactor(PlayerEffects effects) => effects.IsSlowed ? PvpConfig.SlowFactor : 1f;
}
