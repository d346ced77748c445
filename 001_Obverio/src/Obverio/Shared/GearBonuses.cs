namespace Obverio.Shared;

/// <summary>
/// Reads <see cref="Equipment"/>'s aggregated upgrade bonuses into the numbers the combat
/// formulas want: the attack bonus a hero deals per monster race, and the resistance a player
/// rolls against one attack delivery type (with its 75% cap). 0% still reads as 0% whenever a
/// character hasn't enhanced anything. Bonuses that don't change combat math feed
/// <see cref="CharacterStats"/> through <see cref="ApplyToStats"/> instead.
/// </summary>
public static class GearBonuses
{
    /// <summary>Percentage attack bonus a hero deals to a monster of <paramref name="race"/>.</summary>
    public static float VsRace(Equipment equipment, string race) =>
        string.IsNullOrEmpty(race) ? 0f : equipment.BonusTotal("vs_" + race);

    /// <summary>Percentage resistance to an attack delivery type, capped at 75%.</summary>
    public static float Resist(Equipment equipment, string attackType) =>
        string.IsNullOrEmpty(attackType) ? 0f : CombatRules.CapResistance(equipment.BonusTotal("res_" + attackType));

    /// <summary>
    /// Puts raw gear bonuses onto an already-computed hero sheet: max hp, max sp, extra
    /// physical attack, flat critical chance, the four attribute plusses, and the combined
    /// magic points. Combat math keeps reading the individual keys.
    /// </summary>
    public static void ApplyToStats(Equipment equipment, CharacterStats stats)
    {
        // The int casts truncate fractional bonuses. Crit chance stays fractional.
        stats.SetGearBonuses(
            (int)equipment.BonusTotal("max_hp"),
            (int)equipment.BonusTotal("max_sp"),
            (int)equipment.BonusTotal("attack_value"),
            equipment.BonusTotal("crit_chance"),
            (int)equipment.BonusTotal("str_plus"),
            (int)equipment.BonusTotal("int_plus"),
            (int)equipment.BonusTotal("vit_plus"),
            (int)equipment.BonusTotal("agi_plus"));
        // The combined magic is stored on its own and read later by CombatRules.MagicBonus.
        stats.SetEquipMagic(equipment.TotalMagic);
    }
}
