/*
 * Tuning values for pioneers: movement, melee, team spacing and leash, horn and posts. The initial
 * values are what PioneerRules.Settings returns when the data file has no settings block.
 */
namespace Obverio.Shared;

/// <summary>Meister Pionier: Einstellungen fuer Bewegung, Nahkampf, Horn und Posten.</summary>
public sealed class PioneerSettingsDto
{
    // Bewegung
    public float WalkSpeed { get; set; } = 3.0f;
    public float RunSpeed { get; set; } = 6.5f;
    public float SightRadius { get; set; } = 25f;
    public float CombatSeconds { get; set; } = 4f;
    // Nahkampf
    public float AttackRange { get; set; } = 2.2f;
    public float AttackInterval { get; set; } = 1.0f;
    public int Damage { get; set; } = 60;
    /// <summary>
    /// Damage spread percentages fit the 0-100 range that PioneerRules.Roll clamps to.
    /// </summary>
    public float DamageSpreadPercent { get; set; } = 20f;
    // Reihung und Leine
    public float TeamSpacing { get; set; } = 2f;
    public float LeashDistance { get; set; } = 60f;
    // Horn
    public bool HornAffectsBosses { get; set; }
    public float HornMinSeconds { get; set; } = 45f;
    public float HornMaxSeconds { get; set; } = 120f;
    public float HornRadius { get; set; } = 45f;
    public float HornHoldSeconds { get; set; } = 12f;
    public float HornCastSeconds { get; set; } = 1.5f;
    public int HornMinMonsters { get; set; } = 2;
    // Posten
    public float PostRange { get; set; } = 16f;
    public float PostInterval { get; set; } = 1.5f;
    public int PostDamage { get; set; } = 150;
    /// <summary>
    /// Posts have their own damage and spread, separate from melee Damage.
    /// </summary>
    public float PostSpreadPercent { get; set; } = 20f;
}
