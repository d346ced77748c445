namespace Obverio;

/// <summary>Die Regeln zur Komet-Challenge — Gruppenstaffelung, Anteile und Regeneration —
/// als reine, testbare Rechnungen.</summary>
public static class CometRules
{
    /// <summary>Die Standard-Staffelung: wie viele Gruppen jeder Ruf bringt.</summary>
    public const string DefaultWaveGroups = "1,1,2,2,2,2,3,3,3,3";

    /// <summary>Obergrenze der Gruppen je Ruf.</summary>
    public const int MaxGroupsPerCall = 10;

    /// <summary>Wie viele Gruppen Ruf Nummer <paramref name="call"/> bringt. Über das Ende der
    /// Staffelung hinaus gilt ihr letzter Wert; ohne gültige Zahl ist es eine Gruppe.</summary>
    public static int GroupsFor(string text, int call)
    {
        // Call numbers start at 1, so a call of 0 or below brings no groups.
        if (call < 1) return 0;

        // Commas, semicolons, spaces and slashes all separate values. Parts that are not numbers
        // or are negative are dropped, so "1,,x,2" reads as 1 and 2.
        int[] values = (text ?? "").Split(',', ';', ' ', '/')
            .Select(part => int.TryParse(part.Trim(), out int n) ? n : -1)
            .Where(n => n >= 0).ToArray();
        // Text with no usable number still brings one group per call.
        if (values.Length == 0) return 1;

        // Calls past the end reuse the last value. With the default list, call 12 gets index 9,
        // which is 3. Values are clamped to 0..MaxGroupsPerCall.
        return Math.Clamp(values[Math.Min(call, values.Length) - 1], 0, MaxGroupsPerCall);
    }

    /// <summary>Ob jede Zahl der Staffelung zwischen 0 und <see cref="MaxGroupsPerCall"/> liegt.</summary>
    public static bool ValidGroups(string text)
    {
        string[] parts = (text ?? "").Split(',');
        // Only commas separate values here, and every part must be a number in range. An empty
        // text gives one empty part, so it is rejected.
        return parts.Length > 0 && parts.All(part => int.TryParse(part.Trim(), out int n)
            && n is >= 0 and <= MaxGroupsPerCall);
    }

    /// <summary>Der Anteil eines Helden an der Beute — 1 innerhalb von `lootFullLevels` Stufen,
    /// darüber sinkt er.</summary>
    public static float LootFactor(int heroLevel, int cometLevel)
    {
        CometSettingsDto settings = CometData.Settings;
        // A negative lootFullLevels setting counts as 0.
        int levels = heroLevel - cometLevel - Math.Max(0, settings.LootFullLevels);
        if (levels <= 0) return 1f;

        // Example: lootFullLevels 5, 10 percent per level, hero 20, comet 10. That leaves 5 levels
        // over, so the factor is 1 - 0.5 = 0.5. It never drops below 0.
        return Math.Clamp(1f - levels * Math.Max(0f, settings.LootDropPercentPerLevel) / 100f, 0f, 1f);
    }

    /// <summary>Regeneriert den Kometen, sobald er eine Weile nicht getroffen wurde.</summary>
    public static void Regen(CometInstance comet, float dt)
    {
        if (!comet.Alive) return;

        CometSettingsDto settings = CometData.Settings;

        // The time since the last hit keeps counting while regeneration is held back, so the delay
        // runs out on its own.
        comet.SinceHit += dt;
        if (comet.Hp >= comet.Info.MaxHp || comet.SinceHit < Math.Max(0f, settings.RegenDelaySeconds)
            || settings.RegenPercentPerSecond <= 0f)
        {
            // Dropping the leftover fraction means a new regeneration phase always starts from
            // whole hitpoints.
            comet.RegenCarry = 0f;
            return;
        }

        // Fractions carry over between ticks. With MaxHp 1000, 0.5 percent per second and dt 0.1,
        // each tick adds 0.5, so one hitpoint lands every second tick.
        comet.RegenCarry += comet.Info.MaxHp * settings.RegenPercentPerSecond / 100f * dt;
        int whole = (int)comet.RegenCarry;
        if (whole > 0)
        {
            comet.RegenCarry -= whole;
            // Hp never rises above MaxHp.
            comet.Hp = Math.Min(comet.Info.MaxHp, comet.Hp + whole);
        }
    }

