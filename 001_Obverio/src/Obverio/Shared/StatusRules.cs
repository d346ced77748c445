namespace Obverio.Shared;

/// The potion regen carried over a reconnect - the aggregate
/// personal status's duration entry is the seconds left.
public sealed class RegenSave
{
    public double HpLeft { get; set; }
    public double HpRate { get; set; }
    public double SpLeft { get; set; }
    public double SpRate { get; set; }
}

/// Potion over-time heal: rate = potionTotal / durationSec,
/// remainder carried per bar like the manaPerSec accumulator.
public sealed class PotionRegen
{
    public double HpLeft { get; private set; }
    public double HpRate { get; private set; }
    public double SpLeft { get; private set; }
    public double SpRate { get; private set; }

    double _hpCarry;
    double _spCarry;

    public bool Active => HpLeft > 0 || SpLeft > 0;

    public void Start(bool hp, int amount, int seconds)
    {
        if (amount <= 0)
        {
            return;
        }

        // Durations below 1 second count as 1, which also keeps the rate from dividing by zero.
        var s = Math.Max(1, seconds);
        if (hp)
        {
            // A second potion of the same kind adds to what is left and spreads the total over the
            // new duration. For example, 30 left plus 60 over 10 s gives a rate of 9/s.
            HpLeft += amount;
            HpRate = HpLeft / s;
        }
        else
        {
            SpLeft += amount;
            SpRate = SpLeft / s;
        }
    }

    /// Advance `dt` seconds; returns true when HP/SP visibly changed.  Only
    /// runs a bar below its max, and the pool is spent in real time.
    /// A dead hero's pool is cleared (healing a corpse is a no-op, not a
    /// carried promise); no whole HP/SP reached this tick = no update event.
    public bool Tick(CharacterStats stats, double dt)
    {
        if (!Active || dt <= 0)
        {
            return false;
        }

        if (stats.IsDead)
        {
            Clear();
            return false;
        }

        var changed = false;
        if (HpLeft > 0 && stats.Hp < stats.MaxHp)
        {
            // The Min stops the last tick from giving more than the pool holds.
            var give = Math.Min(HpLeft, HpRate * dt);
            HpLeft -= give;
            _hpCarry += give;
            // Only whole points are applied. The fraction stays in the carry, so 0.4/s heals 1
            // point every 2.5 s.
            var whole = (int)_hpCarry;
            if (whole > 0)
            {
                _hpCarry -= whole;
                stats.Heal(whole);
                changed = true;
            }
        }

        if (SpLeft > 0 && stats.Sp < stats.MaxSp)
        {
            var give = Math.Min(SpLeft, SpRate * dt);
            SpLeft -= give;
            _spCarry += give;
            var whole = (int)_spCarry;
            if (whole > 0)
            {
                _spCarry -= whole;
                stats.RestoreSp(whole);
                changed = true;
            }
        }

        // Float leftovers from the subtraction would keep Active true forever, so tiny remainders
        // are cut to zero.
        if (HpLeft <= 1e-6)
        {
            HpLeft = HpRate = 0;
        }

        if (SpLeft <= 1e-6)
        {
            SpLeft = SpRate = 0;
        }

        return changed;
    }

    public void Clear()
    {
        // The carries are reset too, so a pool that restarts does not heal a stale fraction at
        // once.
        HpLeft = HpRate = _hpCarry = 0;
        SpLeft = SpRate = _spCarry = 0;
    }

    /// Persistence snapshot; null when nothing is left.
    public RegenSave? Export()
    {
        return Active
            ? new RegenSave { HpLeft = HpLeft, HpRate = HpRate, SpLeft = SpLeft, SpRate = SpRate }
            : null;
    }

    /// Restore without replaying effects: the pool goes straight into state
    /// (no changed-UI), the whole-point carry starts fresh (a hero suspended
    /// for an hour may bank up to one immediate point per bar - fine).
    public void Import(RegenSave? saved)
    {
        // Clear comes first, so a null save leaves nothing running.
        Clear();
        if (saved == null)
        {
            return;
        }

        // Negative saved values are floored at 0, so an imported pool can never drain the bars.
        HpLeft = Math.Max(0, saved.HpLeft);
        HpRate = Math.Max(0, saved.HpRate);
        SpLeft = Math.Max(0, saved.SpLeft);
        SpRate = Math.Max(0, saved.SpRate);
    }
}
