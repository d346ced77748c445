namespace Obverio.Shared;

/// <summary>Skill-Buffs: Einschalten, Summen der Beitraege und Zeitablauf.</summary>
public static class BuffRules
{
    public static bool IsBuffSkill(SkillInfo? skill) => skill != null && skill.Shape == SkillShape.Buff && skill.Buff != BuffKind.None;

    /// <summary>Schaltet einen Buff ein. Fehlertext bei Regelverletzung, sonst null.</summary>
    public static string? Start(PlayerEffects effects, SkillInfo skill, int level, float leadSkillSeconds)
    {
        if (!IsBuffSkill(skill)) return "buff_none";
        // Only one buff of each kind can run at a time; a second start is refused rather than
        // refreshed.
        if (effects.HasBuff(skill.Buff)) return "buff_active";
        effects.Buffs.Add(new ActiveBuff
        {
            Skill = skill.Id,
            Kind = skill.Buff,
            Amount = skill.BuffAt(level),
            Values = skill.BuffValuesAt(level),
            Seconds = Math.Max(1f, skill.BuffSecondsAt(level) + Math.Max(0f, leadSkillSeconds))
        });
        return null;
    }

    /// <summary>Summierte Werte aller Buffs am Spieler.</summary>
    public static SkillBuffValues Values(PlayerEffects effects)
    {
        // Sums every buff regardless of kind; the totals are not capped.
        float atk = 0, def = 0, atkSpeed = 0, speed = 0, vuln = 0;
        foreach (var buff in effects.Buffs)
        {
            atk += buff.Values.AttackPoints;
            def += buff.Values.DefensePoints;
            atkSpeed += buff.Values.AttackSpeedPercent;
            speed += buff.Values.MoveSpeedPercent;
            vuln += buff.Values.VulnerabilityPercent;
        }
        return new SkillBuffValues(atk, def, atkSpeed, speed, vuln);
    }

    /// <summary>Setzt den Buff-Anteil in die Werte (ueberschreibt).</summary>
    public static void ApplyToStats(PlayerEffects effects, CharacterStats stats)
        => stats.SetSkillBuffs(Values(effects));

    /// <summary>Zaehlt die Zeit herunter; true, wenn ein Buff abgelaufen ist.</summary>
    public static bool Tick(PlayerEffects effects, float dt)
    {
        if (effects.Buffs.Count == 0) return false;
        // All buffs are counted down first, then every expired one is removed in a single pass.
        foreach (var buff in effects.Buffs) buff.Seconds -= dt;
        return effects.Buffs.RemoveAll(buff => buff.Seconds <= 0) > 0;
    }

    /// <summary>
    /// Adds Amount over the given kinds; returns 0 when there are no matching buffs.
    /// </summary>
    private static float Sum(PlayerEffects effects, params BuffKind[] kinds)
        => effects.Buffs.Where(buff => kinds.Contains(buff.Kind)).Sum(buff => buff.Amount);

    /// <summary>Zusatz der Angriffs- und Aura-Buffs.</summary>
    public static float AttackBonus(PlayerEffects effects) => Sum(effects, BuffKind.Attack, BuffKind.Aura);

    /// <summary>Zusatz der Schutzbuffs, gedeckelt.</summary>
    public static float DefenseBonus(PlayerEffects effects)
        => Math.Clamp(Sum(effects, BuffKind.Defense), 0, CombatConfig.MaxDefenseBuff);

    /// <summary>Geschwindigkeits-Faktor aus Tempo-Buffs und Bewegungstempo-Prozenten, mindestens 0.1.</summary>
    public static float SpeedFactor(PlayerEffects effects)
        => Math.Max(0.1f, 1f + Sum(effects, BuffKind.Speed) + Values(effects).MoveSpeedPercent / 100f);
}

/// <summary>Sichtbares Aussehen eines Spielers: Waffe, Ruestung, Reittier, Verwandlung.</summary>
public static class PlayerLook
{
    public static void Fill(PlayerState state, ServerPlayer player)
    {
        var equipment = player.Sheet.Equipment;
        state.Weapon = Visible(equipment.Get(ItemSlot.Weapon), info => info.Model != null);
        // Armour with a class restriction is shown only on a character of that class.
        state.Armor = Visible(equipment.Get(ItemSlot.Armor), info => info.HeroModel != null && (info.Class == null || info.Class == player.Sheet.Class));
        // An empty mount id means not riding; dead players show neither a mount nor a
        // transformation.
        state.Mount = player.RidingMount.Length > 0 && !player.Dead ? player.RidingMount : null;
        state.Transform = player.Sheet.Transform.Active && !player.Dead ? player.Sheet.Transform.Monster : null;
    }

    /// <summary>Die Id nur, wenn das Item existiert und gezeigt wird.</summary>
    private static string? Visible(string? id, Func<ItemInfo, bool> shown)
        => id == null || ItemDatabase.Get(id) is not { } info || !shown(info) ? null : id;
}