    /// <summary>Auto-Anteil: so viele Hitpoints, wie der Referenzheld der Stufe in
    /// `autoLifeSeconds` Sekunden austeilt.</summary>
    public static int AutoHp(int level, int defense)
    {
        // At least one second is used, so a zero or negative setting cannot make the share vanish.
        float seconds = Math.Max(1f, CometData.Settings.AutoLifeSeconds);
        // The result is at least 1 hitpoint.
        return Math.Max(1, (int)Math.Round(ReferenceDps(level, defense) * seconds));
    }

    /// <summary>Der durchschnittliche Schaden pro Sekunde des Referenzhelden dieser Stufe
    /// gegen die gegebene Abwehr.</summary>
    public static double ReferenceDps(int level, int defense)
    {
        CharacterSheet hero = ReferenceHero(level);
        CharacterStats stats = hero.Stats;

        WeaponKind weapon = CombatRules.WeaponKindOf(hero.Equipment);

        int attack = CombatRules.EffectiveAttack(stats, hero.Class, weapon, false);
        float interval = CombatRules.AttackInterval(hero.Class,
            hero.Equipment.BonusTotal("attack_speed"),
            CombatRules.IsTwoHanded(hero.Equipment), weapon);

        double crit = Math.Clamp(stats.CritChance / 100.0, 0.0, 1.0);

        // Über die ganze Streuung einmal durchrechnen — und nicht nur auf den Mittelwert 1.0.
        const int steps = 41;
        double total = 0;
        for (int step = 0; step < steps; step++)
        {
            // This steps the variance from 0.8 to 1.2 in 0.01 increments. Step 0 gives 0.8, step
            // 20 gives 1.0 and step 40 gives 1.2.
            float variance = 0.8f + (1.2f - 0.8f) * step / (steps - 1);

            // A hit always deals at least 1 before defense.
            int hit = Math.Max(1, (int)MathF.Round(attack * variance));
            // A critical hit is 1.5 times the rounded normal hit.
            int critHit = (int)MathF.Round(hit * 1.5f);

            total += (1.0 - crit) * MonsterRank.AfterDefense(hit, defense)
                   + crit * MonsterRank.AfterDefense(critHit, defense);
        }

        // The interval is floored at 0.1 seconds, so a tiny or zero interval cannot blow up the
        // result.
        return (total / steps) / Math.Max(0.1f, interval);
    }

    /// <summary>Eine leichtgewichtige Referenz-Heldin — nur um ihren Schaden zu ermitteln.</summary>
    public static CharacterSheet ReferenceHero(int level)
    {
        CharacterSheet hero = CharacterSheet.CreateNew("Referenz", ClassId.Warrior, KingdomId.Yellow);
        // Auf die Stufe bringen, alle Punkte in Stärke, dazu die beste Einhandwaffe der Stufe.
        int guard = 0;
        while (hero.Stats.Level < level && guard++ < 1000) hero.Stats.AddExp(hero.Stats.ExpToNext);

        guard = 0;
        // Stops when no points remain, when spending fails, or after 10,000 tries.
        while (hero.Stats.StatPoints > 0 && guard++ < 10_000 && hero.Stats.SpendStatPoint(StatAttribute.Strength)) { }

        ItemInfo? best = ItemDatabase.All
            .Where(i => i.Slot == ItemSlot.Weapon && i.Class == ClassId.Warrior
                && i.Kind == WeaponKind.OneHand && i.MinLevel <= Math.Max(1, level))
            .OrderByDescending(i => i.Attack).ThenBy(i => i.Id, StringComparer.Ordinal).FirstOrDefault();

        // If no weapon qualifies, the hero stays unarmed.
        if (best != null) hero.Equipment.Set(ItemSlot.Weapon, best.Id);
        return hero;
    }
}
